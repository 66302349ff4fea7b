using System;

namespace GameLauncher.FTP
{
    /// <summary>
    /// LIST(ListDirectoryDetails) 응답 한 줄의 정보.
    /// 유닉스 형식: "drwxr-xr-x 1 owner group 0 Jan 01 00:00 name"
    /// </summary>
    public class FtpDirectoryInfo
    {
        public string Name { get; private set; }
        public string FullPath { get; private set; }
        public bool IsDirectory { get; private set; }

        /// <param name="infoStr">LIST 응답 한 줄</param>
        /// <param name="dirPath">디렉토리 경로</param>
        /// <param name="skipDots">"." 과 ".." 항목은 건너뛴다</param>
        /// <returns>읽을 수 없는 줄이면 null</returns>
        public static FtpDirectoryInfo Create(string infoStr, string dirPath, bool skipDots)
        {
            string[] tokens = infoStr.Split(new[] { ' ' }, 9, StringSplitOptions.RemoveEmptyEntries);
            if (tokens.Length < 9)
                return null;

            string name = tokens[8];
            if (skipDots && (name == "." || name == ".."))
                return null;

            return new FtpDirectoryInfo
            {
                Name = name,
                FullPath = dirPath.TrimEnd('/') + "/" + name,
                IsDirectory = tokens[0][0] == 'd'
            };
        }
    }
}
