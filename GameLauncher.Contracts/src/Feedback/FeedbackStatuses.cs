/*
 * Holds the fixed set of feedback report status strings, with an ordinal membership check, a
 * closed-state test and a French display label per status.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GameLauncher.Contracts.Feedback {
    /// Feedback report lifecycle. Kinds are game-defined and stay free
    /// strings (no constants needed).
    public static class FeedbackStatuses {
        public const string New = "new";
        public const string InProgress = "in_progress";
        public const string Done = "done";
        public const string Rejected = "rejected";
        public const string Duplicate = "duplicate";

        /// <summary>
        /// Repeats the five constants as literals, so a status added above must also be added here
        /// or IsValid rejects it.
        /// </summary>
        public static readonly IReadOnlyList<string> All =
            ["new", "in_progress", "done", "rejected", "duplicate"];

        /// <summary>
        /// Ordinal comparison makes case and spacing matter: "Done" is invalid, as is null.
        /// </summary>
        public static bool IsValid(string? status) =>
            status is not null && All.Contains(status, StringComparer.Ordinal);

        /// done / rejected / duplicate = no further action expected.
        public static bool IsClosed(string? status) =>
            status is Done or Rejected or Duplicate;

        /// <summary>
        /// An unknown status is shown as its raw string, and null as "?".
        /// </summary>
        public static string Label(string? status) => status switch {
            New => "Nouvelle",
            InProgress => "En cours",
            Done => "Traitée",
            Rejected => "Rejetée",
            Duplicate => "Doublon",
            _ => status ?? "?",
        };
    }
}
