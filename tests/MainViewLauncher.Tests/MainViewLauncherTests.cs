using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using GameLauncher.Src.Core;
using GameLauncher.Src.Core.Util;
using LauncherTestHost;
using Microsoft.Win32;
using Xunit;
using LauncherRun = LauncherTestHost.LauncherRun<GameLauncher.MainView>;

namespace MainViewLauncher.Tests;

// Copies of this exe stand in for ROInstaller.exe, ROLauncherInstaller.exe and ro_win.exe: each logs its name and
// working directory. The client installer waits for the test's go, then writes version 1.0.1 into the install folder
// it finds in the registry.
static class StandIn
{
    /// <summary>
    /// Environment variable naming the shared log; started processes inherit it.
    /// </summary>
    public const string LogVariable = "MAINVIEW_TEST_LOG";

    static void Main()
    {
        string log = Environment.GetEnvironmentVariable(LogVariable);
        // Every copy runs the same code, so the file name it was copied under tells which program
        // this run stands for.
        string name = Path.GetFileName(typeof(StandIn).Assembly.Location);
        File.AppendAllText(log, name + " " + Environment.CurrentDirectory + "\n");
        if (name != "ROInstaller.exe")
            return;
        // The installer waits up to 600 × 50 ms, 30 s, for the test's .go file, so the test can
        // see the launcher's installing state first.
        for (int i = 0; i < 600 && !File.Exists(log + ".go"); i++)
            Thread.Sleep(50);
        // Reads the install folder from the Path value the launcher stores under this key, and
        // writes the new client version there.
        using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\RENRELOR\RO_win"))
            File.WriteAllText(Path.Combine((string)key.GetValue("Path"), "appVer.txt"), "1.0.1");
    }
}

// The launcher asks http://na-cdn.game.example/...: the default proxy (what http_proxy sets under Mono) points at
// the test's file server. Each test runs the launcher's own start (Program.Main: Application.Run(new MainView())).
public class MainViewLauncherTests : IDisposable
{
    private static readonly string LauncherDir = AppDomain.CurrentDomain.BaseDirectory;
    private static readonly string GameDir = Path.Combine(LauncherDir, "game");
    private static readonly string Log = Path.Combine(LauncherDir, "standin.log");
    /// <summary>
    /// Read once; written as ro_win.exe and served as both installers.
    /// </summary>
    private static readonly byte[] StandInExe = File.ReadAllBytes(typeof(StandIn).Assembly.Location);
    /// <summary>
    /// Bg is the background image the launcher requests first; Xml is the version file.
    /// </summary>
    private const string Bg = "/ROGameLauncher/resource/bg/starter_bg.png", Xml = "/pkgconfig/VersionConfig.xml";
    /// <summary>
    /// Saved so Dispose can restore the working directory the constructor changes.
    /// </summary>
    private readonly string cwd = Environment.CurrentDirectory;
    private readonly FileServer server = new FileServer();

    // The launcher works in its install folder (the working directory): version files, ro_win.exe, res\bg fallback.
    public MainViewLauncherTests()
    {
        // Clears the game folder and the launcher's download and update caches so every test
        // starts without files from earlier tests.
        foreach (string dir in new[] { GameDir, StringUtil.downloadCachePath, StringUtil.updateCachePath })
            if (Directory.Exists(dir))
                Directory.Delete(dir, true);
        Directory.CreateDirectory(Path.Combine(GameDir, "launcher_data"));
        Directory.CreateDirectory(Path.Combine(GameDir, "res", "bg"));
        File.Copy(Path.Combine(LauncherDir, "res", "bg", "starter_bg.png"), Path.Combine(GameDir, "res", "bg", "starter_bg.png"));
        File.WriteAllBytes(Path.Combine(GameDir, "ro_win.exe"), StandInExe);
        // The installed launcher version is 1.0.0. The CRLF after it does not stop it matching a
        // published 1.0.0, as the current-client test shows.
        File.WriteAllText(Path.Combine(GameDir, "launcher_data", "version.txt"), "1.0.0\r\n");
        // The installed client version that Publish compares against.
        File.WriteAllText(Path.Combine(GameDir, "appVer.txt"), "1.0.0");
        // Removes the log and go signal of an earlier test; File.Delete does nothing for a missing
        // file.
        File.Delete(Log);
        File.Delete(Log + ".go");
        Environment.SetEnvironmentVariable(StandIn.LogVariable, Log);
        Environment.CurrentDirectory = GameDir;
        // HttpWebRequest uses WebRequest.DefaultWebProxy, so the launcher's absolute-URI requests
        // reach the server, which serves them by path.
        WebRequest.DefaultWebProxy = new WebProxy(server.Url);
        // LauncherManager is a process-wide singleton: drop the handlers of earlier runs, as a new process would start.
        foreach (FieldInfo field in typeof(LauncherManager).GetFields(BindingFlags.Instance | BindingFlags.NonPublic))
            if (typeof(Delegate).IsAssignableFrom(field.FieldType))
                field.SetValue(LauncherManager.Instance, null);
    }

    public void Dispose()
    {
        // Restores the working directory for the rest of the run.
        Environment.CurrentDirectory = cwd;
        server.Dispose();
        // Passing false means no exception when the key was never written, as in the error tests.
        Registry.CurrentUser.DeleteSubKeyTree(@"SOFTWARE\RENRELOR", false);
    }

    /// <summary>
    /// Develop carries 9.9.9, yet an equal Release version starts the game without downloading, so
    /// only the Release entries decide.
    /// </summary>
    private void Publish(string launcherVersion, string clientVersion) =>
        server.Files[Xml] = Encoding.UTF8.GetBytes($@"<VersionConfig>
            <Develop><Launcher Version=""9.9.9"" Url=""x"" /><Client Version=""9.9.9"" Url=""x"" /></Develop>
            <Release><Launcher Version=""{launcherVersion}"" Url=""ROGameLauncher/ROLauncherInstaller.exe"" />
                     <Client Version=""{clientVersion}"" Url=""patch/1.0.1/ROInstaller.exe"" /></Release></VersionConfig>");

    private static string[] Started() => File.Exists(Log) ? File.ReadAllLines(Log) : new string[0];

    [Fact]
    public void OutdatedClient_DownloadsAndRunsThePatch_ThenStartsTheGame()
    {
        // The launcher is current, and the client is one patch behind.
        Publish("1.0.0", "1.0.1");
        server.Files["/patch/1.0.1/ROInstaller.exe"] = StandInExe;
        var progress = new List<(long Bytes, float Progress, int Thread)>();
        long completedSize = 0;
        // Records each progress report with the thread it arrived on.
        LauncherManager.Instance.OnDownloadProgressChanged += (sender, bytes, p, speed) => progress.Add((bytes, p, Environment.CurrentManagedThreadId));
        LauncherManager.Instance.OnDownloadProgressCompleted += sender => completedSize = ((Downloader)sender).TotalSize;

        using (var run = new LauncherRun())
        {
            // One log line means the installer has started and is waiting for the go file.
            run.Wait(() => Started().Length == 1);
            // Meanwhile the label must show the installing text from the launcher's language
            // table.
            run.Wait(() => run.Text("downloadLabel") == Language.Instance.GetString("StrInstalling"));
            // Lets the installer write 1.0.1 and exit; the launcher then starts the game and
            // closes.
            File.WriteAllText(Log + ".go", "");
            Assert.True(run.Exited(), "the launcher closes once the game is started");
        }

        // ro_win.exe runs as its own process after the launcher ended, so the log is polled.
        UiThread.Until(() => Started().Length == 2);
        // Both programs ran in the install folder.
        Assert.Equal(new[] { "ROInstaller.exe " + GameDir, "ro_win.exe " + GameDir }, Started());
        Assert.Equal("1.0.1", File.ReadAllText(Path.Combine(GameDir, "appVer.txt")));
        // VersionConfig.xml is fetched twice before the patch, and no launcher installer is
        // requested.
        Assert.Equal(new[] { Bg, Xml, Xml, "/patch/1.0.1/ROInstaller.exe" }, server.Requests);
        Assert.Equal(StandInExe.Length, completedSize);
        // The last report is the whole file at progress 1.
        Assert.Equal((StandInExe.Length, 1f), (progress.Last().Bytes, progress.Last().Progress));
        // Every report arrived on the UI thread, where the form's controls live.
        Assert.All(progress, e => Assert.Equal(UiThread.Id, e.Thread));
    }

    [Fact]
    public void CurrentClient_StartsTheGameWithoutDownloading()
    {
        // Both versions match the installed ones.
        Publish("1.0.0", "1.0.0");
        using (var run = new LauncherRun())
            Assert.True(run.Exited());

        UiThread.Until(() => Started().Length == 1);
        Assert.Equal(new[] { "ro_win.exe " + GameDir }, Started());
        // Only the background and VersionConfig.xml twice are requested: no download.
        Assert.Equal(new[] { Bg, Xml, Xml }, server.Requests);
        // The launcher records the install folder and client version under RO_win.
        using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\RENRELOR\RO_win"))
            Assert.Equal(new object[] { GameDir, "1.0.0" }, new[] { key.GetValue("Path"), key.GetValue("Version") });
    }

    [Fact]
    public void OutdatedLauncher_DownloadsAndStartsItsInstaller_AndStops()
    {
        // Launcher 1.0.2 is newer than the installed 1.0.0. The client is also behind, but only
        // the launcher update happens.
        Publish("1.0.2", "1.0.1");
        server.Files["/ROGameLauncher/ROLauncherInstaller.exe"] = StandInExe;
        long completedSize = 0;
        LauncherManager.Instance.OnUpdateProgressCompleted += sender => completedSize = ((Downloader)sender).TotalSize;

        using (var run = new LauncherRun())
            Assert.True(run.Exited());

        UiThread.Until(() => Started().Length == 1);
        Assert.Equal(new[] { "ROLauncherInstaller.exe " + GameDir }, Started());
        // VersionConfig.xml is fetched once, then the launcher installer; no second check and no
        // ro_win.exe follow.
        Assert.Equal(new[] { Bg, Xml, "/ROGameLauncher/ROLauncherInstaller.exe" }, server.Requests);
        Assert.Equal(StandInExe.Length, completedSize);
        // The key holds the folder and the launcher version still installed, 1.0.0, not the
        // published one.
        using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\RENRELOR\ROLauncher"))
            Assert.Equal(new object[] { GameDir, "1.0.0" }, new[] { key.GetValue("Path"), key.GetValue("Version") });
    }

    // No server behind the proxy, or a VersionConfig.xml without the Release channel: an error box, closed by the user,
    // then the launcher ends.
    [Theory]
    [InlineData(null)]
    [InlineData("<VersionConfig><Develop><Launcher Version=\"1.0.0\" Url=\"x\" /></Develop></VersionConfig>")]
    public void UnreachableServerOrVersionConfigWithoutChannel_ShowsTheErrorAndStartsNothing(string versionConfig)
    {
        // null points the proxy at nothing; otherwise the server serves a config with only the
        // Develop channel.
        if (versionConfig == null)
            WebRequest.DefaultWebProxy = new WebProxy(FileServer.Unreachable());
        else
            server.Files[Xml] = Encoding.UTF8.GetBytes(versionConfig);
        using (var run = new LauncherRun())
        {
            run.Wait(() => run.Dialogs.Length == 1);
            // While the box is open the launcher keeps running; Exited(0) checks without waiting.
            Assert.False(run.Exited(0));
            run.CloseDialogs();
            Assert.True(run.Exited());
        }
        Assert.Empty(Started());
    }

    /// <summary>
    /// 1.10.0 sorts below 2.0.0 because parts compare as numbers, not text. null and a version with
    /// a non-numeric part both rank below even 0.0.1.
    /// </summary>
    [Theory]
    [InlineData("1.10.0", "2.0.0")]
    [InlineData(null, "0.0.1")]
    [InlineData("1.0.1-beta", "0.0.1")]
    public void PraseStringVersion_ComparesPartByPart_AndRanksAnythingElseLowest(string older, string newer) =>
        Assert.True(StringUtil.PraseStringVersion(newer) > StringUtil.PraseStringVersion(older));
}
