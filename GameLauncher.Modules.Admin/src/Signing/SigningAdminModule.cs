using GameLauncher.Modules;
using GameLauncher.Modules.Admin;

namespace GameLauncher.Modules.Admin.Signing;

/// <summary>Le module d'administration des signatures : les clés autorisées à signer ce que reçoivent les joueurs (bloquée derrière « admins.manage ») et l'état des signatures des versions en ligne et du catalogue.</summary>
public sealed class SigningAdminModule : ILauncherModule
{
    /// <summary>Identifiant du module.</summary>
    public string Id => "signing";

    /// <summary>Nom affiché du module.</summary>
    public string DisplayName => "Signature";

    /// <summary>Enregistre le panneau d'administration des clés autorisées.</summary>
    public void Register(IModuleRegistry registry)
    {
        // The panel is registered only for holders of "admins.manage". Each context gets its own
        // view model, built by the factory when the panel is opened.
        registry.AddAdminPanel(new AdminPanelDescriptor("signing", "Signature",
            "Clés autorisées à signer ce que reçoivent les joueurs (trousseau, signé hors ligne par la clé racine) et état des signatures des versions en ligne et du catalogue.",
            "ShieldKey", "admins.manage", 55, context => new SigningPanelViewModel(context)));
    }
}
