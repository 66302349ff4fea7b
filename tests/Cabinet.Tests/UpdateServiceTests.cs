/*
 * Runs UpdateService against DacStandIn. The tests cover finding, downloading and extracting a
 * launcher package, treating an older or unreachable server as no update, and failing a missing
 * package without leaving a download file. They also cover labelling the local game with the
 * announced version whose ICF1 matches AMDaemon/amfs/ICF1. SyncProgress reports on the caller's
 * thread instead of posting the way Progress<T> does, so every percentage is recorded by the time
 * the awaited call returns.
 */
using GameLauncher.Services;
using Microsoft.Extensions.DependencyInjection;

namespace Cabinet.Tests;

/// <summary>Launcher update and the game version label against the DAC API stand-in.</summary>
[Collection("GameRoot")]
public class UpdateServiceTests
{
    [Fact]
    public async Task Server_update_is_found_downloaded_and_extracted()
    {
        // Version 999.0 sorts above the running launcher's version, so HasUpdate must be true.
        await using var server = await DacStandIn.StartAsync(launcherVersion: "999.0");
        var updates = server.Get<UpdateService>();
        var reports = new List<double>();
        // App.cs gives UpdateService the launcher's folder: here the tests' own.
        var staging = Path.Combine(AppContext.BaseDirectory, UpdateService.StagingDirectoryName);
        try
        {
            var info = await updates.CheckForUpdateAsync();
            Assert.NotNull(info);
            Assert.True(info.HasUpdate);
            Assert.Equal("999.0", info.ServerVersion);

            Assert.True(await updates.DownloadUpdateAsync(info.UpdateUrl, new SyncProgress(reports.Add), CancellationToken.None));
            // A successful download ends with a report of exactly 100.
            Assert.Equal(100, reports.Last());

            // update.cmd is only written on Windows: here the update stops once the package is extracted.
            await updates.ApplyUpdateAsync(new SyncProgress(_ => { }), CancellationToken.None, null);
            Assert.Equal(DacStandIn.PackageFile, File.ReadAllBytes(Path.Combine(staging, "bin", "GameLauncher.Cabinet.dll")));
        }
        finally
        {
            File.Delete(Path.Combine(AppContext.BaseDirectory, UpdateService.DownloadFileName));
            if (Directory.Exists(staging))
                Directory.Delete(staging, recursive: true);
        }
    }

    [Fact]
    public async Task Update_check_finds_nothing_for_an_older_server_version_or_without_a_server()
    {
        // 0.0.1 sorts below the running launcher, so the server answers but HasUpdate is false.
        await using var server = await DacStandIn.StartAsync(launcherVersion: "0.0.1");

        var older = await server.Get<UpdateService>().CheckForUpdateAsync();
        // An unreachable server yields null rather than a result with HasUpdate false.
        var none = await DacStandIn.Services(DacStandIn.NoServerUrl()).GetRequiredService<UpdateService>().CheckForUpdateAsync();

        Assert.NotNull(older);
        Assert.False(older.HasUpdate);
        Assert.Null(none);
    }

    [Fact]
    public async Task Download_of_a_package_the_server_does_not_have_fails()
    {
        await using var server = await DacStandIn.StartAsync();

        var ok = await server.Get<UpdateService>().DownloadUpdateAsync(
            server.Origin + "/DACLauncher/launcher/missing.zip", new SyncProgress(_ => { }), CancellationToken.None);

        Assert.False(ok);
        // A failed download leaves no partial file behind.
        Assert.False(File.Exists(Path.Combine(AppContext.BaseDirectory, UpdateService.DownloadFileName)));
    }

    [Theory]
    [InlineData(DacStandIn.Icf1, "1.05")]
    [InlineData("another build", null)]
    public async Task Game_version_label_comes_from_the_versions_the_server_announces(string icf1, string? version)
    {
        using var root = new TempGameRoot();
        Directory.CreateDirectory(Path.Combine("AMDaemon", "amfs"));
        File.WriteAllText(Path.Combine("AMDaemon", "amfs", "ICF1"), icf1);
        await using var server = await DacStandIn.StartAsync();
        var updates = server.Get<UpdateService>();

        var result = await updates.GetGameFileVersionAsync();

        Assert.False(result.IsOffline);
        Assert.Equal(version == null, result.IsUnknown);
        Assert.Equal(version, result.Version);
        // The result is also kept, as the same instance, in LastGameFileVersionResult.
        Assert.Same(result, updates.LastGameFileVersionResult);
    }

    [Fact]
    public async Task Game_version_without_a_server_is_offline()
    {
        using var root = new TempGameRoot();
        var updates = DacStandIn.Services(DacStandIn.NoServerUrl()).GetRequiredService<UpdateService>();

        Assert.True((await updates.GetGameFileVersionAsync()).IsOffline);
    }

    private sealed class SyncProgress(Action<double> report) : IProgress<double>
    {
        public void Report(double value) => report(value);
    }
}
