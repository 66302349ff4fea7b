using GameLauncher.Modules.Admin.Catalog;
using GameLauncher.Modules.Admin.ViewModels;

namespace GameLauncher.Modules.Admin.Catalog;

// Module d'administration qui édite la présentation du catalogue : nom et
// accroche, description longue en Markdown avec aperçu, liens, couleurs et
// ordre des jeux — sans toucher à l'installation ni au manifest publié.
public sealed class CatalogAdminModule : ILauncherModule
{
    public string Id => "catalog";
    public string DisplayName => "Catalogue des jeux";

    /// <summary>
    /// Registers the "Jeux" panel under id "catalog.games", with the "games.edit" permission key
    /// and position 10. A new panel is created for each context.
    /// </summary>
    public void Register(IModuleRegistry registry)
        => registry.AddAdminPanel(new AdminPanelDescriptor(
            "catalog.games", "Jeux",
            "Ce que le launcher affiche pour chaque jeu : nom, accroche, présentation, liens, apparence, ordre. " +
                "Les jeux eux-mêmes restent déclarés dans launcher.json.",
            "Gamepad", "games.edit", 10, context => new GamesPanelViewModel(context)));
}
