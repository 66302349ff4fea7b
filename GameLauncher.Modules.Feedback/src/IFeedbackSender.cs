using GameLauncher.Contracts.Feedback;

namespace GameLauncher.Modules.Feedback;

/// <summary>Interface utilisée pour tester la totalité de l'écran sans réseau : envoi réel ou simulé.</summary>
public interface IFeedbackSender
{
    /// <summary>
    /// A partial attachment failure is reported in the result rather than thrown; failures of the
    /// request itself surface as exceptions, which the window turns into messages.
    /// </summary>
    Task<FeedbackSent> SendAsync(FeedbackSubmission submission, IReadOnlyList<byte[]> attachments, CancellationToken ct);
}

/// <summary>Résultat d'un envoi : le serveur a enregistré la demande avec cette référence.</summary>
/// <param name="Reference">Référence visible par l'utilisateur.</param>
/// <param name="AttachmentsSent">Nombre de captures effectivement jointes : inférieur à ce qui était prévu si le serveur en a refusé une.</param>
/// <param name="AttachmentError">Raison serveur d'un refus partiel, sinon <c>null</c>.</param>
public sealed record FeedbackSent(string Reference, int AttachmentsSent, string? AttachmentError);
