/*
 * Immutable records that describe administrators: AdminSummary nests its AdminKeySummary entries,
 * and MyAccount pairs one AdminSummary with a list of InvitationSummary records. Every string
 * property starts as an empty string and every list as an empty array, so unset properties are
 * never null except LastUsedAt.
 */
namespace GameLauncher.Contracts.Dtos;

public sealed record AdminKeySummary
{
    public string KeyId { get; init; }= "";
    public string Label { get; init; } ="";
    public string Status { get; init;
    } = "";
    public string Fingerprint { get; init; } = "";
    public string PublicKey { get; init; }= "";
    public DateTimeOffset AddedAt { get; init; }
    public DateTimeOffset? LastUsedAt { get; init; }
}

public sealed record AdminSummary
{
    public Guid Id { get; init; }
    public string DisplayName { get; init; }= "";
    public string Role { get; init; }
    = "";
    public string RoleName { get; init; } = "";
    public IReadOnlyList<string> Permissions
        { get;init; } = Array.Empty<string>();
    public string Status { get; init; } = "";
    public DateTimeOffset CreatedAt { get; init; }

    public IReadOnlyList<AdminKeySummary> Keys
        { get; init;} = Array.Empty<AdminKeySummary>();

}

public sealed record MyAccount
{
    public AdminSummary Admin { get;
        // Defaults to a fresh empty AdminSummary rather than null.
        init; } = new();
    public IReadOnlyList<InvitationSummary>
        Invitations { get; init; } =
            Array.Empty<InvitationSummary>();
}
