/*
 * Invitation records: CreateInvitationRequest carries inputs that are all nullable, so a caller
 * may omit any of them, and InvitationCreated wraps an InvitationSummary together with a Code
 * string.
 */
namespace GameLauncher.Contracts.Dtos;
public sealed record CreateInvitationRequest
{
    public string? DisplayName { get;
        init; }
    public string? Role
    { get;init; }
  public Guid? ForAdminId { get;init; }
}

public sealed record InvitationSummary
{
    public Guid Id { get; init; }
    public string DisplayName { get;
        init; }= "";
    public string Role { get; init; }
    = "";
    public string RoleName { get;
        init; } = "";
    public Guid? ForAdminId
        { get;init; }
    public DateTimeOffset CreatedAt { get; init; }
    /// <summary>
    /// CreatedBy and CreatedById are both nullable, so either may be absent.
    /// </summary>
    public string? CreatedBy { get;
        init; }
    public Guid? CreatedById
      { get;init; }
    public DateTimeOffset ExpiresAt { get;
        init; }

}

public sealed record InvitationCreated
{
    public InvitationSummary Invitation
        { get;init; } =new();
    public string Code { get; init; } = "";
}
