/*
 * Copies a remote FTP directory tree into a local folder. DownloadDirectoryAsync fetches a
 * detailed listing through List and hands the text to FtpDirectory, which splits it into files and
 * subdirectories. It then writes each file with DownloadFile and recurses into each subdirectory.
 * Each request is built by Request with the credential stored at construction. Within one call,
 * every transfer is awaited before the next starts, so requests run one at a time.
 */
using System.IO;
using System.Net;
using System.Threading.Tasks;

namespace GameLauncher.FTP
{
    /// <summary>
    /// FTP 디렉토리를 하위 디렉토리까지 통째로 받는다.
    /// </summary>
    public class Ftp
    {
        private string m_Host;
        private NetworkCredential m_Credential;

        public Ftp(string _Host, string _ID, string _PW)
        {
            m_Host = _Host;
            m_Credential = new NetworkCredential(_ID, _PW);
        }

        public async Task DownloadDirectoryAsync(string _FtpUrl, string _LocalDir)
        {
            // 호스트 없이 경로만 오면 생성자의 호스트를 붙인다
            if (!_FtpUrl.StartsWith("ftp://"))
                _FtpUrl = m_Host.TrimEnd('/') + "/" + _FtpUrl.TrimStart('/');

            FtpDirectory dir = new FtpDirectory(await List(_FtpUrl), _FtpUrl);

            // The local folder is created first so the file streams below have a place to be
            // written; files of a folder are fetched before its subfolders.
            Directory.CreateDirectory(_LocalDir);

            foreach (FtpDirectoryInfo file in dir.Files)
                await DownloadFile(file.FullPath, Path.Combine(_LocalDir, file.Name));

            foreach (FtpDirectoryInfo sub in dir.Directories)
                await DownloadDirectoryAsync(sub.FullPath + "/", Path.Combine(_LocalDir, sub.Name));
        }

        private async Task<string> List(string _Url)
        {
            FtpWebRequest request = Request(_Url, WebRequestMethods.Ftp.ListDirectoryDetails);
            using (WebResponse response = await request.GetResponseAsync())
            using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                return await reader.ReadToEndAsync();
        }

        private async Task DownloadFile(string _Url, string _LocalFile)
        {
            FtpWebRequest request = Request(_Url, WebRequestMethods.Ftp.DownloadFile);
            using (WebResponse response = await request.GetResponseAsync())
            using (Stream stream = response.GetResponseStream())
            using (FileStream file = new FileStream(_LocalFile, FileMode.Create))
                await stream.CopyToAsync(file);
        }

        private FtpWebRequest Request(string _Url, string _Method)
        {
            FtpWebRequest request = (FtpWebRequest)WebRequest.Create(_Url);
            request.Method = _Method;
            // Every request reuses the one credential object made in the constructor.
            request.Credentials = m_Credential;
            return request;
        }
    }
}
