/*
 * Exercises FileCleanupService on a TempGameRoot. CleanCache must empty
 * AMDaemon/Userdata/Saved/Logs, subfolders included, while leaving Config untouched, and must
 * report whether it deleted anything. CleanupUnwantedFiles must remove the staging folder and
 * partial download of an interrupted update but keep a local update package.
 */
using GameLauncher.Services;

namespace Cabinet.Tests;

[Collection("GameRoot")]
public class FileCleanupServiceTests
{
    [Fact]
    public void Clear_cache_empties_the_game_logs_and_says_whether_anything_was_there()
    {
        using var root = new TempGameRoot();
        // This path is relative and lands under the temporary root, because TempGameRoot made that
        // root the current directory.
        var saved = Path.Combine("AMDaemon", "Userdata", "Saved");
        Directory.CreateDirectory(Path.Combine(saved, "Logs", "old"));
        File.WriteAllText(Path.Combine(saved, "Logs", "GameProject.log"), "log");
        Directory.CreateDirectory(Path.Combine(saved, "Config"));
        File.WriteAllText(Path.Combine(saved, "Config", "GameUserSettings.ini"), "[x]");
        var cleanup = new FileCleanupService(root.Path);

        Assert.True(cleanup.CleanCache());
        Assert.Empty(Directory.EnumerateFileSystemEntries(Path.Combine(saved, "Logs")));
        Assert.True(File.Exists(Path.Combine(saved, "Config", "GameUserSettings.ini")));
        // The second call finds Logs already empty, so it returns false.
        Assert.False(cleanup.CleanCache());
    }

    [Fact]
    public void Startup_cleanup_removes_an_unfinished_update()
    {
        using var root = new TempGameRoot();
        Directory.CreateDirectory(Path.Combine(root.Path, UpdateService.StagingDirectoryName, "sub"));
        File.WriteAllText(Path.Combine(root.Path, UpdateService.DownloadFileName), "partial");
        File.WriteAllText(Path.Combine(root.Path, UpdateService.LocalUpdateFileName), "package");

        new FileCleanupService(root.Path).CleanupUnwantedFiles();

        Assert.False(Directory.Exists(Path.Combine(root.Path, UpdateService.StagingDirectoryName)));
        Assert.False(File.Exists(Path.Combine(root.Path, UpdateService.DownloadFileName)));
        // The local update file survives: only the staging folder and the partial download count
        // as unwanted.
        Assert.True(File.Exists(Path.Combine(root.Path, UpdateService.LocalUpdateFileName)));
    }
}
