namespace GameLauncher.Services;

/// <summary>Installation d'un jeu telle qu'inscrite dans le registre.</summary>
public sealed record GameRegistration(string InstallPath, string? Version, string Executable, DateTimeOffset? InstalledAt);

/// <summary>Inscription du jeu dans le registre de l'utilisateur.</summary>
public interface IRegistryService
{
    /// <summary>L'installation inscrite, ou <c>null</c> s'il n'y en a pas.</summary>
    GameRegistration? Read();

    void Write(GameRegistration registration, long estimatedSizeBytes);

    /// <summary>Réécrit l'emplacement du launcher (clé du launcher, entrée de désinstallation).</summary>
    void RefreshLauncherPath();

    void Delete();

    /// <summary>Supprime les réglages que le jeu lui-même écrit dans le registre.</summary>
    void DeleteGameUserSettings();
}
