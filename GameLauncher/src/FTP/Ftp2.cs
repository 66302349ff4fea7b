/*
 * Finds the newest file in an FTP directory and downloads it into a local folder on a
 * BackgroundWorker, then hands control to the zip state. Active sets up the worker. Its DoWork
 * lists the directory, picks and checks a name, reads the file size and streams the file to disk,
 * while progress and completion events go to the shared CUserData. Active returns the next state
 * at once, so the download keeps running while that state exists. The worker appends the chosen
 * name to the ftpPath and DownPath held in CUserData, so those fields change once the work starts.
 */
using GameLauncher.Source;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Windows.Forms;
using static GameLauncher.Source.DownState;
using static GameLauncher.Source.DownState.ENUM_CALLBACK;
using static GameLauncher.Source.DownState.ENUM_INPUT;

namespace GameLauncher.FTP
{
    class Ftp2 : DownState
    {
        /// <summary>
        /// Shared with the next state; the download extends its ftpPath and DownPath in place.
        /// </summary>
        CUserData m_UserData;

        public Ftp2(CUserData _UserData)
        {
            m_UserData = _UserData;
        }
        public override DownState Active(ENUM_INPUT _Input)
        {
            BackgroundWorker backWork = new BackgroundWorker();
            backWork.WorkerReportsProgress = true;
            backWork.WorkerSupportsCancellation = true;
            
            // Runs on a worker thread, so any exception here ends the work and reaches
            // RunWorkerCompleted through e.Error instead of the caller of Active.
            backWork.DoWork += (s, e) =>
            {
                FtpWebRequest request = WebRequest.Create(m_UserData.ftpPath) as FtpWebRequest;
                request.Method = WebRequestMethods.Ftp.ListDirectory;
                request.Credentials = new NetworkCredential(m_UserData.ID, m_UserData.PW);
                string _strLatestVersion;
                using (StreamReader listReader = new StreamReader((request.GetResponse() as FtpWebResponse).GetResponseStream(), System.Text.Encoding.Default))
                    _strLatestVersion = FindTheLatestVersion(listReader.ReadToEnd());
                // The name is appended to the local download path, so names with separators or dot
                // entries are rejected before any file is written.
                if (!IsPlainFileName(_strLatestVersion))
                    throw new InvalidDataException("Unexpected file name in directory listing: " + _strLatestVersion);

                DirectoryInfo di = new DirectoryInfo(m_UserData.DownPath);
                if (!di.Exists)
                    di.Create();

                // These are plain concatenations, so ftpPath must end with '/' and DownPath with a
                // directory separator to name the file. Running Active again on the same CUserData
                // would append the name a second time.
                m_UserData.ftpPath += _strLatestVersion;
                m_UserData.DownPath += _strLatestVersion;

                FtpWebRequest sizeRequest = WebRequest.Create(m_UserData.ftpPath) as FtpWebRequest;
                sizeRequest.Method = WebRequestMethods.Ftp.GetFileSize;
                sizeRequest.Credentials = new NetworkCredential(m_UserData.ID, m_UserData.PW);
                FtpWebResponse sizeResponse = sizeRequest.GetResponse() as FtpWebResponse;
                // The total length is the divisor for the progress percentages below.
                long size = sizeResponse.ContentLength;
                sizeResponse.Close();

                FtpWebRequest downloadRequest = WebRequest.Create(m_UserData.ftpPath) as FtpWebRequest;
                downloadRequest.Method = WebRequestMethods.Ftp.DownloadFile;
                downloadRequest.Credentials = new NetworkCredential(m_UserData.ID, m_UserData.PW);
                using (Stream downloadStream = (downloadRequest.GetResponse() as FtpWebResponse).GetResponseStream())
                using (FileStream fileStream = new FileStream(m_UserData.DownPath, FileMode.Create))
                {
                    int _bufferSize = 1024;
                    byte[] _bufferArray = new byte[_bufferSize];
                    int readLength = downloadStream.Read(_bufferArray, 0, _bufferSize);
                    long totalReadBytes = 0L;
                    while (readLength > 0)
                    {
                        totalReadBytes += readLength;
                        // With size 300000, the first 1024-byte chunk gives 1024*100/300000 = 0,
                        // which the next check skips; after 2048 of 4096 bytes it gives 50.
                        int percent = (int)(totalReadBytes * 100 / size);
                        if (percent > 0)
                            backWork.ReportProgress(percent);
                        fileStream.Write(_bufferArray, 0, readLength);
                        readLength = downloadStream.Read(_bufferArray, 0, _bufferSize);
                    }
                }
                // This goes through the progress channel, so ProChange receives the numeric value
                // of DOWN_END in place of a percentage.
                backWork.ReportProgress((int)ENUM_CALLBACK.DOWN_END);
            };
            backWork.ProgressChanged += (s, e) =>
            {
                m_UserData.ProChange(s, e);
            };
            backWork.RunWorkerCompleted += (s, e) =>
            {
                m_UserData.ProEnd(s, e);
                backWork.CancelAsync();
            };

            // Called before the worker starts so the progress display begins at zero.
            backWork.ReportProgress(0);
            backWork.RunWorkerAsync();
            // Returned without waiting, so the download may still be in progress.
            return new Zip.CGalZip(m_UserData);
        }
        public override void Exit()
        {
            
        }
        /// <summary>
        /// Accepts only a non-empty bare file name with no invalid characters, not "." or "..", and
        /// no directory part, because GetFileName drops anything before a separator.
        /// </summary>
        private static bool IsPlainFileName(string name)
        {
            return !string.IsNullOrEmpty(name)
                && name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0
                && name != "." && name != ".."
                && name == Path.GetFileName(name);
        }
        public List<string> GetFileList(string _ftpPath, string _user, string _pwd)
        {
            DirectoryInfo folder = new DirectoryInfo(_ftpPath);
            FileInfo[] files = folder.GetFiles();

            return new List<string>();
        }
        /// <summary>
        /// Walks an FTP tree depth first using detailed listings, recursing into each entry whose
        /// permission string starts with 'd'.
        /// </summary>
        void ListFtpDirectory(string url, NetworkCredential credentials)
        {
            var list = new List<string>();
            var request = WebRequest.Create(url);
            request.Method = WebRequestMethods.Ftp.ListDirectoryDetails;
            request.Credentials = credentials;

            using (var response = request.GetResponse())
            using (var stream = response.GetResponseStream())
            using (var reader = new StreamReader(stream))
            {
                while (!reader.EndOfStream)
                {
                    var line = reader.ReadLine();
                    list.Add(line);
                }
            }
            foreach (string line in list)
            {
                // Splitting into at most nine fields keeps a Unix-style name that contains spaces
                // whole in the ninth token, after permissions, links, owner, group, size and date
                // fields.
                string[] tokens = line.Split(new[] { ' ' }, 9, StringSplitOptions.RemoveEmptyEntries);
                string name = tokens[8];
                string permissions = tokens[0];

                if (permissions[0] == 'd')
                {
                    string fileUrl = url + name;
                    // The trailing slash lets the next call's url + name form a child path.
                    ListFtpDirectory(fileUrl + "/", credentials);
                }
            }
        }
    }
}
