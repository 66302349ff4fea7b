using GameLauncher.Modules.Admin;

namespace GameLauncher.Modules;

/// <summary>Ce qu'un module peut déclarer pendant <see cref="ILauncherModule.Register"/>.</summary>
public interface IModuleRegistry
{
    /// <summary>Ajoute une page à l'administration.</summary>
    void AddAdminPanel(AdminPanelDescriptor panel);
}
