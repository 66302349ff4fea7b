/*
 * Registers three admin panels with the module registry: the signed-in user's own device keys, the
 * administrator list, and the group and permission editor. Each descriptor bundles an id, a title,
 * a French help text, an icon name, an optional permission string, a number and a factory that
 * builds the panel's view model from the admin context.
 */
using GameLauncher.Modules;

namespace GameLauncher.Modules.Admin.Accounts;

/// <summary>
/// Gestion des comptes administrateurs et des appareils (clés).
/// </summary>
public sealed class AccountsAdminModule : ILauncherModule
{
    public string Id => "accounts";
    public string DisplayName => "Comptes";

    public void Register(IModuleRegistry registry)
    {
        // This descriptor passes null where the other two pass "admins.manage".
        registry.AddAdminPanel(new AdminPanelDescriptor(
            "admins.devices",
            "Mes appareils",
            "Les PC depuis lesquels vous pouvez vous connecter : ajoutez-en un (invitation « nouvel appareil »), puis approuvez-le ici avec l'empreinte qu'il affiche.",
            "KeyVariant",
            null,
            40,
            context => new MyDevicesPanelViewModel(context)));

        registry.AddAdminPanel(new AdminPanelDescriptor(
            "admins.manage",
            "Administrateurs",
            "Invitez un administrateur, approuvez ses appareils par leur empreinte, changez son groupe ou révoquez-le.",
            "AccountGroup",
            "admins.manage",
            50,
            context => new AdminsPanelViewModel(context)));

        registry.AddAdminPanel(new AdminPanelDescriptor(
            "admins.groups",
            "Groupes et permissions",
            "Créez, modifiez ou supprimez des groupes d'administrateurs et choisissez leurs permissions ; créez des permissions personnalisées. Les changements s'appliquent immédiatement, sessions ouvertes comprises.",
            "ShieldAccount",
            "admins.manage",
            52,
            context => new GroupsPanelViewModel(context)));
    }
}
