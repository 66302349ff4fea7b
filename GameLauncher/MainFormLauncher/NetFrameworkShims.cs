using System;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace System.Windows.Forms
{
    // .NET Framework 4.8 has no HighDpiMode; only the value ApplicationConfiguration uses.
    public enum HighDpiMode
    {
        SystemAware = 1
    }
}

namespace GameLauncher
{
    // The two .NET Core APIs the launcher calls that .NET Framework 4.8 lacks.
    internal static class NetFrameworkShims
    {
        extension(Application)
        {
            public static bool SetHighDpiMode(HighDpiMode highDpiMode)
                => Environment.OSVersion.Platform == PlatformID.Win32NT && SetProcessDPIAware();
        }

        extension(ZipFile)
        {
            public static void ExtractToDirectory(string sourceArchiveFileName, string destinationDirectoryName, bool overwriteFiles)
            {
                string root = Path.GetFullPath(destinationDirectoryName).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                using (ZipArchive archive = ZipFile.OpenRead(sourceArchiveFileName))
                {
                    foreach (ZipArchiveEntry entry in archive.Entries)
                    {
                        string path = Path.GetFullPath(Path.Combine(root, entry.FullName));
                        if (!path.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                            throw new IOException("Extracting Zip entry would have resulted in a file outside the specified destination directory.");
                        Directory.CreateDirectory(Path.GetDirectoryName(path));
                        if (entry.Name.Length > 0)
                            entry.ExtractToFile(path, overwriteFiles);
                    }
                }
            }
        }

        [DllImport("user32.dll")]
        private static extern bool SetProcessDPIAware();
    }
}
