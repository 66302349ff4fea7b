namespace GameLauncher.Modules.Admin.Feedback;

/// <summary>
/// Admin module of the "player feedback" feature: the panel that shows what the players sent
/// through the launcher's "Aide" button, and the editor of the types of request the launcher
/// offers, common to every game.
/// </summary>
public sealed class FeedbackAdminModule : ILauncherModule
{
    public string Id => "feedback";
    public string DisplayName => "Demandes des joueurs";

    public void Register(IModuleRegistry registry)
    {
        registry.AddAdminPanel(new AdminPanelDescriptor(
            "feedback.requests",
            "Demandes des joueurs",
            "Avis, demandes d'évolution, bugs et autres demandes envoyés depuis le bouton « Aide » du launcher, rangés par jeu.",
            "MessageQuestion",
            "feedback.read",
            Order: 15,
            context => new FeedbackPanelViewModel(context)));
        registry.AddAdminPanel(new AdminPanelDescriptor(
            "feedback.forms",
            "Formulaires des demandes",
            "Les quatre types de demande du bouton « Aide » et leurs champs, communs à tous les jeux : modifier, masquer, publier (signé).",
            "TextBoxOutline",
            "feedback.forms",
            Order: 16,
            context => new FeedbackFormsPanelViewModel(context)));
    }
}
