namespace GameLauncher.Services;

/// <summary>Un raccourci du Bureau qui ouvre ce jeu (argument <c>--game</c>).</summary>
public sealed class DesktopShortcut
{
    public DesktopShortcut(string filePath, string targetPath, bool pointsToThisLauncher, bool targetExists)
    {
        FilePath = filePath;
        TargetPath = targetPath;
        PointsToThisLauncher = pointsToThisLauncher;
        TargetExists = targetExists;
    }

    public string FilePath { get; }
    public string TargetPath { get; }
    public bool PointsToThisLauncher { get; }
    public bool TargetExists { get; }
    public string? IconLocation { get; init; }
    public string? Description { get; init; }

    /// <summary>Nom du fichier, sans « .lnk ».</summary>
    public string Name => Path.GetFileNameWithoutExtension(FilePath);
}

/// <summary>Raccourcis du Bureau vers le launcher, pour un jeu.</summary>
public interface IShortcutService
{
    /// <summary>Chemin complet du launcher, cible des raccourcis.</summary>
    string LauncherPath { get; }

    /// <summary>Nom du raccourci du jeu, sans « .lnk ».</summary>
    string ShortcutName { get; }

    bool CreateDesktopShortcut();
    void RefreshDesktopShortcut();
    int RenameDesktopShortcuts();
    IReadOnlyList<DesktopShortcut> FindDesktopShortcuts();
    bool RetargetDesktopShortcut(DesktopShortcut shortcut);
    void RemoveDesktopShortcut();
}
