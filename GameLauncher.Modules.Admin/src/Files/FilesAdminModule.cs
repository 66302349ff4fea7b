/*
 * Adds the server-files panel to the admin menu: Register adds one panel descriptor, whose factory
 * delegate builds a FilesPanelViewModel from the admin context it receives.
 */
using GameLauncher.Modules;

namespace GameLauncher.Modules.Admin.Files;

/// <summary>Rendu du contenu du site public (sous-groupe « Fichiers du serveur » du groupe « Serveur »).</summary>
public sealed class FilesAdminModule : ILauncherModule
{
    public string Id => "files";

    public string DisplayName => "Fichiers du serveur";

    public void Register(IModuleRegistry registry)
    {
        // The panel id and the required permission are the same string, "files.manage"; Order 35
        // places this panel relative to the Order values of the other panels.
        registry.AddAdminPanel(new AdminPanelDescriptor(
            Id: "files.manage",
            Title: "Fichiers du serveur",
            Description: "Contenu du site public. Libérez de la place en supprimant les fichiers qu'aucun manifest n'utilise plus (anciennes archives, anciens exécutables…) : le serveur vérifie les manifests avant chaque suppression.",
            IconKey: "Harddisk",
            RequiredPermission: "files.manage",
            Order: 35,
            CreateViewModel: context => new FilesPanelViewModel(context)));
    }
}
