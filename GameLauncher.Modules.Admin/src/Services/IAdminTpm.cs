/*
 * Contract for PIN-protected TPM signing keys: checking availability, creating, opening with an
 * expected public key, and deleting named keys, plus reading lockout state.
 */
using GameLauncher.Modules.Admin.Signing;

namespace GameLauncher.Modules.Admin.Services;

/// <summary>Les opérations TPM : clés et état de verrouillage.</summary>
public interface IAdminTpm
{
    TpmAvailability Check();
    IDisposableAdminSigner CreateKey(string keyName, string pin);
    IDisposableAdminSigner OpenKey(string keyName, byte[] expectedPublicKey, string pin);
    void DeleteKey(string keyName);
    TpmLockoutInfo GetLockoutInfo();
}
