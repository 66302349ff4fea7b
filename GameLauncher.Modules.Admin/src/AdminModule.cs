/*
 * Registers one administration panel, the dashboard, with the module registry. Its descriptor
 * carries a factory, so the panel's view model is only built later, once for each admin context.
 */
using GameLauncher.Modules.Admin.ViewModels;

namespace GameLauncher.Modules.Admin;

public sealed class AdminModule : ILauncherModule
{
    public string Id => "admin";

    public string DisplayName => "Administration";

    public void Register(IModuleRegistry registry)
    {
        registry.AddAdminPanel(new AdminPanelDescriptor(
            "admin.dashboard",
            "Tableau de bord",
            "Votre compte, la session en cours et l'état du serveur.",
            "ViewDashboard",
            null,
            0,
            context => new DashboardPanelViewModel(context)));
    }
}
