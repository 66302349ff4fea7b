using System.IO;
using System.Security.Cryptography;
using GameLauncher.ApiClient;
using GameLauncher.Modules.Admin.Signing;

namespace GameLauncher.Modules.Admin.Services;

/// <summary>
/// Ouvre une session d'administration avec une clé de ce PC : fichier chiffré (phrase de passe)
/// ou clé de la puce TPM (code PIN).
/// </summary>
public sealed class AdminLoginService
{
    private readonly LauncherApiClient _client;
    private readonly string _clientName;
    private readonly IAdminTpm? _tpm;
    private readonly IReadOnlyList<(string KeyId, byte[] PublicKey)> _rootKeys;

    public AdminLoginService(LauncherApiClient client, string clientName, IAdminTpm? tpm,
        IReadOnlyList<(string KeyId, byte[] PublicKey)> rootKeys)
    {
        _client = client;
        _clientName = clientName;
        _tpm = tpm;
        _rootKeys = rootKeys;
    }

    /// <exception cref="CryptographicException">Phrase de passe incorrecte, clé illisible ou clé racine.</exception>
    /// <exception cref="TpmPinException">Code PIN refusé par la puce.</exception>
    /// <exception cref="ApiException">Connexion refusée par le serveur, ou serveur injoignable.</exception>
    public async Task<AdminConnection> LoginAsync(string keyPath, string secret, CancellationToken ct = default)
    {
        var path = Path.GetFullPath(keyPath);
        if (AdminTpmKeyFile.IsTpmKeyPath(path))
        {
            var tpm = _tpm ?? throw new CryptographicException(
                "La puce de sécurité (TPM) n'est pas accessible sur ce PC : cette clé ne peut pas servir ici.");
            var reference = AdminTpmKeyFile.Load(path);
            var signer = await BackgroundWork.RunAsync(() => tpm.OpenKey(reference.KeyName, reference.PublicKey, secret), ct);
            return await OpenAsync(signer, path, isTpm: true, ct);
        }

        // Le déchiffrement (PBKDF2) prend un moment : hors du fil d'interface.
        var key = await BackgroundWork.RunAsync(() => AdminKeyFile.Load(path, secret), ct);
        EcdsaAdminSigner fileSigner;
        try { fileSigner = new EcdsaAdminSigner(key); }
        catch { key.Dispose(); throw; }
        return await OpenAsync(fileSigner, path, isTpm: false, ct);
    }

    private async Task<AdminConnection> OpenAsync<TSigner>(TSigner signer, string path, bool isTpm, CancellationToken ct)
        where TSigner : IAdminSigner, IDisposable
    {
        try
        {
            if (_rootKeys.Any(k => string.Equals(k.KeyId, signer.KeyId, StringComparison.OrdinalIgnoreCase)))
                throw new CryptographicException("Cette clé est la clé racine du launcher : elle ne sert pas à se connecter. Choisissez votre clé d'administrateur.");
            var session = await _client.LoginAsync(signer, _clientName, ct);
            return new AdminConnection(session, _client, signer, path, isTpm);
        }
        catch
        {
            signer.Dispose();
            throw;
        }
    }
}
