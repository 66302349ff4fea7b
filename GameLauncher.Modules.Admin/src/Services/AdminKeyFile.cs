using System.IO;
using System.Security.Cryptography;
using GameLauncher.Contracts.Security;

namespace GameLauncher.Modules.Admin.Services;

/// <summary>
/// Clé d'administrateur en fichier (.key) : clé privée ECDSA P-256 au format PKCS#8 chiffré (PEM
/// « ENCRYPTED PRIVATE KEY », AES-256-CBC, PBKDF2-SHA256), lisible par OpenSSL. Sa clé publique
/// est copiée à côté en PEM (.pub), sans secret.
/// </summary>
public static class AdminKeyFile
{
    public const string Extension = ".key";
    private const string PemLabel = "ENCRYPTED PRIVATE KEY";
    private const int MaxFileBytes = 16 * 1024;

    private static readonly PbeParameters Encryption =
        new(PbeEncryptionAlgorithm.Aes256Cbc, HashAlgorithmName.SHA256, 600_000);

    public static bool IsKeyPath(string path) => path.EndsWith(Extension, StringComparison.OrdinalIgnoreCase);

    /// <summary>Écrit la clé chiffrée et sa clé publique (.pub) ; aucun fichier existant n'est écrasé.</summary>
    /// <returns>Le chemin du .pub.</returns>
    public static string Save(string path, ECDsa key, string passphrase)
    {
        if (!IsKeyPath(path)) throw new ArgumentException("Le fichier de la clé doit avoir l'extension .key.");
        var full = Path.GetFullPath(path);
        var publicKeyPath = Path.ChangeExtension(full, ".pub");
        if (File.Exists(full) || File.Exists(publicKeyPath))
            throw new IOException($"« {Path.GetFileName(full)} » ou sa clé publique existe déjà : choisissez un autre nom.");
        Directory.CreateDirectory(Path.GetDirectoryName(full)!);

        AdminTpmKeyFile.WriteNew(full, key.ExportEncryptedPkcs8PrivateKeyPem(passphrase, Encryption) + "\n");
        try { AdminTpmKeyFile.WriteNew(publicKeyPath, AdminKeys.ToPem(key.ExportSubjectPublicKeyInfo())); }
        catch { AdminTpmKeyFile.TryDelete(full); throw; }
        return publicKeyPath;
    }

    /// <summary>Déchiffre la clé avec la phrase de passe.</summary>
    /// <exception cref="FileNotFoundException">Fichier absent.</exception>
    /// <exception cref="CryptographicException">Pas une clé chiffrée, ou phrase de passe incorrecte.</exception>
    public static ECDsa Load(string path, string passphrase)
    {
        if (!File.Exists(path)) throw new FileNotFoundException("Clé introuvable : " + path, path);
        var pem = ReadPem(path) ?? throw new CryptographicException(
            "Ce fichier n'est pas une clé d'administrateur chiffrée (fichier .key créé par le launcher ou tools\\admin-key.bat).");
        var key = ECDsa.Create();
        try
        {
            key.ImportFromEncryptedPem(pem, passphrase);
            return key;
        }
        catch (Exception ex) when (ex is CryptographicException or ArgumentException)
        {
            key.Dispose();
            throw new CryptographicException("Phrase de passe incorrecte, ou fichier de clé endommagé.", ex);
        }
    }

    /// <summary>Vrai si le fichier contient une clé privée chiffrée (sans la déchiffrer).</summary>
    public static bool IsEncryptedKey(string path)
    {
        try { return ReadPem(path) is not null; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; }
    }

    /// <summary>Clé publique (SPKI) du .pub posé à côté de la clé, ou null s'il manque ou est illisible.</summary>
    public static byte[]? ReadPublicKey(string keyPath)
    {
        try
        {
            var info = new FileInfo(Path.ChangeExtension(keyPath, ".pub"));
            if (!info.Exists || info.Length > MaxFileBytes) return null;
            var text = File.ReadAllText(info.FullName);
            if (!PemEncoding.TryFind(text, out var fields) || text[fields.Label] is not "PUBLIC KEY") return null;
            return AdminKeys.ParsePublicKey(text[fields.Base64Data]);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException)
        {
            return null;
        }
    }

    private static string? ReadPem(string path)
    {
        var info = new FileInfo(path);
        if (!info.Exists || info.Length > MaxFileBytes) return null;
        var text = File.ReadAllText(path);
        return PemEncoding.TryFind(text, out var fields) && text[fields.Label] is PemLabel ? text : null;
    }
}
