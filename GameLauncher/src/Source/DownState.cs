/*
 * Base class for the download steps: each subclass returns its successor from Active and cleans up
 * in Exit. Subclasses share two helpers. One picks the highest-numbered file from a CRLF-separated
 * listing, and the other pushes a text message through the user data's progress callbacks.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace GameLauncher.Source
{
    abstract class DownState
    {
        /// <summary>
        /// Keeps only the digits of each name and takes the largest number. For
        /// "a_101.zip\r\na_99.zip" the numbers are 101 and 99, so "a_101.zip" is returned. A name
        /// without digits counts as 0, and a number longer than int's range makes int.Parse throw.
        /// </summary>
        protected string FindTheLatestVersion(string _Stream)
        {
            string[] entries = _Stream.Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);

            string[] names = new string[entries.Length];
            for (int i = 0; i < entries.Length; i++)
            {
                names[i] = Path.GetFileNameWithoutExtension(entries[i]);
            }

            int[] versionNumbers = new int[entries.Length];
            for (int i = 0; i < entries.Length; i++)
            {
                string digits = Regex.Replace(names[i], @"\D", "");
                if (0 != digits.Length)
                    versionNumbers[i] = int.Parse(digits);
            }

            Array.Sort(versionNumbers);
            Array.Reverse(versionNumbers);
            int latest = versionNumbers.Length > 0 ? versionNumbers[0] : 0;

            for(int i = 0; i < entries.Length; i++)
            {
                if(entries[i].Contains(latest.ToString()))
                    return Path.GetFileName(entries[i]);
            }

            MessageBox.Show("file does not exist", "error");

            return null;
        }
        /// <summary>
        /// A one-shot BackgroundWorker delivers the text through ProgressChanged, with the callback
        /// code as the percentage, and then calls ProEnd on completion.
        /// </summary>
        protected void ReportText(CUserData _UD, string _str, ENUM_CALLBACK _ENUM)
        {
            BackgroundWorker worker = new BackgroundWorker { WorkerReportsProgress = true, WorkerSupportsCancellation = true};
            worker.DoWork += (s, e) => worker.ReportProgress((int)_ENUM, _str);
            worker.ProgressChanged += (s, e) => { _UD.ProChange(s, e); };
            worker.RunWorkerCompleted += (s, e) => { _UD.ProEnd(s, e); worker.CancelAsync(); } ;
            worker.RunWorkerAsync();
        }

        public enum ENUM_CALLBACK
        {
            /// <summary>
            /// Codes start at 101 so they stay apart from 0–100 progress values sent through the
            /// same callback. UNZIP_END works out to 109.
            /// </summary>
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
