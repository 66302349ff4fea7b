namespace GameLauncher.ApiClient;

/// <summary>
/// Abstraction over anything that can sign an admin challenge.
/// </summary>
public interface IAdminSigner
{
    /// <summary>Raw public key.</summary>
    byte[] PublicKey { get; }

    /// <summary>Identifier sent with each signed request so the server can look up the matching public key.</summary>
    string KeyId { get; }

    /// <summary>
    /// Signs <paramref name="message"/>.
    /// May show UI (platform authenticator prompt / biometrics).
    /// </summary>
    ValueTask<byte[]> SignAsync(byte[] message, CancellationToken ct = default);
}
