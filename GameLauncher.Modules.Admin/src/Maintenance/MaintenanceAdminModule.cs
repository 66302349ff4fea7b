/*
 * Registers the back-office maintenance panel with the module registry, giving its descriptor and
 * a factory that builds the panel's view model from a context.
 */
using GameLauncher.Modules;

namespace GameLauncher.Modules.Admin.Maintenance;

/// <summary>Back-office side of the maintenance module.</summary>
public sealed class MaintenanceAdminModule : ILauncherModule
{
    public string Id => "maintenance";
    public string DisplayName => "Maintenance";

    public void Register(IModuleRegistry registry)
    {
        // The view model is built only when the registry calls this factory with a context, not
        // during registration.
        registry.AddAdminPanel(new AdminPanelDescriptor(
            "maintenance", DisplayName,
            "Mode maintenance de tous les launchers : thème rouge / orange, message au centre, tout est bloqué chez les joueurs sauf la désinstallation des jeux et ce menu.",
            "TrafficCone", "maintenance.manage", 5,
            ctx => new MaintenancePanelViewModel(ctx)));
    }
}
