using GameLauncher.Contracts.Feedback;

namespace GameLauncher.Modules.Feedback;

/// <summary>
/// La source des formulaires des demandes : les formulaires visibles des demandes d'un jeu — ce
/// que la fenêtre « Aide » lit à l'ouverture. La fenêtre se rabat sur les formulaires d'origine si
/// le serveur ne répond pas.
/// </summary>
public interface IFeedbackFormsSource
{
    /// <summary>
    /// Charge les formulaires actifs : les formulaires des demandes, ou <c>null</c> s'il n'y en a
    /// aucun d'utilisable.
    /// </summary>
    /// <param name="refresh">Force une relecture du serveur.</param>
    /// <exception cref="Exception">Erreur réseau ou réponse invalide : l'appelant retombe alors sur <see cref="FeedbackFormRules.Defaults"/>.</exception>
    Task<FeedbackFormsDocument?> LoadAsync(bool refresh, CancellationToken ct);
}
