/*
 * Validates a game dump folder, edits graphics keys at the top of a settings file, and backs up
 * and restores saves as ZIP archives. ReadResolution and ReadDisplayMode return indexes into the
 * shared Resolutions and DisplayModes tables, and SaveResolution takes those same indexes or names
 * back, so the order of those tables ties the readers and the writer together. Backup zips the
 * save tree after NoLinks rejects reparse points. Restore first checks every archive entry through
 * Inside and a file-name allowlist, then backs up the existing saves with Backup, extracts to a
 * staging folder and copies the result over the save root.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace TelbeDex
{
    public class Preferences
    {
        /// <summary>
        /// Defaults to an empty string rather than null.
        /// </summary>
        public string Dump = "";
        public string Repository = "calreRix/JusticeLeagueHeroes-XboxRecomp";
    }

    internal static class Storage
    {
        public const string XbeSha1 = "c94d34f77bfaa0b879bd5d53e3c62fb6b7bdef98";
        /// <summary>
        /// Each row is width then height, and the row index is what the readers return and
        /// SaveResolution accepts. ResolutionNames must stay in the same order, and the loops and
        /// range checks below hard-code four rows, so adding a row means changing those bounds too.
        /// </summary>
        public static readonly int[,] Resolutions = {{1280,720},{1920,1080},{2560,1440},{3840,2160}};
        public static string[] ResolutionNames = {"1280 x 720  (720p)", "1920 x 1080  (1080p)", "2560 x 1440  (1440p)", "3840 x 2160  (4K)"};
        /// <summary>
        /// Each value is written between quotes as display_mode, and DisplayModeNames gives the
        /// label for the same index.
        /// </summary>
        public static readonly string[] DisplayModes = {"windowed", "borderless", "fullscreen"};
        public static readonly string[] DisplayModeNames = {"Windowed", "Borderless", "Fullscreen"};

        /// <summary>
        /// Returns the Resolutions row that matches width and height. It returns -1 when the file
        /// is missing, a key is absent or not digits, or the pair is not in the table. Only text
        /// before the first line starting with [ is searched, so keys inside later TOML tables are
        /// ignored. Example: width = 1920 and height = 1080 give 1.
        /// </summary>
        public static int ReadResolution(string path)
        {
            string text = File.Exists(path) ? File.ReadAllText(path) : "";
            // The first piece of the split is the whole text when no [ line exists, and an empty
            // string for an empty file.
            string graphicsSection = System.Text.RegularExpressions.Regex.Split(text, "(?m)^\\s*\\[")[0];
            var width = System.Text.RegularExpressions.Regex.Match(graphicsSection, @"(?m)^\s*width\s*=\s*(\d+)");
            var height = System.Text.RegularExpressions.Regex.Match(graphicsSection, @"(?m)^\s*height\s*=\s*(\d+)");
            int parsedWidth, parsedHeight;
            // A failed Match has an empty group value, which TryParse rejects, so the method
            // returns -1.
            if (!int.TryParse(width.Groups[1].Value, out parsedWidth) || !int.TryParse(height.Groups[1].Value, out parsedHeight)) return -1;
            for (int i = 0; i < 4; i++) if (parsedWidth == Resolutions[i,0] && parsedHeight == Resolutions[i,1]) return i;
            return -1;
        }

        /// <summary>
        /// Returns the index of the quoted display_mode value in DisplayModes, or -1 when it is
        /// missing or unknown. The match is case-sensitive, so "Windowed" gives -1.
        /// </summary>
        public static int ReadDisplayMode(string path)
        {
            string text = File.Exists(path) ? File.ReadAllText(path) : "";
            string graphicsSection = System.Text.RegularExpressions.Regex.Split(text, "(?m)^\\s*\\[")[0];
            var match = System.Text.RegularExpressions.Regex.Match(graphicsSection, "(?m)^\\s*display_mode\\s*=\\s*\"([^\"]*)\"");
            return Array.IndexOf(DisplayModes, match.Groups[1].Value);
        }

        /// <summary>
        /// Rewrites or appends width, height and, when mode is given, display_mode among the
        /// leading keys. The rest of each edited line, such as a trailing comment, and everything
        /// from the first [ line onward stay unchanged. A bad choice, an unknown mode or a
        /// duplicate key throws IOException before any file is written.
        /// </summary>
        public static void SaveResolution(string path, int choice, string backupRoot, string mode = null)
        {
            if (choice < 0 || choice >= 4) throw new IOException("Choose one of the four supported resolutions.");
            if (mode != null && Array.IndexOf(DisplayModes, mode) < 0) throw new IOException("Choose a supported screen mode.");
            string text = File.Exists(path) ? File.ReadAllText(path) : "";
            var firstSection = System.Text.RegularExpressions.Regex.Match(text, "(?m)^\\s*\\[");
            // Everything before this index is the root table, and with no section the whole file
            // counts.
            int graphicsEnd = firstSection.Success ? firstSection.Index : text.Length;
            string graphicsSection = text.Substring(0, graphicsEnd);
            string remainder = text.Substring(graphicsEnd);
            // Appended keys reuse the line ending the file already has.
            string newLine = text.Contains("\r\n") ? "\r\n" : "\n";
            string[] names = {"width", "height"};
            for (int i = 0; i < 2; i++)
            {
                // Group 1 keeps the key, the spacing and the =, and group 2 keeps the rest of the
                // line, so only the digits are swapped. Example: for choice 1, "width = 1280 # x"
                // becomes "width = 1920 # x".
                var regex = new System.Text.RegularExpressions.Regex(@"(?m)^(\s*" + names[i] + @"\s*=\s*)\d+([^\r\n]*)");
                if (regex.Matches(graphicsSection).Count > 1) throw new IOException("Duplicate resolution setting. Review settings.toml first.");
                int value = Resolutions[choice, i];
                // A missing key is appended instead, with a line break added first if the section
                // does not already end with one.
                if (regex.IsMatch(graphicsSection)) graphicsSection = regex.Replace(graphicsSection, m => m.Groups[1].Value + value + m.Groups[2].Value);
                else graphicsSection += (graphicsSection.Length > 0 && !graphicsSection.EndsWith("\n") ? newLine : "") + names[i] + " = " + value + newLine;
            }
            if (mode != null)
            {
                var regex = new System.Text.RegularExpressions.Regex("(?m)^(\\s*display_mode\\s*=\\s*)\"[^\"\\r\\n]*\"([^\\r\\n]*)");
                if (regex.Matches(graphicsSection).Count > 1) throw new IOException("Duplicate screen mode setting. Review settings.toml first.");
                if (regex.IsMatch(graphicsSection))
                    graphicsSection = regex.Replace(graphicsSection, m => m.Groups[1].Value + "\"" + mode + "\"" + m.Groups[2].Value);
                else
                    graphicsSection += (graphicsSection.Length > 0 && !graphicsSection.EndsWith("\n") ? newLine : "") + "display_mode = \"" + mode + "\"" + newLine;
            }
            string updated = graphicsSection + remainder;
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            Directory.CreateDirectory(backupRoot);
            // The new text goes to a uniquely named temporary file first, so a failed write leaves
            // the original file untouched.
            string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                // UTF8Encoding(false) writes no byte order mark.
                File.WriteAllText(temp, updated, new System.Text.UTF8Encoding(false));
                // File.Replace swaps the new file in and moves the old one to a timestamped copy
                // in backupRoot. The GUID keeps two saves made in the same second from colliding.
                // When there is no existing file, the temporary file is simply moved into place.
                if (File.Exists(path)) File.Replace(temp, path, Path.Combine(backupRoot, "settings-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N") + ".toml"));
                else File.Move(temp, path);
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }

        /// <summary>
        /// Returns the lowercase hex SHA-1 of the file, in the same form as XbeSha1, so the two
        /// compare with ordinary string equality.
        /// </summary>
        public static string Hash(string path)
        {
            using (var stream = File.OpenRead(path)) using (var sha1 = System.Security.Cryptography.SHA1.Create())
                return BitConverter.ToString(sha1.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// Throws IOException with a user-facing message at the first failed check. The order is:
        /// folder present, default.xbe and res present, hash match, then the four required files in
        /// res.
        /// </summary>
        public static void ValidateDump(string folder)
        {
            if (!Directory.Exists(folder)) throw new IOException("Select the folder containing default.xbe and res.");
            string xbe = Path.Combine(folder, "default.xbe");
            if (!File.Exists(xbe) || !Directory.Exists(Path.Combine(folder, "res"))) throw new IOException("This folder must contain default.xbe and the res folder. Extracted Xbox dumps only in this version.");
            if (Hash(xbe) != XbeSha1) throw new IOException("This default.xbe does not match the Xbox version supported by this recompilation.");
            foreach (string required in new[] {"gamedata.lmp", "frontend.lmp", "superman.lmp", "batman.lmp"})
                if (!File.Exists(Path.Combine(folder, "res", required))) throw new IOException("Missing game file: res/" + required);
        }

        /// <summary>
        /// Resolves an archive-style relative path under root and returns the full path. It throws
        /// when the path is empty, rooted, contains a colon, or resolves outside root. The trailing
        /// separator added to root makes a sibling such as Saves2 fail the prefix test against
        /// Saves. Example: root C:\S with a/b.bin gives C:\S\a\b.bin, and ../x throws.
        /// </summary>
        public static string Inside(string root, string relative)
        {
            if (string.IsNullOrWhiteSpace(relative) || Path.IsPathRooted(relative) || relative.Contains(":")) throw new IOException("Invalid archive path.");
            string fullRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string full = Path.GetFullPath(Path.Combine(fullRoot, relative.Replace('/', Path.DirectorySeparatorChar)));
            if (!full.StartsWith(fullRoot, StringComparison.OrdinalIgnoreCase)) throw new IOException("Archive path leaves the save folder.");
            return full;
        }

        /// <summary>
        /// Walks the tree recursively and throws if the root or any entry is a reparse point, while
        /// a missing root passes. Recursion only enters directories that were already checked and
        /// found not to be links.
        /// </summary>
        public static void NoLinks(string root)
        {
            if (!Directory.Exists(root)) return;
            if ((File.GetAttributes(root) & FileAttributes.ReparsePoint) != 0) throw new IOException("Linked save folders are not supported.");
            foreach (string entry in Directory.GetFileSystemEntries(root))
            {
                if ((File.GetAttributes(entry) & FileAttributes.ReparsePoint) != 0) throw new IOException("Linked save folders are not supported.");
                if (Directory.Exists(entry)) NoLinks(entry);
            }
        }

        public static string Backup(string saveRoot, string backupRoot)
        {
            // Fails when no slot.bin exists anywhere under saveRoot, so a folder with no saves is
            // never archived.
            if (!Directory.Exists(saveRoot) || !Directory.GetFiles(saveRoot, "slot.bin", SearchOption.AllDirectories).Any()) throw new IOException("No game saves were found.");
            NoLinks(saveRoot);
            Directory.CreateDirectory(backupRoot);
            // A millisecond timestamp plus four GUID characters keeps names distinct, including
            // for the backup Restore makes just before it overwrites saves.
            string archive = "PRIVETIA-saves-" + DateTime.Now.ToString("yyyyMMdd-HHmmss-fff") + "-" + Guid.NewGuid().ToString("N").Substring(0, 4) + ".zip";
            string path = Path.Combine(backupRoot, archive);
            // The zip is built under a .partial name and renamed only once complete, so an archive
            // with the final name is never half written. The finally removes any leftover partial
            // file.
            string temporaryPath = path + ".partial";
            try
            {
                // The false argument makes entries relative to saveRoot without its folder name,
                // which is the layout Restore maps back onto saveRoot.
                System.IO.Compression.ZipFile.CreateFromDirectory(saveRoot, temporaryPath, System.IO.Compression.CompressionLevel.Optimal, false);
                File.Move(temporaryPath, path);
            }
            finally { if (File.Exists(temporaryPath)) File.Delete(temporaryPath); }
            return path;
        }

        public static void Restore(string archive, string saveRoot, string backupRoot)
        {
            using (var zip = System.IO.Compression.ZipFile.OpenRead(archive))
            {
                // Running total of the declared uncompressed sizes, checked against a cap as each
                // entry is scanned.
                long total = 0;
                var names = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
                bool hasSlot = false;
                if (zip.Entries.Count > 10000) throw new IOException("Too many files in the backup.");
                foreach (var entry in zip.Entries)
                {
                    // This first pass only validates, and every entry, directories included, must
                    // resolve inside saveRoot. A bad archive therefore throws before any file
                    // changes.
                    string destination = Inside(saveRoot, entry.FullName);
                    total += entry.Length;
                    if (total > 134217728L) throw new IOException("This backup exceeds the save size limit.");
                    // Entries ending in / are directories, so they count toward the path and size
                    // checks but skip the file rules.
                    if (entry.FullName.EndsWith("/")) continue;
                    // Duplicates are compared by resolved path, case-insensitively, so a/X.bin and
                    // a/x.bin collide.
                    if (!names.Add(destination)) throw new IOException("Duplicate file in backup.");
                    string fileName = Path.GetFileName(destination).ToLowerInvariant();
                    // Only these five names are accepted, in any folder, and any other name
                    // rejects the whole archive.
                    if (!new[] {"slot.bin", "savemeta.xbx", "saveimage.xbx", "titleimage.xbx", "titlemeta.xbx"}.Contains(fileName)) throw new IOException("Unexpected save file: " + fileName);
                    if (fileName == "slot.bin")
                    {
                        // Every slot.bin must declare exactly this size.
                        if (entry.Length != 53268L) throw new IOException("Unexpected slot.bin format.");
                        hasSlot = true;
                    }
                }
                if (!hasSlot) throw new IOException("No Justice League Heroes save was found in this ZIP.");
                NoLinks(saveRoot);
                // Existing saves are zipped into backupRoot before they are overwritten, and
                // nothing is backed up when no slot.bin is present.
                if (Directory.Exists(saveRoot) && Directory.GetFiles(saveRoot, "slot.bin", SearchOption.AllDirectories).Any()) Backup(saveRoot, backupRoot);
                // Staging sits under backupRoot, so a failed extraction leaves no partial files in
                // the save folder. The finally deletes the staging folder either way.
                string staging = Path.Combine(backupRoot, "restore-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(staging);
                try
                {
                    foreach (var entry in zip.Entries)
                    {
                        if (entry.FullName.EndsWith("/")) continue;
                        string destination = Inside(staging, entry.FullName);
                        Directory.CreateDirectory(Path.GetDirectoryName(destination));
                        entry.ExtractToFile(destination);
                    }
                    foreach (string file in Directory.GetFiles(staging, "*", SearchOption.AllDirectories))
                    {
                        // Strips the staging path and its separator to get a relative path, which
                        // is then re-rooted under saveRoot.
                        string relative = file.Substring(staging.Length + 1);
                        string destination = Inside(saveRoot, relative);
                        Directory.CreateDirectory(Path.GetDirectoryName(destination));
                        // Files are overwritten one at a time, and files in saveRoot that the
                        // archive does not contain are left in place.
                        File.Copy(file, destination, true);
                    }
                }
                finally { Directory.Delete(staging, true); }
            }
        }
    }
}
