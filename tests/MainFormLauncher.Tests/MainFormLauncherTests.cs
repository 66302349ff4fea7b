using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using LauncherTestHost;
using Xunit;
using LauncherRun = LauncherTestHost.LauncherRun<GameLauncher.MainForm>;

namespace MainFormLauncher.Tests;

// The game the launcher starts: a copy of this exe, which writes its arguments where the test says.
static class GameStandIn
{
    public const string ArgsFileVariable = "MAINFORM_TEST_GAME_ARGS";

    /// <summary>
    /// Joins the arguments with '|', so '-fromlauncher -window', split by the launcher, reads back
    /// as '-fromlauncher|-window'.
    /// </summary>
    static void Main(string[] args) =>
        File.WriteAllText(Environment.GetEnvironmentVariable(ArgsFileVariable), string.Join("|", args));
}

public class MainFormLauncherTests : IDisposable
{
    private static readonly string LauncherDir = AppDomain.CurrentDomain.BaseDirectory;
    /// <summary>
    /// The manifest paths such as game/data/news.txt are relative to the launcher folder, so the
    /// game folder lives inside it.
    /// </summary>
    private static readonly string GameDir = Path.Combine(LauncherDir, "game");
    private static readonly string ArgsFile = Path.Combine(GameDir, "args.txt");
    private readonly FileServer server = new FileServer();

    // The launcher asks http://updates.example/updates/...: http_proxy, read by Mono's HttpClient when the form makes it,
    // points at the test's file server. Each test runs the launcher's own start (Program.Main).
    public MainFormLauncherTests()
    {
        Environment.SetEnvironmentVariable("http_proxy", server.Url);
        // Removes files left by an earlier test, so each test starts with only an empty data
        // folder and no args.txt.
        if (Directory.Exists(GameDir))
            Directory.Delete(GameDir, true);
        Directory.CreateDirectory(Path.Combine(GameDir, "data"));
        Environment.SetEnvironmentVariable(GameStandIn.ArgsFileVariable, ArgsFile);
        // With an empty news_url the launcher fetches no feed; the request log in the Play test
        // has no feed request.
        server.Files["/updates/config.json"] = Encoding.UTF8.GetBytes(@"{
            ""news_url"": """", ""exe"": ""game/bin/game.exe"", ""arguments"": ""-fromlauncher -window"",
            ""website_url"": ""http://site.example/home"", ""discord_url"": ""http://discord.example/invite"",
            ""facebook_url"": ""http://facebook.example/page"" }");
    }

    public void Dispose() => server.Dispose();

    /// <summary>
    /// Builds a zip in memory from name/content pairs.
    /// </summary>
    private static byte[] Zip(params (string Name, byte[] Data)[] entries)
    {
        using (var ms = new MemoryStream())
        {
            // leaveOpen keeps the MemoryStream usable after the archive is disposed, which is when
            // the archive finishes writing into it; reading ms any earlier would give an
            // incomplete zip.
            using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
                foreach (var (name, data) in entries)
                    using (Stream s = zip.CreateEntry(name).Open())
                        s.Write(data, 0, data.Length);
            return ms.ToArray();
        }
    }

    [Fact]
    public void Play_RepairsChangedArchive_LeavesIntactOne_AndStartsGameWithArguments()
    {
        // CRC-32 of "123456789" is CBF43926 (given in lower case: the comparison ignores case);
        // of the new news.txt, 414FA339.
        File.WriteAllText(Path.Combine(GameDir, "data", "intact.txt"), "123456789");
        File.WriteAllText(Path.Combine(GameDir, "data", "news.txt"), "stale");
        // core.zip is needed because news.txt's CRC no longer matches and game.exe does not exist
        // yet. extra.zip's only file matches, so extra.zip must not be downloaded.
        server.Files["/updates/crc/crc_manifest.json"] = Encoding.UTF8.GetBytes(@"{ ""archives"": [
            { ""zip"": ""core.zip"", ""files"": [ { ""path"": ""game/data/news.txt"", ""crc"": ""414FA339"" },
                                                  { ""path"": ""game/bin/game.exe"", ""crc"": ""00000000"" } ] },
            { ""zip"": ""extra.zip"", ""files"": [ { ""path"": ""game/data/intact.txt"", ""crc"": ""cbf43926"" } ] } ] }");
        server.Files["/updates/crc/core.zip"] = Zip(
            ("game/data/news.txt", Encoding.ASCII.GetBytes("The quick brown fox jumps over the lazy dog")),
            ("game/bin/game.exe", File.ReadAllBytes(typeof(GameStandIn).Assembly.Location)));
        server.Files["/updates/crc/extra.zip"] = Zip(("game/data/intact.txt", Encoding.ASCII.GetBytes("replaced")));

        using (var run = new LauncherRun())
        {
            run.Wait(() => run.Text("lblStatus") == "Ready.");
            run.Click("btnPlay");
            // Exited waits up to 30 s for Program.Main to return.
            Assert.True(run.Exited(), "the launcher closes once the game is started");
        }

        // The game runs as its own process after the launcher has ended, so its output file is
        // polled for.
        UiThread.Until(() => File.Exists(ArgsFile));
        Assert.Equal("-fromlauncher|-window", File.ReadAllText(ArgsFile));
        Assert.Equal("The quick brown fox jumps over the lazy dog", File.ReadAllText(Path.Combine(GameDir, "data", "news.txt")));
        // intact.txt still holds its original text, not extra.zip's 'replaced'.
        Assert.Equal("123456789", File.ReadAllText(Path.Combine(GameDir, "data", "intact.txt")));
        // The downloaded core.zip is not left in the launcher folder.
        Assert.False(File.Exists(Path.Combine(LauncherDir, "core.zip")));
        // Exactly these three requests, in this order: extra.zip was never fetched.
        Assert.Equal(new[] { "/updates/config.json", "/updates/crc/crc_manifest.json", "/updates/crc/core.zip" }, server.Requests);
    }

    [Fact]
    public void LinkButtons_OpenTheConfiguredAddresses()
    {
        // Mono 6.8 shell-executes a URL by looking it up as a program on PATH (its xdg-open fallback never runs):
        // a stand-in program at <dir>/http://<host>/<page> records that the button handed over that address.
        string[] urls = { "http://site.example/home", "http://discord.example/invite", "http://facebook.example/page" };
        string dir = Path.Combine(GameDir, "links");
        string opened = Path.Combine(GameDir, "opened.txt");
        foreach (string url in urls)
        {
            string program = dir + "/" + url.Replace("//", "/");
            Directory.CreateDirectory(Path.GetDirectoryName(program));
            // The script appends $0, the name it was run by, to opened.txt.
            File.WriteAllText(program, $"#!/bin/sh\necho \"$0\" >> '{opened}'\n");
            // chmod is waited for so the script is executable before the launcher can run it.
            System.Diagnostics.Process.Start("chmod", $"+x '{program}'").WaitForExit();
        }
        string path = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("PATH", dir + ":" + path);
        try
        {
            using (var run = new LauncherRun())
            {
                run.Wait(() => run.Text("lblStatus") == "Ready.");
                // The buttons are found by their visible text.
                foreach (string button in new[] { "Website", "Discord", "Facebook" })
                {
                    // Counting lines before each click and waiting for one more keeps the three
                    // recordings in button order.
                    int before = File.Exists(opened) ? File.ReadAllLines(opened).Length : 0;
                    run.Click(button);
                    run.Wait(() => File.Exists(opened) && File.ReadAllLines(opened).Length > before);
                }
            }
        }
        finally { Environment.SetEnvironmentVariable("PATH", path); }
        // Each recorded line is dir, a slash and the address, so removing dir.Length + 1
        // characters leaves the address the button handed over.
        Assert.Equal(urls, File.ReadAllLines(opened).Select(line => line.Substring(dir.Length + 1)));
    }

    [Fact]
    public void UnreachableServer_ShowsTheErrorAndStartsNothing()
    {
        // Points the proxy at a port with no listener, so every request fails to connect.
        Environment.SetEnvironmentVariable("http_proxy", FileServer.Unreachable());
        using (var run = new LauncherRun())
        {
            // Waits until loading has ended one way or the other; it must then not have reached
            // Ready.
            run.Wait(() => run.Text("lblStatus") != "Starting..." && run.Text("lblStatus") != "Loading launcher...");
            Assert.NotEqual("Ready.", run.Text("lblStatus"));

            run.Click("btnPlay");
            // Play on a launcher that failed to load shows one message box instead of starting
            // anything.
            run.Wait(() => run.Dialogs.Length == 1);
            run.CloseDialogs();
            // After the box is closed, Play is enabled again and the launcher keeps running;
            // Exited(0) checks without waiting.
            run.Wait(() => run.Enabled("btnPlay"));
            Assert.False(run.Exited(0));
        }
        // No game process wrote its arguments.
        Assert.False(File.Exists(ArgsFile));
    }
}
