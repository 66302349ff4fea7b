namespace GameLauncher.Modules;

/// <summary>
/// Fonction optionnelle du launcher : elle se déclare une fois, au chargement du catalogue.
/// </summary>
public interface ILauncherModule
{
    /// <summary>Identifiant unique (comparé sans tenir compte de la casse).</summary>
    string Id { get; }

    /// <summary>Déclare les pages du module ; appelé une seule fois par <see cref="ModuleCatalog"/>.</summary>
    void Register(IModuleRegistry registry);
}
