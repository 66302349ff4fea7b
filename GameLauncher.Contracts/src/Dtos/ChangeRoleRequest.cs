/*
 * Carries the requested role name as a plain string, empty by default.
 */
namespace GameLauncher.Contracts.Dtos;

public sealed record ChangeRoleRequest
{
    public string Role { get; init; } = "";
}
