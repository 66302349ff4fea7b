namespace GameLauncher.ViewModels;

/// <summary>État d'un jeu dans le launcher. <see cref="Checking"/> tant que rien n'est connu.</summary>
public enum LauncherState
{
    Checking,
    NotInstalled,
    Ready,
    UpdateAvailable,
    Broken,
    NeedsRepair,
    Busy,
    Running
}

/// <summary>Fondu entre deux apparences de la fenêtre (changement de jeu, maintenance).</summary>
public interface IThemeTransition
{
    /// <summary>Capture l'image actuelle, applique <paramref name="change"/>, puis fond l'ancienne image.</summary>
    void Run(Action change);
}

/// <summary>Ce que l'écran des réglages d'un jeu affiche de son installation.</summary>
public sealed record GameSettingsInfo(string GameName, string? InstallPath, string InstalledVersion, string LatestVersion,
    string InstallSize, string LogsDirectory, string DataDirectory);

/// <summary>Actions du volet « Raccourci du Bureau » des réglages d'un jeu.</summary>
/// <param name="FindExisting">Nom du raccourci trouvé sur le Bureau, sinon <c>null</c>.</param>
public sealed record GameShortcutActions(Func<string?> FindExisting, Func<ShortcutActionResult> CreateOrUpdate);

public sealed record ShortcutActionResult(bool Success, string Message);
