/*
 * Immutable records for audit log entries, for a page of them with a cursor to the next page, and
 * for a request to export entries by count, optional date range and a filter string.
 */
namespace GameLauncher.Contracts.Dtos;

public sealed record AuditEntry
{
    public DateTimeOffset Timestamp { get; init; }
    public string Action { get; init; } = "";
    public string Result { get; init; } = "";
    public Guid? ActorId { get; init; }
    public string? ActorName { get; init; }
    public string? KeyId { get; init; }
    public string? KeyLabel { get; init; }
    public string? Ip { get; init; }
    public string? Target { get; init; }
    public string? Details { get; init; }
}

public sealed record AuditPage
{
    /// <summary>
    /// Defaults to an empty array, so a page built without entries is empty rather than null.
    /// </summary>
    public IReadOnlyList<AuditEntry> Entries { get; init; } = Array.Empty<AuditEntry>();
    public string? NextCursor { get; init; }
}

public sealed record AuditExportRequest
{
    public int Count { get; init; }
    public DateOnly? From { get; init; }
    public DateOnly? To { get; init; }
    public string? Filters { get; init; }
}
