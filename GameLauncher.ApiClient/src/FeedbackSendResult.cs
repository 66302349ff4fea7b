using GameLauncher.Contracts.Feedback;

namespace GameLauncher.ApiClient;

/// <summary>
/// Outcome of sending feedback — the server's submission acknowledgement
/// plus the attachment-upload accounting.
/// </summary>
public sealed record FeedbackSendResult(
    FeedbackSubmitted Submitted,
    int AttachmentsSent,
    string? AttachmentError);
