/*
 * Immutable records for the launcher's server exchanges: group and permission listings, requests
 * to save a group or create a permission, server identity, health status and error payloads. With
 * init-only properties, a deserializer or object initializer sets values once, and a field absent
 * from the payload keeps its default, an empty string or empty array.
 */
using System.Text.Json.Serialization;

namespace GameLauncher.Contracts.Dtos;

public sealed record PermissionSummary
{
    public string Name { get; init; } = "";
    public string Label { get; init; } = "";
    public string Description { get; init; } = "";
    public bool BuiltIn { get; init; }
    public int GroupCount { get; init; }
    public DateTimeOffset? CreatedAt { get; init; }
    public string? CreatedBy { get; init; }
}
/// <summary>
/// Both lists default to empty arrays, so a payload that omits one of them yields an empty list
/// rather than null.
/// </summary>
public sealed record GroupsState
{
    public IReadOnlyList<GroupSummary> Groups { get; init; } = Array.Empty<GroupSummary>();
    public IReadOnlyList<PermissionSummary> Permissions { get; init; } = Array.Empty<PermissionSummary>();
}
public sealed record GroupRequest
{
    public string Name { get; init; } = "";
    public string? Description { get; init; }
    public IReadOnlyList<string> Permissions { get; init; } = Array.Empty<string>();
    public long Revision { get; init; }
}
public sealed record CreatePermissionRequest
{
    public string Name { get; init; } = "";
    public string Label { get; init; } = "";
    public string Description { get; init; } = "";
}
public sealed record ServerInfo
{
    public string ServerId { get; init; } = "";
    public string Origin { get; init; } = "";
    public string ApiVersion { get; init; } = "v1";
    public string ServerVersion { get; init; } = "";
    public IReadOnlyList<string> KeyAlgorithms { get; init; } = Array.Empty<string>();
}
public sealed record HealthStatus
{
    public string Status { get; init; } = "ok";
}
/// <summary>
/// A payload without a code gets "error" and Status 0.
/// </summary>
public sealed record ApiError
{
    public int Status { get; init; }
    public string Code { get; init; } = "error";
    public string Message { get; init; } = "";
}
