/*
 * Records for a challenge-based login: a client asks for a challenge by key id and gets a nonce,
 * expiry and server time, then answers with the challenge id, key id and a signature.
 */
namespace GameLauncher.Contracts.Dtos;

public sealed record ChallengeRequest
{
    public string KeyId { get; init; } = "";
}

public sealed record ChallengeResponse
{
    public string ChallengeId { get; init; } = "";
    public string Nonce { get; init; } = "";
    public string ServerId { get; init; } = "";
    public string Origin { get; init; } = "";
    public DateTimeOffset ExpiresAt { get; init; }
    public DateTimeOffset ServerTime { get; init; }
}

public sealed record LoginRequest
{
    public string ChallengeId { get; init; } = "";
    public string KeyId { get; init; } = "";
    public string Signature { get; init; } = "";
    public string? ClientName { get; init; }
}
