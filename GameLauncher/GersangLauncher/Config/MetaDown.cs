using System.ComponentModel;
using System.Net;
using System.Text;
using System.Windows.Forms;
using GameLauncher.Source;

namespace GameLauncher.Config
{
    /// <summary>
    /// 메타 파일(httpPath 의 안내문)을 받아 INIT_README 로, 기본 설치 경로를 DLOG 로 보낸다.
    /// 받지 못하면 DOWN_ERROR 로 런처를 끝낸다.
    /// </summary>
    class MetaDown : DownState
    {
        private CUserData m_UserData;

        public MetaDown(CUserData _UserData)
        {
            m_UserData = _UserData;
        }

        public override DownState Active(ENUM_INPUT _Input)
        {
            BackgroundWorker backWork = new BackgroundWorker { WorkerReportsProgress = true };

            backWork.DoWork += (s, e) =>
            {
                string readme = "";
                if (0 != m_UserData.httpPath.Length)
                {
                    using (WebClient client = new WebClient { Encoding = Encoding.UTF8 })
                        readme = client.DownloadString(m_UserData.httpPath);
                }

                backWork.ReportProgress((int)ENUM_CALLBACK.INIT_README, readme);
                backWork.ReportProgress((int)ENUM_CALLBACK.DLOG, m_UserData.IntallPath);
            };
            backWork.ProgressChanged += (s, e) => m_UserData.ProChange(s, e);
            backWork.RunWorkerCompleted += (s, e) =>
            {
                if (null != e.Error)
                {
                    MessageBox.Show(e.Error.Message, "error");
                    ReportText(m_UserData, e.Error.Message, ENUM_CALLBACK.DOWN_ERROR);
                }
                m_UserData.ProEnd(s, e);
            };
            backWork.RunWorkerAsync();

            return new SelectPath(m_UserData);
        }

        public override void Exit()
        {
        }
    }
}
