using System;
using System.Collections.Generic;

namespace GameLauncher.Contracts.Feedback
{
    /// <summary>Compact record in the admin-feedback list.</summary>
    public sealed record FeedbackSummary
    {
        /// <summary>Primary key — a ULID assigned by the server at submit time.</summary>
        public string Id { get; init; } = "";

        /// <summary>
        /// Ordered reference (e.g. <c>IR-000123</c>|<c>SR-000123</c>) shown to players and
        /// front-desk staff — human-memorable and restart-safe (durable monthly sequence).
        /// Empty for records created before reference-numbering was enabled.
        /// </summary>
        public string Reference { get; init; } = "";

        /// <summary>Slug of the game this feedback targets, or <c>"__unknown__"</c> when not tied to a game.</summary>
        public string GameId { get; init; } = "";

        /// <summary><c>"bug"</c> or <c>"suggestion"</c> (or any kind defined in the game's form definition).</summary>
        public string Kind { get; init; } = "";

        /// <summary>Title field (trimmed to ≤ 140 chars) — shown as the row label.</summary>
        public string Title { get; init; } = "";

        /// <summary>Current lifecycle status: <c>new</c> / <c>open</c> / <c>done</c> / <c>rejected</c> / <c>duplicate</c>.</summary>
        public string Status { get; init; } = "new";

        /// <summary>UTC timestamp of the original submission.</summary>
        public DateTimeOffset ReceivedAt { get; init; }

        /// <summary>
        /// UTC timestamp the status was last changed — null for a record still in
        /// <c>"new"</c> (never been through triage).
        /// </summary>
        public DateTimeOffset? StatusChangedAt { get; init; }

        /// <summary>
        /// Display label for the staff/player UI, declared by the game manifest:
        /// "REPORT" or "FEEDBACK" in the game's own language (confirmed form value wins
        /// over the kind fallback) — same presentation on both sides, no string-fiddling
        /// client-side. Empty when the source form hasn't been resolved.
        /// </summary>
        public string Badge { get; init; } = "";

        /// <summary>True when non-blank descriptive text is present.</summary>
        public bool HasNote { get; init; }

        /// <summary>True when non-blank URLs are present.</summary>
        public bool HasLinks { get; init; }

        /// <summary>Number of attached screenshots or files.</summary>
        public int AttachmentCount { get; init; }

        /// <summary>Optimistic concurrency token — monotonically increases with every update.</summary>
        public long Revision { get; init; }
    }

    /// <summary>Paginated list of feedback summaries returned by the list endpoint.</summary>
    public sealed record FeedbackPage
    {
        /// <summary>Summaries on this page.</summary>
        public IReadOnlyList<FeedbackSummary> Items { get; init; } = [];

        /// <summary>Opaque cursor pointing to the next page; null when this is the last page.</summary>
        public string? NextCursor { get; init; }

        /// <summary>Total matching records in the full result set (separate from page size).</summary>
        public int Total { get; init; }
    }

    /// <summary>Full feedback record including submitted form values and server metadata.</summary>
    public sealed record FeedbackDetail
    {
        /// <summary>Compact summary (same fields as list items).</summary>
        public FeedbackSummary Summary { get; init; } = new();

        /// <summary>Version label of the form definition in use when this record was submitted.</summary>
        public int FormVersion { get; init; }

        /// <summary>Optimistic concurrency token of the form definition — 0 if unversioned.</summary>
        public long FormRevision { get; init; }

        /// <summary>The form definition the record was submitted under (field labels/descriptions).</summary>
        public FeedbackForm? Form { get; init; }

        /// <summary>Raw field key-value pairs as submitted by the player (or admin, for admin-created records).</summary>
        public Dictionary<string, string> Fields { get; init; } = new();

        /// <summary>Technical environment details that were included with this record.</summary>
        public FeedbackTechInfo? Tech { get; init; }

        /// <summary>Metadata for binary attachments stored alongside this record.</summary>
        public IReadOnlyList<FeedbackAttachmentInfo> Attachments { get; init; } = [];

        /// <summary>Internal admin note — visible only to admins, never to the player.</summary>
        public string? AdminNote { get; init; }

        /// <summary>Who changed the status last (admin key name), if set.</summary>
        public string? StatusChangedBy { get; init; }
    }

    /// <summary>Admin request body for updating a record's status and/or admin note.</summary>
    public sealed record FeedbackUpdateRequest
    {
        /// <summary>
        /// The revision the client last read. The server rejects the write with 409 Conflict
        /// if the stored revision has since advanced (another admin updated the record concurrently).
        /// </summary>
        public long Revision { get; init; }

        /// <summary>New status value.</summary>
        public string Status { get; init; } = "new";

        /// <summary>Replacement for the internal admin note.</summary>
        public string? AdminNote { get; init; }
    }

    /// <summary>Per-game unresolved feedback counts — the source for the dashboard launch-match popup.</summary>
    public sealed record FeedbackGameCounts
    {
        /// <summary>Game identifier slug (e.g. <c>"ssam"</c>).</summary>
        public string GameId { get; init; } = "";

        /// <summary>Count of records in <c>"new"</c> status for this game.</summary>
        public int New { get; init; }

        /// <summary>Count of records in <c>"open"</c> status for this game.</summary>
        public int Open { get; init; }

        /// <summary>Total records ever submitted for this game (all statuses).</summary>
        public int Total { get; init; }
    }
}
