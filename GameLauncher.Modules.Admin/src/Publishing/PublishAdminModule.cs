/*
 * Registers one administration panel with the module registry at order 30. The panel's view model
 * comes from a factory that builds a new PublishPanelViewModel from each context it is given.
 */
using GameLauncher.Modules.Admin.Services;

namespace GameLauncher.Modules.Admin.Publishing;

public sealed class PublishAdminModule : ILauncherModule
{
    public string Id => "publishing";
    public string DisplayName => "Publication";

    public void Register(IModuleRegistry registry)
    {
        // The description only tells the user how the upload behaves; skipping existing files,
        // resuming and publishing the manifest last all happen elsewhere.
        registry.AddAdminPanel(new AdminPanelDescriptor(
            "releases.publish", "Publier une version",
            "Mettez en ligne la version préparée par le .bat de publication (ManifestBuilder) : " +
            "seuls les fichiers absents du serveur sont envoyés, l'envoi reprend après une coupure, " +
            "et le manifest est publié en dernier.",
            "CloudUpload", "releases.publish", Order: 30,
            CreateViewModel: context => new PublishPanelViewModel(context)));
    }
}
