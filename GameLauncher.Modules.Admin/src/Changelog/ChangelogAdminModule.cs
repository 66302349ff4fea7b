namespace GameLauncher.Modules.Admin.Changelog;

/// <summary>
/// The admin module that edits PUBLISHED release notes (and only those — authoring a NEW
/// release's notes happens in ManifestBuilder, into notes.txt).
/// </summary>
public sealed class ChangelogAdminModule : ILauncherModule
{
    public string Id => "changelog";
    public string DisplayName => "Notes de version";

    /// <summary>
    /// The panel is offered only to admins holding "changelog.edit"; the view model is built per
    /// open through the factory, so each opening starts from a fresh editor.
    /// </summary>
    public void Register(IModuleRegistry registry)
    {
        registry.AddAdminPanel(new AdminPanelDescriptor(
            "changelog.notes",
            "Notes de version",
            "Corrigez les notes des versions déjà publiées : texte, sections, étiquettes, sous-points. Une nouvelle version et ses notes se publient toujours avec ManifestBuilder (notes.txt).",
            IconKey: "FileDocument",
            RequiredPermission: "changelog.edit",
            Order: 20,
            CreateViewModel: context => new ChangelogPanelViewModel(context)));
    }
}
