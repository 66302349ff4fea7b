using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using GameLauncher.Contracts.Security;
using GameLauncher.Core.Utils;

namespace GameLauncher.Modules.Admin.Services;

/// <summary>La REFERENCE publique d'une cle TPM : nom de la cle et K_pub — AUCUN secret.</summary>
public sealed record AdminTpmKeyReference(string KeyName, byte[] PublicKey);

/// <summary>
/// Fichier de reference d'une cle TPM (.tpmkey) : nom de la cle et cle publique, sans aucun
/// secret. Une copie PEM de la cle publique (.pub) l'accompagne.
/// </summary>
public static partial class AdminTpmKeyFile
{
    public const string Extension = ".tpmkey";
    public const int MinPinLength = 6;

    // Prefixe commun aux noms de cle.
    public const string KeyNamePrefix = "GameLauncher.Admin.";
    private const string Format = "gamelauncher-admin-tpm-key";
    private const int MaxFileBytes = 16 * 1024;

    /// <summary>
    /// Only the prefix followed by exactly 32 lowercase hex digits is accepted, the shape produced
    /// by NewKeyName from a GUID with format "N".
    /// </summary>
    [GeneratedRegex(@"\AGameLauncher\.Admin\.[0-9a-f]{32}\z")]
    private static partial Regex KeyNameRegex();

    public static string NewKeyName() => KeyNamePrefix + Guid.NewGuid().ToString("N");

    public static bool IsValidKeyName(string? keyName) => keyName is not null && KeyNameRegex().IsMatch(keyName);

    public static bool IsTpmKeyPath(string path) => path.EndsWith(Extension, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Ecrit le fichier de reference et la cle publique PEM a cote.
    /// </summary>
    /// <returns>Le chemin du .pub ecrit a cote du .tpmkey.</returns>
    /// <exception cref="ArgumentException">Reference invalide.</exception>
    public static string Save(string path, string keyName, byte[] publicKey)
    {
        if (!IsValidKeyName(keyName)) throw new ArgumentException("Nom de clé TPM invalide.", nameof(keyName));
        // Garde-fou : valide la cle publique — un .tpmkey invalide ne sera jamais chargeable.
        AdminKeys.ParsePublicKey(Convert.ToBase64String(publicKey));
        // The extension is checked so that ChangeExtension below yields a distinct .pub beside the
        // reference file.
        if (!IsTpmKeyPath(path)) throw new ArgumentException("Le fichier de référence doit avoir l'extension .tpmkey.");

        var parent = Path.GetDirectoryName(Path.GetFullPath(path));
        if (!string.IsNullOrEmpty(parent)) Directory.CreateDirectory(parent);
        var json = new JsonObject
        {
            ["format"] = Format,
            ["version"] = 1,
            ["provider"] = "Microsoft Platform Crypto Provider",
            ["keyName"] = keyName,
            ["publicKey"] = Convert.ToBase64String(publicKey),
        }.ToJsonString(new JsonSerializerOptions { WriteIndented = true });

        // Both files are created exclusively; an existing .tpmkey or .pub makes the save throw
        // rather than overwrite.
        WriteNew(path, json);
        var publicKeyPath = Path.ChangeExtension(path, ".pub")!;
        try { WriteNew(publicKeyPath, AdminKeys.ToPem(publicKey)); }
        catch { TryDelete(path); throw; }
        return publicKeyPath;
    }

    /// <returns>La REFERENCE (nom + K_pub) du fichier .tpmkey.</returns>
    /// <exception cref="FileNotFoundException">Fichier absent.</exception>
    /// <exception cref="CryptographicException">Fichier non conforme ou reference publique invalide.</exception>
    public static AdminTpmKeyReference Load(string path)
    {
        var info = new FileInfo(path);
        if (!info.Exists) throw new FileNotFoundException("Clé introuvable : " + path, path);
        // Anything over 16 KB is refused before being read into memory.
        if (info.Length > MaxFileBytes) throw new CryptographicException("Fichier de clé TPM inattendu (trop volumineux).");
        try
        {
            var json = JsonNode.Parse(File.ReadAllText(path)) as JsonObject
                ?? throw new CryptographicException("Fichier de clé TPM illisible.");
            // A missing format or version, or one of the wrong JSON type, fails here; GetValue's
            // type errors are turned into CryptographicException below.
            if (json["format"]?.GetValue<string>() != Format || json["version"]?.GetValue<int>() != 1)
                throw new CryptographicException("Ce fichier n'est pas une clé TPM du launcher.");
            var keyName = json["keyName"]?.GetValue<string>();
            if (!IsValidKeyName(keyName)) throw new CryptographicException("Fichier de clé TPM invalide (nom de clé).");
            var publicKey = AdminKeys.ParsePublicKey(json["publicKey"]?.GetValue<string>() ?? string.Empty);
            return new(keyName!, publicKey);
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or FormatException or ArgumentException)
        {
            throw new CryptographicException("Fichier de clé TPM illisible.", ex);
        }
    }

    /// <returns>Chemins des fichiers qui n'ont pas pu etre supprimes.</returns>
    internal static IReadOnlyList<string> DeleteFiles(string path)
    {
        var failed = new List<string>();
        // Both the reference and its .pub are attempted even if the first deletion fails.
        foreach (var candidate in new[] { path, Path.ChangeExtension(path, ".pub")! })
        {
            if (!TryDelete(candidate)) failed.Add(candidate);
        }
        return failed;
    }

    // Creation exclusive : aucun fichier existant n'est ecrase.
    internal static void WriteNew(string path, string text)
    {
        using var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        using var writer = new StreamWriter(stream);
        writer.Write(text);
    }

    internal static bool TryDelete(string path)
    {
        try { File.Delete(path); return true; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; }
    }
}
