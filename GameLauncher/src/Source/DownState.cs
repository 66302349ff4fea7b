using System;
using System.ComponentModel;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace GameLauncher.Source
{
    abstract class DownState
    {
        protected string FindTheLatestVersion(string _Stream)
        {
            string[] arrDir = _Stream.Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);

            string[] arrFileDirct = new string[arrDir.Length];
            for (int i = 0; i < arrDir.Length; i++)
            {
                arrFileDirct[i] = Path.GetFileNameWithoutExtension(arrDir[i]);
            }

            int[] arrNotAlphabet = new int[arrDir.Length];
            for (int i = 0; i < arrDir.Length; i++)
            {
                string strTmp = Regex.Replace(arrFileDirct[i], @"\D", "");
                if (0 != strTmp.Length)
                    arrNotAlphabet[i] = int.Parse(strTmp);
            }

            Array.Sort(arrNotAlphabet);
            Array.Reverse(arrNotAlphabet);
            int nLast = arrNotAlphabet.Length > 0 ? arrNotAlphabet[0] : 0;

            for(int i = 0; i < arrDir.Length; i++)
            {
                if(arrDir[i].Contains(nLast.ToString()))
                    return Path.GetFileName(arrDir[i]);
            }

            MessageBox.Show("file does not exist", "error");

            return null;
        }
        protected void ThrowStr(CUserData _UD, string _str, ENUM_CALLBACK _ENUM)
        {
            BackgroundWorker _BWK = new BackgroundWorker { WorkerReportsProgress = true, WorkerSupportsCancellation = true};
            _BWK.DoWork += (_DLs, _DLe) => _BWK.ReportProgress((int)_ENUM, _str);
            _BWK.ProgressChanged += (_DLs, _DLe) => { _UD.ProChange(_DLs, _DLe); };
            _BWK.RunWorkerCompleted += (s, e) => { _UD.ProEnd(s, e); _BWK.CancelAsync(); } ;
            _BWK.RunWorkerAsync();
        }

        public enum ENUM_CALLBACK
        {
            INIT_COMPANY = 101,
            INIT_README,
            DLOG,

            DOWN_START,
            DOWN_ING,
            DOWN_ERROR,
            DOWN_END,

            UNZIP_START,
            UNZIP_END
        }

        public enum ENUM_INPUT
        {
            NONE,
            CHECK_INSTALLPATH,
            FOLDER_BROWSER,
            STOP,
            DOWN_COMPLETE
        }

        public abstract DownState Active(ENUM_INPUT _Input);
        public abstract void Exit();
    }
}
