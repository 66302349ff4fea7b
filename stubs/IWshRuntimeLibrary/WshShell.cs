// Stand-in for IWshRuntimeLibrary (Windows Script Host COM, "WScript.Shell"), which exists only on Windows.
// CreateShortcut(...).Save() writes a small text record (target, description, icon) at the shortcut path
// instead of a real .lnk. Only the members CGalZip calls are here.
using System.IO;

namespace IWshRuntimeLibrary
{
    public interface IWshShortcut
    {
        string TargetPath { get; set; }
        string Description { get; set; }
        string IconLocation { get; set; }
        void Save();
    }

    public class WshShell
    {
        public object CreateShortcut(string PathLink)
        {
            return new WshShortcut(PathLink);
        }

        private sealed class WshShortcut : IWshShortcut
        {
            private readonly string m_Path;

            public WshShortcut(string path) { m_Path = path; }

            public string TargetPath { get; set; } = "";
            public string Description { get; set; } = "";
            public string IconLocation { get; set; } = "";

            public void Save()
            {
                // Desktop may not exist outside Windows
                string dir = Path.GetDirectoryName(m_Path);
                if (!string.IsNullOrEmpty(dir))
                    Directory.CreateDirectory(dir);
                File.WriteAllLines(m_Path, new[]
                {
                    "[Shortcut]",
                    "TargetPath=" + TargetPath,
                    "Description=" + Description,
                    "IconLocation=" + IconLocation
                });
            }
        }
    }
}
