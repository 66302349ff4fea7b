/*
 * Registers the read-only audit log panel in the administration area. Register declares one panel
 * that requires the audit.read permission, sorts with Order 60, and builds an AuditPanelViewModel
 * from the context each time the panel is created.
 */
using GameLauncher.Core;
using GameLauncher.Modules;

namespace GameLauncher.Modules.Admin.Audit;

/// <summary>Administration — consultation du journal d'audit du serveur (panneau en lecture seule).</summary>
public sealed class AuditAdminModule : ILauncherModule
{
    public string Id => "audit";
    public string DisplayName => "Audit";

    public void Register(IModuleRegistry registry)
    {
        registry.AddAdminPanel(new AdminPanelDescriptor(
            Id: "audit.read",
            Title: "Journal d'audit",
            Description: "Connexions, publications, modifications et refus enregistrés par le serveur, les plus récents d'abord.",
            IconKey: "History",
            RequiredPermission: "audit.read",
            Order: 60,
            CreateViewModel: context => new AuditPanelViewModel(context)));
    }
}
