namespace GameLauncher.Contracts.Dtos;

/// <summary>Un groupe d'administrateurs et ses permissions.</summary>
public sealed record GroupSummary
{
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    public string? Description { get; init; }
    public IReadOnlyList<string> Permissions { get; init; } = Array.Empty<string>();
    /// <summary>Le groupe système (propriétaire), qui ne se modifie pas.</summary>
    public bool System { get; init; }
    public int MemberCount { get; init; }
    /// <summary>Invitations en cours qui donneront ce groupe.</summary>
    public int InvitationCount { get; init; }
    public DateTimeOffset? UpdatedAt { get; init; }
    public string? UpdatedBy { get; init; }
    /// <summary>Révision renvoyée telle quelle dans <see cref="GroupRequest"/> pour détecter une modification parallèle.</summary>
    public long Revision { get; init; }
}
