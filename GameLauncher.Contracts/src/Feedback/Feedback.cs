using System.Collections.Generic;

namespace GameLauncher.Contracts.Feedback {

    // ---- Technical snapshot shipped with every report ------------------

    public sealed record FeedbackTechInfo {
        public string LauncherVersion { get; init; } = null!;
        public string GameVersion { get; init; } = null!;
        public string Os { get; init; } = null!;
        public string Language { get; init; } = null!;
    }

    // ---- Submission ----------------------------------------------------

    /// Maps to internal.post_feedback(_input json) -> json. Attachments
    /// are NOT in here: the launcher sends `attachments` number to this RPC,
    /// gets back an upload_token, and then sends each image to the minibridge
    /// (POST /api/v1/feedback/attachment, raw bytes).
    /// `fields` are holder fields {id, label, value}.
    public sealed record FeedbackSubmission {
        /// <summary>
        /// Defaults to empty strings so a submission built with only some fields set never carries
        /// null text.
        /// </summary>
        public string GameId { get; init; } = "";
        public string Kind { get; init; } = ""; // "bug" | "suggestion"
        /// <summary>
        /// Starts at 1 when unset; FormRevision starts at 0.
        /// </summary>
        public int FormVersion { get; init; } = 1;
        public long FormRevision { get; init; }
        public string Title { get; init; } = "";
        /// <summary>
        /// Each entry pairs a field id with the text the player entered.
        /// </summary>
        public Dictionary<string, string> Fields { get; init; } = new();
        /// <summary>
        /// Null when no technical snapshot is attached; its own strings are declared non-null and
        /// must be set by whoever builds it.
        /// </summary>
        public FeedbackTechInfo? Tech { get; init; }
        /// <summary>
        /// Only a count travels with the report; the image bytes go out separately once an upload
        /// token comes back.
        /// </summary>
        public int AttachmentCount { get; init; }

        /// When non-empty, the report is the player's answer to
        /// that grammar/keyboard challenge (admin-issued). `Solution` is
        /// the attempted input line, sent as entered (content, hence
        /// sent raw).
        public string ChallengeId { get; init; } = "";

        /// <summary>
        /// Only meaningful when ChallengeId is non-empty; otherwise it stays an empty string.
        /// </summary>
        public string Solution { get; init; } = "";
    }

    public sealed record FeedbackSubmitted {
        public string Reference { get; init; } = "";

        /// Present iff the submission declared attachments and the target
        /// has attachment_storage_enabled_at set. Time-limited: the bridge
        /// answers 410 upload_token_expired afterwards.
        public string? UploadToken { get; init; }
    }

    /// <summary>
    /// Describes one screenshot before upload; Bytes is a long so large files do not overflow.
    /// </summary>
    public sealed record FeedbackAttachmentInfo {
        public int Index { get; init; }
        public string Format { get; init; } = "";
        public int Width { get; init; }
        public int Height { get; init; }
        public long Bytes { get; init; }
    }

    public sealed record FeedbackAttachmentStored {
        public int Index { get; init; }

        // Bytes and duration are deliberately absent: the bridge keeps
        // exactly what it is told.
    }
}
