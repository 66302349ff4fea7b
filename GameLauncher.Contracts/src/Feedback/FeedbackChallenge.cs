/*
 * Immutable record holding a feedback challenge's identifier, nonce, integer difficulty and expiry
 * time.
 */
using System;

namespace GameLauncher.Contracts.Feedback;

public sealed record FeedbackChallenge
{
    public string ChallengeId { get; init; } = "";
    public string Nonce { get; init; } = "";
    public int Difficulty { get; init; }
    public DateTimeOffset ExpiresAt { get; init; }
}
