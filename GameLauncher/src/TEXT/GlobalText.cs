/*
 * Holds the launcher's user-facing messages in three languages and serves them through the shared
 * Singleton instance. Init maps the country string to a company and fills all three tables;
 * GetText then reads from the table for that company. Init must run first, because before it
 * m_Company has its default value KOREA and every table entry is null.
 */
using S = GameLauncher.Pattern.Singleton<GameLauncher.TEXT.GlobalText>;

namespace GameLauncher.TEXT
{
    internal class GlobalText : S
    {
        public enum COMPNAY
        {
            KOREA,
            THAIWAN,
            ETC
        }

        public enum GT
        {
            /// <summary>
            /// TEXT_0 is never filled, and GetText treats it as out of range. TEXT_END only sizes
            /// the tables, so each table has twelve slots.
            /// </summary>
            TEXT_0,
            TEXT_1,
            TEXT_2,
            TEXT_3,
            TEXT_4,
            TEXT_5,
            TEXT_6,
            TEXT_7,
            TEXT_8,
            TEXT_9,
            TEXT_10,
            TEXT_11,
            TEXT_END
        }

        private COMPNAY m_Company;
        private string[] m_Korea = new string[(int)GT.TEXT_END];
        private string[] m_Thaiwan = new string[(int)GT.TEXT_END];
        private string[] m_Global = new string[(int)GT.TEXT_END];

        public void Init(string _Country)
        {
            // Two country values map to KOREA and one maps to THAIWAN. Any other string, null
            // included, falls to ETC and gets the English table.
            switch (_Country)
            {
                case "Gersang":
                case "GerTest":
                    m_Company = COMPNAY.KOREA;
                    break;
                case "Taiwan":
                    m_Company = COMPNAY.THAIWAN;
                    break;
                default:
                    m_Company = COMPNAY.ETC;
                    break;
            }

            // Every call to Init rewrites these entries, so calling Init again changes only the
            // company.
            m_Korea[(int)GT.TEXT_1] = @"다운로드 파일이 손상되었습니다. 다시 실행해 주세요";
            m_Korea[(int)GT.TEXT_2] = @"다운로드 파일이 손상되었습니다. 다시 실행해 주세요.";
            m_Korea[(int)GT.TEXT_3] = @"다운로드 : ";
            m_Korea[(int)GT.TEXT_4] = @"설치 완료";
            m_Korea[(int)GT.TEXT_5] = @"설치가 완료되었습니다";
            m_Korea[(int)GT.TEXT_6] = @"압축해제 : ";
            m_Korea[(int)GT.TEXT_7] = @"자 세 히";
            m_Korea[(int)GT.TEXT_8] = @"종료하시겠습니까?";
            m_Korea[(int)GT.TEXT_9] = @"종료";
            m_Korea[(int)GT.TEXT_10] = @"프로그램이 이미 실행되고 있습니다. 다시 한 번 확인해 주시기 바랍니다.";
            m_Korea[(int)GT.TEXT_11] = @"작업 시간이 초과되었습니다. 기본 경로를 이용해주세요.";


            m_Global[(int)GT.TEXT_1] = @"The file is corrupted. Please delete and install";
            m_Global[(int)GT.TEXT_2] = @"The file is corrupted. Please delete and install.";
            m_Global[(int)GT.TEXT_3] = @"Down : ";
            m_Global[(int)GT.TEXT_4] = @"installed";
            m_Global[(int)GT.TEXT_5] = @"installed";
            m_Global[(int)GT.TEXT_6] = @"Decompress : ";
            m_Global[(int)GT.TEXT_7] = @"D e t a i l";
            m_Global[(int)GT.TEXT_8] = @"Are you sure you want to exit?";
            m_Global[(int)GT.TEXT_9] = @"Exit";
            m_Global[(int)GT.TEXT_10] = @"Program is Already Run. Please Check Process.";
            m_Global[(int)GT.TEXT_11] = @"Run Time Out. Please Use Default Install Path.";

            m_Thaiwan[(int)GT.TEXT_1] = @"The file is corrupted. Please delete and install";
            m_Thaiwan[(int)GT.TEXT_2] = @"The file is corrupted. Please delete and install.";
            m_Thaiwan[(int)GT.TEXT_3] = @"Down : ";
            m_Thaiwan[(int)GT.TEXT_4] = @"安裝完成";
            m_Thaiwan[(int)GT.TEXT_5] = @"安裝完成";
            m_Thaiwan[(int)GT.TEXT_6] = @"Decompress : ";
            m_Thaiwan[(int)GT.TEXT_7] = @"D e t a i l";
            m_Thaiwan[(int)GT.TEXT_8] = @"Are you sure you want to exit?";
            m_Thaiwan[(int)GT.TEXT_9] = @"Exit";
            m_Thaiwan[(int)GT.TEXT_10] = @"程序已經運行中 ";
            m_Thaiwan[(int)GT.TEXT_11] = @"Run Time Out. Please Use Default Install Path.";
        }

        /// <summary>
        /// Returns "-" for an index at or below TEXT_0 or at or beyond TEXT_END, such as 0 or 12. A
        /// valid index such as 8 returns that slot from the KOREA table, the THAIWAN table or the
        /// English table, checked in that order.
        /// </summary>
        public string GetText (int _Idx)
        {
            if(_Idx <= (int)GT.TEXT_0 || (int)GT.TEXT_END <= _Idx)
                return "-";

            if(COMPNAY.KOREA == m_Company)
                return m_Korea[_Idx];

            if (COMPNAY.THAIWAN == m_Company)
                return m_Thaiwan[_Idx];

            return m_Global[_Idx];
        }
    }
}
