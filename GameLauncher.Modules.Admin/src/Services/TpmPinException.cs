using System.Security.Cryptography;

namespace GameLauncher.Modules.Admin.Services;

/// <summary>
/// Échec lié au PIN TPM (PIN refusé ou TPM verrouillé).
/// </summary>
public sealed class TpmPinException(string message, bool isLockedOut, Exception? inner = null) : CryptographicException(message, inner)
{
    /// <summary>Le TPM est en verrouillage anti-martèlement.</summary>
    public bool IsLockedOut { get; } = isLockedOut;
}
