/*
 * Signs admin messages with an ECDsa key and gets the public key, key id and fingerprint from
 * AdminKeys. Signing finishes at once behind a ValueTask.
 */
using System.Security.Cryptography;
using GameLauncher.Contracts.Security;

namespace GameLauncher.ApiClient;

public sealed class EcdsaAdminSigner : IAdminSigner, IDisposable
{
  private readonly ECDsa _key;
  /// <summary>
  /// The key's SubjectPublicKeyInfo goes to AdminKeys.ParsePublicKey as base64, and KeyId is
  /// computed from that result, so PublicKey must be set first.
  /// </summary>
  public EcdsaAdminSigner(ECDsa key) { _key = key; PublicKey = AdminKeys.ParsePublicKey(Convert.ToBase64String(key.ExportSubjectPublicKeyInfo())); KeyId = AdminKeys.ComputeKeyId(PublicKey); }
  public byte[] PublicKey { get; }
  public string KeyId { get; }
  public string Fingerprint => AdminKeys.ComputeFingerprint(PublicKey);
  public ValueTask<byte[]> SignAsync(byte[] message, CancellationToken ct = default)
    => ValueTask.FromResult(AdminKeys.Sign(_key, message));
  /// <summary>
  /// Disposes the ECDsa key the caller passed in.
  /// </summary>
  public void Dispose() => _key.Dispose();
}
