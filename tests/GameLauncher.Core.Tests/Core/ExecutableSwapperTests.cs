using GameLauncher.Core.SelfUpdate;

namespace GameLauncher.Core.Tests;

public class ExecutableSwapperTests
{
    [Fact]
    public void SwapInstallsNewVersionAndRollbackRestoresOldOne()
    {
        var dir = TestKeys.TempDirectory();
        var exe = Path.Combine(dir, "GameLauncher.exe");
        var download = exe + ".2.0.0.download";
        File.WriteAllText(exe, "v1");
        File.WriteAllText(download, "v2");

        var backup = ExecutableSwapper.Swap(exe, download);

        Assert.Equal("v2", File.ReadAllText(exe));
        Assert.Equal("v1", File.ReadAllText(backup));
        Assert.False(File.Exists(download));

        ExecutableSwapper.Rollback(exe, backup);

        Assert.Equal("v1", File.ReadAllText(exe));
        Assert.Equal("v2", File.ReadAllText(ExecutableSwapper.GetFailedPath(exe)));
        Assert.False(File.Exists(backup));
    }

    [Fact]
    public void RelocatingSwapSetsAsideTargetAndRollbackPutsEverythingBack()
    {
        var dir = TestKeys.TempDirectory();
        var current = Path.Combine(dir, "ancien", "Launcher.exe");
        var target = Path.Combine(dir, "Launcher.exe");
        var download = Path.Combine(dir, "Launcher.exe.2.0.0.download");
        Directory.CreateDirectory(Path.GetDirectoryName(current)!);
        File.WriteAllText(current, "courant");
        File.WriteAllText(target, "déjà là");
        File.WriteAllText(download, "nouveau");

        var swap = ExecutableSwapper.Swap(current, target, download);

        Assert.Equal("nouveau", File.ReadAllText(target));
        Assert.Equal("déjà là", File.ReadAllText(swap.ReplacedFile!));
        Assert.False(File.Exists(current));

        ExecutableSwapper.Rollback(swap);

        Assert.Equal("courant", File.ReadAllText(current));
        Assert.Equal("déjà là", File.ReadAllText(target));
    }
}
