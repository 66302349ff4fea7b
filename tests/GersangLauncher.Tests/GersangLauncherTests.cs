using System;
using System.IO;
using System.Linq;
using GameLauncher.Properties;
using Microsoft.Win32;
using Xunit;

namespace GersangLauncher.Tests
{
    // Each test runs the launcher (Country "Gersang") against its own FTP stand-in and install folder.
    // The install run goes last: under Mono its launcher may take long to end, and all runs share one UI thread.
    [TestCaseOrderer("GersangLauncher.Tests.InstallLast", "GersangLauncher.Tests")]
    public class GersangLauncherTests : IDisposable
    {
        private const string Installed = "설치 완료"; // GlobalText 4, Korean
        private readonly FtpServer ftp = new FtpServer();
        private readonly string root = Temp.Dir();
        private readonly string install;
        private readonly object registryBefore = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\DRALEREL\Gersang\Korean")?.GetValue("InstallPath");
        private readonly string[] shortcuts =
        {
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Gersang.lnk"),
            Environment.GetFolderPath(Environment.SpecialFolder.StartMenu) + "/Gersang.lnk"
        };
        private readonly bool[] shortcutsBefore;

        public GersangLauncherTests()
        {
            install = Path.Combine(root, "Gersang");
            shortcutsBefore = shortcuts.Select(File.Exists).ToArray();
            Configure(ftp.Url, "");
        }

        private void Configure(string ftpPath, string httpPath)
        {
            Settings s = Settings.Default;
            s["Country"] = "Gersang";
            s["ftpPath"] = ftpPath;
            s["httpPath"] = httpPath;
            s["ID"] = FtpServer.User;
            s["PW"] = FtpServer.Password;
            s["DownPath"] = Path.Combine(root, "down") + Path.DirectorySeparatorChar;
            s["InstallPath"] = Path.Combine(root, "default");
        }

        // Down with the path typed into the box, then waits for the "installed" row and message box.
        private static void InstallTo(LauncherRun run, string path)
        {
            run.Wait(() => run.Text("InstallPathBox").Length > 0);
            run.Ui(() => run.Control("InstallPathBox").Text = path);
            run.Click("button1_down");
            run.Wait(() => run.Text("label1") == Installed);
            run.Wait(() => run.Dialogs == 1);
        }

        [Fact]
        public void Down_FetchesNewestArchive_UnzipsIntoChosenFolder_AndReportsInstalled()
        {
            ftp.Put("Gersang_100.zip", ("run.exe", "v100"));
            ftp.Put("Gersang_101.zip", ("run.exe", "v101"), ("data/map.txt", "map"), ("../outside.txt", "escaped"));

            using (var run = new LauncherRun())
            {
                run.Wait(() => run.Text("InstallPathBox") == Path.Combine(root, "default"));
                InstallTo(run, install);

                Assert.Equal("v101", File.ReadAllText(Path.Combine(install, "run.exe")));
                Assert.Equal("map", File.ReadAllText(Path.Combine(install, "data", "map.txt")));
                // An entry that would land outside the install folder is refused, not flattened.
                Assert.False(File.Exists(Path.Combine(root, "outside.txt")));
                Assert.False(File.Exists(Path.Combine(install, "outside.txt")));
                Assert.True(File.Exists(Path.Combine(root, "down", "Gersang_101.zip")));
                Assert.Equal(install, Registry.CurrentUser.OpenSubKey(@"SOFTWARE\DRALEREL\Gersang\Korean").GetValue("InstallPath"));
                Assert.True(File.Exists(shortcuts[0]), shortcuts[0]);
                run.CloseDialogs();
                Assert.True(run.Enabled("button4_exit"));
            }
        }

        [Fact]
        public void Down_WithFtpServerUnreachable_InstallsNothing_AndLeavesStopAndExit()
        {
            Configure(FtpServer.Unreachable(), "");

            using (var run = new LauncherRun())
            {
                run.Wait(() => run.Text("InstallPathBox").Length > 0);
                run.Ui(() => run.Control("InstallPathBox").Text = install);
                run.Click("button1_down");
                run.Wait(() => run.Enabled("button5_stop"));

                Assert.Equal(" ", run.Text("label1"));
                Assert.True(run.Enabled("button4_exit"));
                Assert.Equal(0, run.Dialogs);
                Assert.Empty(Directory.GetFileSystemEntries(install));
            }
        }

        [Fact]
        public void Start_WithReadmeServerUnreachable_ShowsErrorAndExits()
        {
            Configure(ftp.Url, FtpServer.Unreachable().Replace("ftp:", "http:") + "readme.txt");

            using (var run = new LauncherRun())
            {
                run.Wait(() => run.Dialogs == 1);
                run.CloseDialogs();

                Assert.True(run.Exited(), "DOWN_ERROR closes the launcher");
            }
        }

        public void Dispose()
        {
            ftp.Dispose();
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\DRALEREL\Gersang\Korean"))
            {
                if (registryBefore == null) key.DeleteValue("InstallPath", false);
                else key.SetValue("InstallPath", registryBefore);
            }
            for (int i = 0; i < shortcuts.Length; i++)
                if (!shortcutsBefore[i]) File.Delete(shortcuts[i]);
            Directory.Delete(root, true);
            Directory.Delete(ftp.Root, true);
        }
    }
}
