/*
 * Sends a submission and its attachment bytes through the launcher API client, then maps the
 * client's result to FeedbackSent, keeping only the reference, attachment count sent and
 * attachment error.
 */
using GameLauncher.ApiClient;
using GameLauncher.Contracts.Feedback;

namespace GameLauncher.Modules.Feedback;

/// <summary>Envoi réel : client HTTP du serveur central.</summary>
public sealed class ApiFeedbackSender : IFeedbackSender
{
    private readonly LauncherApiClient _client;

    public ApiFeedbackSender(LauncherApiClient client)
    {
        _client = client;
    }

    public async Task<FeedbackSent> SendAsync(FeedbackSubmission submission, IReadOnlyList<byte[]> attachments, CancellationToken ct)
    {
        // ConfigureAwait(false) lets the continuation skip the caller's context, since the mapping
        // below touches no UI state.
        FeedbackSendResult result = await _client.SendFeedbackAsync(submission, attachments, ct).ConfigureAwait(false);
        return new FeedbackSent(result.Submitted.Reference, result.AttachmentsSent, result.AttachmentError);
    }
}
