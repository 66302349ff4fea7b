using System.IO;
using System.Security.Cryptography;
using GameLauncher.ApiClient;
using GameLauncher.Contracts.Dtos;
using GameLauncher.Contracts.Security;
using GameLauncher.Core.Utils;

namespace GameLauncher.Modules.Admin.Services;

/// <summary>
/// Premier lancement sur un poste : crée la clé d'administrateur (fichier chiffré ou puce TPM),
/// puis l'enregistre auprès du serveur avec un code d'invitation s'il y en a un.
/// </summary>
public sealed class AdminEnrollmentService
{
    private readonly LauncherApiClient _client;
    private readonly IAdminTpm? _tpm;

    public AdminEnrollmentService(LauncherApiClient client, IAdminTpm? tpm)
    {
        _client = client;
        _tpm = tpm;
    }

    /// <summary>
    /// Crée la clé à <paramref name="keyPath"/> (avec son .pub). Sans code d'invitation, la clé est
    /// seulement créée. Un refus du serveur supprime la clé tout juste créée et remonte l'erreur ;
    /// un serveur muet la garde, avec <see cref="AdminKeyCreation.EnrollmentUnconfirmed"/>.
    /// </summary>
    public async Task<AdminKeyCreation> CreateKeyAsync(string keyPath, string secret, string invitationCode,
        string keyLabel, bool useTpm, CancellationToken ct = default)
    {
        var path = Path.GetFullPath(keyPath);
        if (useTpm)
        {
            var tpm = _tpm ?? throw new InvalidOperationException(
                "La puce de sécurité (TPM) n'est pas accessible sur ce PC : choisissez « Fichier chiffré ».");
            // Vérifié avant de créer quoi que ce soit dans la puce.
            if (File.Exists(path) || File.Exists(Path.ChangeExtension(path, ".pub")))
                throw new IOException($"« {Path.GetFileName(path)} » ou sa clé publique existe déjà : choisissez un autre nom.");
            var keyName = AdminTpmKeyFile.NewKeyName();
            var tpmSigner = await BackgroundWork.RunAsync(() => tpm.CreateKey(keyName, secret), ct);
            string referencePublicPath;
            try { referencePublicPath = AdminTpmKeyFile.Save(path, keyName, tpmSigner.PublicKey); }
            catch
            {
                tpmSigner.Dispose();
                Discard(() => tpm.DeleteKey(keyName));
                throw;
            }
            return await RegisterAsync(tpmSigner, path, referencePublicPath, isTpm: true, invitationCode, keyLabel,
                () => { tpm.DeleteKey(keyName); AdminTpmKeyFile.DeleteFiles(path); }, ct);
        }

        var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        EcdsaAdminSigner fileSigner;
        string publicKeyPath;
        try
        {
            // Le chiffrement (PBKDF2) prend un moment : hors du fil d'interface.
            publicKeyPath = await BackgroundWork.RunAsync(() => AdminKeyFile.Save(path, key, secret), ct);
            fileSigner = new EcdsaAdminSigner(key);
        }
        catch
        {
            key.Dispose();
            throw;
        }
        return await RegisterAsync(fileSigner, path, publicKeyPath, isTpm: false, invitationCode, keyLabel,
            () => AdminTpmKeyFile.DeleteFiles(path), ct);
    }

    private async Task<AdminKeyCreation> RegisterAsync<TSigner>(TSigner signer, string path, string publicKeyPath,
        bool isTpm, string invitationCode, string keyLabel, Action deleteKey, CancellationToken ct)
        where TSigner : IAdminSigner, IDisposable
    {
        var fingerprint = AdminKeys.ComputeFingerprint(signer.PublicKey);
        var keyId = signer.KeyId;
        EnrollmentResponse? enrollment = null;
        string? unconfirmed = null;
        try
        {
            if (!string.IsNullOrWhiteSpace(invitationCode))
                enrollment = await _client.EnrollAsync(invitationCode, signer, keyLabel, ct);
        }
        catch (ApiException ex) when (ex.Status == 0 && ex.Code is "unreachable" or "timeout")
        {
            // La requête a pu arriver : la clé est gardée, elle est peut-être déjà en attente d'approbation.
            unconfirmed = "Le serveur n'a pas confirmé l'enregistrement (" + ex.Message + "). La clé est gardée : "
                + "si elle n'apparaît pas en attente d'approbation, demandez une nouvelle invitation.";
        }
        catch
        {
            signer.Dispose();
            Discard(deleteKey);
            throw;
        }
        signer.Dispose();
        return new AdminKeyCreation(path, publicKeyPath, fingerprint, keyId, isTpm, enrollment, unconfirmed);
    }

    private static void Discard(Action deleteKey)
    {
        try { deleteKey(); }
        catch (Exception ex) { Log.Warn("Administration : clé refusée non supprimée (" + ex.Message + ")."); }
    }
}
