using GameLauncher.Core.SelfUpdate;

namespace GameLauncher.Services;

/// <summary>Mise à jour du launcher lui-même, vue des écrans.</summary>
public interface ILauncherUpdateService
{
    bool IsEnabled { get; }
    string? DisabledReason { get; }

    /// <summary>Réglage persistant : installer sans demander.</summary>
    bool AutoUpdate { get; set; }

    /// <summary>Vrai pendant une installation : les jeux ne cherchent pas de mise à jour.</summary>
    bool IsInstalling { get; }

    Task<LauncherUpdateCheck> CheckAsync(CancellationToken ct = default);

    /// <summary>Vrai si la nouvelle version a démarré.</summary>
    Task<bool> InstallAsync(LauncherUpdateCheck update, bool automatic);
}

/// <summary>Ce que l'application doit faire autour du redémarrage sur la nouvelle version.</summary>
public interface ILauncherRestartHost
{
    /// <summary>Motif (en français) qui empêche de redémarrer maintenant, sinon <c>null</c>.</summary>
    string? GetRestartBlocker();

    /// <summary>Libère l'instance unique, l'icône et les fenêtres avant le lancement de la nouvelle version.</summary>
    void ReleaseForRestart();

    /// <summary>Arguments d'origine, repassés à la nouvelle version.</summary>
    IEnumerable<string> GetRestartArguments();

    /// <summary>Annule <see cref="ReleaseForRestart"/> après un échec.</summary>
    void ResumeAfterFailedRestart();

    /// <summary>La nouvelle version a confirmé son démarrage : quitter.</summary>
    void ExitForRestart();
}
