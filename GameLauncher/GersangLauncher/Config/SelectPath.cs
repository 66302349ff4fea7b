using System.Windows.Forms;
using GameLauncher.FTP;
using GameLauncher.Pattern;
using GameLauncher.Source;
using GameLauncher.TEXT;

namespace GameLauncher.Config
{
    /// <summary>
    /// 설치 경로를 고르는 상태. Down 버튼(CHECK_INSTALLPATH 다음 NONE)에서 Ftp2 로 넘어간다.
    /// </summary>
    class SelectPath : DownState
    {
        private CUserData m_UserData;

        public SelectPath(CUserData _UserData)
        {
            m_UserData = _UserData;
        }

        public override DownState Active(ENUM_INPUT _Input)
        {
            switch (_Input)
            {
                case ENUM_INPUT.FOLDER_BROWSER:
                    using (FolderBrowserDialog dialog = new FolderBrowserDialog { SelectedPath = m_UserData.IntallPath })
                    {
                        if (DialogResult.OK == dialog.ShowDialog())
                            ReportText(m_UserData, dialog.SelectedPath, ENUM_CALLBACK.DLOG);
                    }
                    return this;

                case ENUM_INPUT.CHECK_INSTALLPATH:
                    // 빈 칸이면 기본 경로 그대로
                    string path = Singleton<InstallPathText>.Instance.installPath;
                    if (!string.IsNullOrWhiteSpace(path))
                        m_UserData.IntallPath = path.Trim();
                    return this;

                case ENUM_INPUT.NONE:
                    ReportText(m_UserData, null, ENUM_CALLBACK.DOWN_START);
                    return new Ftp2(m_UserData).Active(_Input);
            }

            return this;
        }

        public override void Exit()
        {
        }
    }
}
