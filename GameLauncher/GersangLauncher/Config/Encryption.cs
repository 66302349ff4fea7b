using System.IO;
using GameLauncher.Properties;
using GameLauncher.Source;

namespace GameLauncher.Config
{
    /// <summary>
    /// 첫 상태. 설정 파일(GameLauncher.exe.config)의 접속 정보를 CUserData 에 채우고 국가를 알린다.
    /// </summary>
    class Encryption : DownState
    {
        private CUserData m_UserData;

        public Encryption(CUserData _UserData)
        {
            m_UserData = _UserData;
        }

        public override DownState Active(ENUM_INPUT _Input)
        {
            Settings set = Settings.Default;

            m_UserData.Country = set.Country;
            m_UserData.ftpPath = set.ftpPath;
            m_UserData.httpPath = set.httpPath;
            m_UserData.ID = set.ID;
            m_UserData.PW = set.PW;
            // Ftp2 가 파일 이름을 뒤에 붙이므로 구분자로 끝나는 경로
            m_UserData.DownPath = 0 == set.DownPath.Length ? Path.GetTempPath() : set.DownPath;
            m_UserData.IntallPath = set.InstallPath;

            ReportText(m_UserData, m_UserData.Country, ENUM_CALLBACK.INIT_COMPANY);

            return new MetaDown(m_UserData);
        }

        public override void Exit()
        {
        }
    }
}
