/*
 * Drives the real launcher form through LauncherTestHost against a local FTP server run by a
 * Python script, checking what the Down button installs and how failures end. Each test gets its
 * own server, temp root and launcher settings from the constructor. Dispose restores the registry
 * value and removes shortcuts the launcher created, then deletes the temp folders. Launch supplies
 * a closing hook, so disposing a run closes the form without its exit prompt.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Threading;
using GameLauncher.Properties;
using LauncherTestHost;
using Microsoft.Win32;
using Xunit;
using LauncherRun = LauncherTestHost.LauncherRun<GameLauncher.GersangLauncher>;

namespace GersangLauncher.Tests
{
    // The FTP stand-in (stubs/GersangFtp/ftpserver.py on Debian's pyftpdlib) serving Root on 127.0.0.1.
    sealed class FtpServer : IDisposable
    {
        /// <summary>
        /// The script is started with these credentials, and Configure puts the same ones into the
        /// launcher settings.
        /// </summary>
        public const string User = "patch", Password = "patch";
        public readonly string Root = Temp.Dir();
        private readonly Process process;
        public readonly int Port;

        public FtpServer()
        {
            string script = Temp.RepoFile("stubs/GersangFtp/ftpserver.py");
            // With -p 0 the script picks the port and must print it as its first stdout line. The
            // constructor blocks on that line and parses it.
            process = Process.Start(new ProcessStartInfo("/usr/bin/python3",
                $"\"{script}\" -d \"{Root}\" -p 0 -u {User} -P {Password}")
            { UseShellExecute = false, RedirectStandardOutput = true });
            Port = int.Parse(process.StandardOutput.ReadLine());
        }

        public string Url => $"ftp://127.0.0.1:{Port}/";

        /// <summary>
        /// Writes a zip called name into the served root, with one entry per pair holding its text.
        /// Entry names are used as given, so a test can include one with ../ in it.
        /// </summary>
        public void Put(string name, params (string Entry, string Text)[] entries)
        {
            using (var zip = ZipFile.Open(Path.Combine(Root, name), ZipArchiveMode.Create))
                foreach (var (entry, text) in entries)
                    using (var w = new StreamWriter(zip.CreateEntry(entry).Open()))
                        w.Write(text);
        }

        public void Dispose()
        {
            // Killing and waiting only ends the process; the served folder is deleted by the
            // test's Dispose.
            process.Kill();
            process.WaitForExit();
        }
    }

    static class Temp
    {
        public static string Dir()
        {
            string dir = Path.Combine(Path.GetTempPath(), "gersang-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>
        /// Walks up from the test assembly's folder until the relative path exists, so the script
        /// is found at any output depth. It throws if no ancestor has the file.
        /// </summary>
        public static string RepoFile(string relative)
        {
            for (var dir = new DirectoryInfo(Path.GetDirectoryName(typeof(Temp).Assembly.Location)); dir != null; dir = dir.Parent)
                if (File.Exists(Path.Combine(dir.FullName, relative)))
                    return Path.Combine(dir.FullName, relative);
            throw new FileNotFoundException(relative);
        }
    }

    // Each test runs the launcher (Country "Gersang") against its own FTP stand-in and install folder.
    public class GersangLauncherTests : IDisposable
    {
        private const string Installed = "설치 완료"; // GlobalText 4, Korean
        private readonly FtpServer ftp = new FtpServer();
        private readonly string root = Temp.Dir();
        private readonly string install;
        /// <summary>
        /// Read before the test, so Dispose can put it back, or delete it if there was none.
        /// </summary>
        private readonly object registryBefore = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\DRALEREL\Gersang\Korean")?.GetValue("InstallPath");
        private readonly string[] shortcuts =
        {
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Gersang.lnk"),
            Environment.GetFolderPath(Environment.SpecialFolder.StartMenu) + "/Gersang.lnk"
        };
        /// <summary>
        /// Which shortcuts existed before the test, so Dispose deletes only the ones a test
        /// created.
        /// </summary>
        private readonly bool[] shortcutsBefore;

        public GersangLauncherTests()
        {
            install = Path.Combine(root, "Gersang");
            shortcutsBefore = shortcuts.Select(File.Exists).ToArray();
            // Every test starts pointed at its own FTP server with no HTTP path. Tests that need
            // other values call Configure again before Launch.
            Configure(ftp.Url, "");
        }

        private void Configure(string ftpPath, string httpPath)
        {
            // The launcher reads these values from Settings.Default when it starts.
            Settings s = Settings.Default;
            s["Country"] = "Gersang";
            s["ftpPath"] = ftpPath;
            s["httpPath"] = httpPath;
            s["ID"] = FtpServer.User;
            s["PW"] = FtpServer.Password;
            // DownPath ends with a separator, and the download test later finds the archive in
            // root/down.
            s["DownPath"] = Path.Combine(root, "down") + Path.DirectorySeparatorChar;
            s["InstallPath"] = Path.Combine(root, "default");
        }

        // Runs the launcher's own start (Program.Main → Application.Run(new GersangLauncher())); Dispose closes it
        // without the exit prompt: the path the form takes once exit is confirmed.
        private static LauncherRun Launch()
        {
            var run = new LauncherRun();
            // Both members are reached by reflection because they are not public: b_Exit is
            // static, while m_Event belongs to the running form.
            run.Closing = () =>
            {
                var type = typeof(GameLauncher.GersangLauncher);
                type.GetField("b_Exit", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, true);
                ((ManualResetEvent)type.GetField("m_Event", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(run.Form)).Set();
            };
            return run;
        }

        // Down with the path typed into the box, then waits for the "installed" row and message box.
        private static void InstallTo(LauncherRun run, string path)
        {
            // Waits until the form shows a path, then sets the box on the UI thread.
            run.Wait(() => run.Text("InstallPathBox").Length > 0);
            run.Ui(() => run.Find("InstallPathBox").Text = path);
            run.Click("button1_down");
            // Install is only taken as finished once both the installed label and a single dialog
            // are shown.
            run.Wait(() => run.Text("label1") == Installed);
            run.Wait(() => run.Dialogs.Length == 1);
        }

        [Fact]
        public void Down_FetchesNewestArchive_UnzipsIntoChosenFolder_AndReportsInstalled()
        {
            // Of the two archives, 101 must be the one installed. It also carries a ../ entry to
            // show that extraction stays inside the folder.
            ftp.Put("Gersang_100.zip", ("run.exe", "v100"));
            ftp.Put("Gersang_101.zip", ("run.exe", "v101"), ("data/map.txt", "map"), ("../outside.txt", "escaped"));

            using (var run = Launch())
            {
                // At first the box shows InstallPath from the settings.
                run.Wait(() => run.Text("InstallPathBox") == Path.Combine(root, "default"));
                InstallTo(run, install);

                Assert.Equal("v101", File.ReadAllText(Path.Combine(install, "run.exe")));
                Assert.Equal("map", File.ReadAllText(Path.Combine(install, "data", "map.txt")));
                // An entry that would land outside the install folder is refused, not flattened.
                Assert.False(File.Exists(Path.Combine(root, "outside.txt")));
                Assert.False(File.Exists(Path.Combine(install, "outside.txt")));
                // The downloaded archive stays in DownPath after extraction.
                Assert.True(File.Exists(Path.Combine(root, "down", "Gersang_101.zip")));
                // The launcher records the chosen folder in the registry and creates the desktop
                // shortcut.
                Assert.Equal(install, Registry.CurrentUser.OpenSubKey(@"SOFTWARE\DRALEREL\Gersang\Korean").GetValue("InstallPath"));
                Assert.True(File.Exists(shortcuts[0]), shortcuts[0]);
                run.CloseDialogs();
                Assert.True(run.Enabled("button4_exit"));
            }
        }

        // An unreachable FTP server ends the download without a word; an empty FTP folder shows the code's own
        // "file does not exist" box (titled "error"). Either way nothing is installed, and Stop and Exit stay.
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void Down_WithFtpServerUnreachableOrEmpty_InstallsNothing_AndLeavesStopAndExit(bool reachable)
        {
            // The unreachable case swaps in an FTP URL from FileServer.Unreachable. The reachable
            // case keeps the test's server, which has no archive.
            if (!reachable)
                Configure(FileServer.Unreachable("ftp"), "");

            using (var run = Launch())
            {
                run.Wait(() => run.Text("InstallPathBox").Length > 0);
                run.Ui(() => run.Find("InstallPathBox").Text = install);
                run.Click("button1_down");
                // Only the empty-folder case shows a box.
                if (reachable)
                {
                    run.Wait(() => run.Dialogs.Length == 1);
                    Assert.Equal(new[] { "error" }, run.Dialogs);
                    run.CloseDialogs();
                }
                // Stop becoming enabled marks the end of the attempt.
                run.Wait(() => run.Enabled("button5_stop"));

                Assert.Equal(" ", run.Text("label1"));
                Assert.True(run.Enabled("button4_exit"));
                Assert.Empty(run.Dialogs);
                // The chosen folder exists but stays empty, and DownPath was never created.
                Assert.Empty(Directory.GetFileSystemEntries(install));
                Assert.False(Directory.Exists(Path.Combine(root, "down")));
            }
        }

        // An archive that does not open as a zip shows its error and ends the launcher, with no "installed" message.
        [Fact]
        public void Down_WithBrokenArchive_ShowsErrorAndExits()
        {
            // A text file with an archive name is served in place of a zip.
            File.WriteAllText(Path.Combine(ftp.Root, "Gersang_101.zip"), "not a zip");

            using (var run = Launch())
            {
                run.Wait(() => run.Text("InstallPathBox").Length > 0);
                run.Ui(() => run.Find("InstallPathBox").Text = install);
                run.Click("button1_down");
                run.Wait(() => run.Dialogs.Length == 1);
                Assert.Equal(new[] { "error" }, run.Dialogs);
                run.CloseDialogs();

                Assert.True(run.Exited(), "DOWN_ERROR closes the launcher");
            }
        }

        [Fact]
        public void Start_WithReadmeServerUnreachable_ShowsErrorAndExits()
        {
            // httpPath points at a readme on an unreachable server, so the error comes at start
            // without any click.
            Configure(ftp.Url, FileServer.Unreachable() + "readme.txt");

            using (var run = Launch())
            {
                run.Wait(() => run.Dialogs.Length == 1);
                run.CloseDialogs();

                Assert.True(run.Exited(), "DOWN_ERROR closes the launcher");
            }
        }

        public void Dispose()
        {
            ftp.Dispose();
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\DRALEREL\Gersang\Korean"))
            {
                // DeleteValue with false does not throw when the value is already absent.
                if (registryBefore == null) key.DeleteValue("InstallPath", false);
                else key.SetValue("InstallPath", registryBefore);
            }
            for (int i = 0; i < shortcuts.Length; i++)
                if (!shortcutsBefore[i]) File.Delete(shortcuts[i]);
            // Deletes the test root and then the served folder, after the FTP process has ended.
            Directory.Delete(root, true);
            Directory.Delete(ftp.Root, true);
        }
    }
}
