using System.Security.Cryptography;
using GameLauncher.Services;

namespace Cabinet.Tests;

/// <summary>Launcher update check and download, and the game version label, against a loopback server.</summary>
[Collection("GameRoot")]
public class UpdateServiceTests
{
    [Theory]
    [InlineData("999.0", true)]
    [InlineData("0.0.1", false)]
    public async Task Update_check_compares_the_server_version_with_the_running_one(string serverVersion, bool hasUpdate)
    {
        using var root = new TempGameRoot();
        using var server = new LoopbackServer(_ => (200,
            $$"""{ "app": { "LauncherVersion": "{{serverVersion}}", "LauncherUrl": "http://127.0.0.1/update.bin" } }"""));
        var updates = new UpdateService(new DACApiService(server.BaseUrl), root.Path);

        var info = await updates.CheckForUpdateAsync(forceCheck: true);

        Assert.NotNull(info);
        Assert.Equal(hasUpdate, info.HasUpdate);
        Assert.Equal(serverVersion, info.ServerVersion);
        Assert.Equal(updates.GetCurrentVersion(), info.CurrentVersion);
    }

    [Fact]
    public async Task Update_check_without_a_server_gives_no_answer()
    {
        using var root = new TempGameRoot();
        var updates = new UpdateService(new DACApiService($"http://127.0.0.1:{LoopbackServer.FreePort()}/"), root.Path);

        Assert.Null(await updates.CheckForUpdateAsync(forceCheck: true));
    }

    [Fact]
    public async Task Download_saves_the_package_and_reports_progress_up_to_100()
    {
        using var root = new TempGameRoot();
        var payload = new string('x', 200_000);
        using var server = new LoopbackServer(r => r.Url!.AbsolutePath == "/update.bin" ? (200, payload) : (404, ""));
        var updates = new UpdateService(new DACApiService(server.BaseUrl), root.Path);
        var reports = new List<double>();

        var ok = await updates.DownloadUpdateAsync(server.BaseUrl + "update.bin", new SyncProgress(reports.Add), CancellationToken.None);
        var missing = await updates.DownloadUpdateAsync(server.BaseUrl + "missing.bin", new SyncProgress(_ => { }), CancellationToken.None);

        Assert.True(ok);
        Assert.False(missing);
        Assert.Equal(100, reports.Last());
        Assert.Equal(payload.Length, new FileInfo(Path.Combine(root.Path, UpdateService.DownloadFileName)).Length);
    }

    [Theory]
    [InlineData(true, "1.05")]
    [InlineData(false, null)]
    public async Task Game_version_is_looked_up_by_the_md5_of_amfs_ICF1(bool known, string? version)
    {
        using var root = new TempGameRoot();
        Directory.CreateDirectory(Path.Combine("AMDaemon", "amfs"));
        File.WriteAllText(Path.Combine("AMDaemon", "amfs", "ICF1"), "icf data");
        var md5 = known ? Convert.ToHexString(MD5.HashData("icf data"u8.ToArray())).ToLowerInvariant() : "0000";
        using var server = new LoopbackServer(_ => (200, $$"""{ "game": { "versions": { "{{md5}}": "1.05" } } }"""));
        var updates = new UpdateService(new DACApiService(server.BaseUrl), root.Path);

        var result = await updates.GetGameFileVersionAsync();

        Assert.False(result.IsOffline);
        Assert.Equal(!known, result.IsUnknown);
        Assert.Equal(version, result.Version);
        Assert.Same(result, updates.LastGameFileVersionResult);
    }

    [Fact]
    public async Task Game_version_without_a_server_is_offline()
    {
        using var root = new TempGameRoot();
        var updates = new UpdateService(new DACApiService($"http://127.0.0.1:{LoopbackServer.FreePort()}/"), root.Path);

        Assert.True((await updates.GetGameFileVersionAsync()).IsOffline);
    }

    private sealed class SyncProgress(Action<double> report) : IProgress<double>
    {
        public void Report(double value) => report(value);
    }
}
