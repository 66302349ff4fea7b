/*
 * Wraps an Ftp client as a download state. FTPInit builds the client from the user's ID and
 * password, and Active starts an asynchronous download of a remote directory into a fixed local
 * folder.
 */
using System;
using System.Runtime.InteropServices;
using GameLauncher.Source;

namespace GameLauncher.FTP
{
    class CFTPloader : DownState
    {
        private const int INTERNET_OPTION_END_BROWSER_SESSION = 42;

       [DllImport("wininet.dll", SetLastError = true)]
        private static extern bool InternetSetOption(IntPtr hInternet, int dwOption, IntPtr IpBuffer, int IpdwBufferLength);
        
        public Ftp ftp;
        private CUserData m_UserData;
        public bool m_IsPullBt;

        public CFTPloader(CUserData _data)
        {
            m_UserData = _data;
        }

        /// <summary>
        /// Returns null, so a DownFSM holding this state ignores every later Action call. ftp must
        /// already have been created by FTPInit.
        /// </summary>
        public override DownState Active(ENUM_INPUT _Input)
        {
            ftp.DownloadDirectoryAsync(@"ftp://upload.example:20021/PatchFile/Gersang_Client/", @"D://t");

            return null;
        }

        public override void Exit()
        {
        }

        public void FTPInit()
        {
            ftp = new Ftp("", m_UserData.ID, m_UserData.PW);
            InternetConnection();
        }

        private void InternetConnection()
        {
            // On the first call only the flag is set, unless m_IsPullBt was already true from
            // outside.
            if (m_IsPullBt)
            {
                ftp.DownloadDirectoryAsync(@"ftp://upload.example:20021/PatchFile/Gersang_Client/", @"D://t");
            }

            m_IsPullBt = true;
        }
    }
}
