/*
 * Request record carrying one fingerprint string, empty when left unset.
 */
namespace GameLauncher.Contracts.Dtos;
public sealed record ApproveKeyRequest
{
   public string Fingerprint
       { get;init; } = "";
}
