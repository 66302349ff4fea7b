/*
 * Sorts the lines of an FTP detailed directory listing into file and subdirectory entries, and
 * offers path helpers that split a path into its cumulative directory prefixes. The listing
 * constructor passes each line to FtpDirectoryInfo.Create. It drops lines for which Create returns
 * null and files the rest by IsDirectory. GetParentDirectory builds on GetDirectories.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Collections.Generic;


namespace GameLauncher.FTP
{
    public class FtpDirectory
    {
        /// <summary>
        /// 파일 그룹
        /// </summary>
        public List<FtpDirectoryInfo> Files { get; private set; }
        public List<FtpDirectoryInfo> Directories { get; private set; }
        public string DirPath { get; private set; }

        public FtpDirectory()
        {
            Files = new List<FtpDirectoryInfo>();
            Directories = new List<FtpDirectoryInfo>();
        }

        /// <summary>
        /// 줄바꿈으로 구분된 정보에서 FtpDirectory 클래스 생성자
        /// </summary>
        /// <param name="responseStr">줄바꿈에 의해 분리된 FtpDirectoryInfo 정보들의 문자열</param>
        /// <param name="dirPath">디렉토리 경로</param>
        public FtpDirectory(string responseStr, string dirPath) : this()
        {
            DirPath = dirPath;
            // Only CRLF separates entries, and empty lines are skipped; a listing split by bare LF
            // stays one string.
            foreach (string infoStr in responseStr.Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries))
            {
                FtpDirectoryInfo entry = FtpDirectoryInfo.Create(infoStr, dirPath, true);
                if (entry != null)
                {
                    if (entry.IsDirectory)
                        Directories.Add(entry);
                    else
                        Files.Add(entry);
                }
            }
        }
        public static string[] GetDirectories(string dirPath)
        {
            dirPath = dirPath.Replace("\\", "/");
            string[] dirs = dirPath.Split(new string[] { "/" }, StringSplitOptions.RemoveEmptyEntries);
            int start = dirPath.StartsWith("ftp://") ? 2 : 0;
            string[] paths = new string[dirs.Length - start];
            string dir = "";
            int p = 0;
            for (; start < dirs.Length; start++)
            {
                dir = Path.Combine(dir, dirs[start]);
                paths[p++] = dir.Replace("\\", "/");
            }
            return paths;
        }

        /// <summary>
        /// 상위 디렉토리를 구한다.
        /// </summary>
        /// <param name="dirPath">경로</param>
        /// <returns>상위 디렉토리를 리턴한다.</returns>
        public static string GetParentDirectory(string dirPath)
        {
            string[] paths = GetDirectories(dirPath);
            if (paths.Length <= 1) return "";

            return paths[paths.Length - 2];
        }
    }

}
