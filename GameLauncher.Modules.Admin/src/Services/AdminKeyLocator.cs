using System.IO;
using System.Security.Cryptography;
using GameLauncher.Contracts.Security;
using GameLauncher.Core.Utils;

namespace GameLauncher.Modules.Admin.Services;

/// <summary>
/// Les clés d'administrateur de ce PC : celles du dossier tools\keys du launcher et celles dont
/// le launcher se souvient.
/// </summary>
public static class AdminKeyLocator
{
    /// <summary>Nom des fichiers de la clé racine du launcher (signature des mises à jour et du trousseau).</summary>
    private const string ReservedName = "update-signing";

    /// <summary>tools\keys à côté du launcher.</summary>
    public static string DefaultDirectory { get; } = Path.Combine(AppContext.BaseDirectory, "tools", "keys");

    /// <summary>Vrai pour la clé racine du launcher, qui ne sert jamais de clé d'administrateur.</summary>
    public static bool IsReserved(string path) =>
        string.Equals(Path.GetFileNameWithoutExtension(path), ReservedName, StringComparison.OrdinalIgnoreCase);

    /// <summary>Décrit un fichier de clé ; null s'il n'est ni une clé chiffrée (.key) ni une référence de clé TPM (.tpmkey).</summary>
    public static AdminKeyEntry? Describe(string path)
    {
        var full = Path.GetFullPath(path);
        var name = Path.GetFileNameWithoutExtension(full);
        if (AdminTpmKeyFile.IsTpmKeyPath(full))
        {
            try
            {
                var reference = AdminTpmKeyFile.Load(full);
                var keyId = AdminKeys.ComputeKeyId(reference.PublicKey);
                return new AdminKeyEntry(full, name, "Puce TPM de ce PC · clé " + keyId, true, keyId);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException)
            {
                return null;
            }
        }
        if (!AdminKeyFile.IsKeyPath(full) || !AdminKeyFile.IsEncryptedKey(full)) return null;
        var publicKey = AdminKeyFile.ReadPublicKey(full);
        var id = publicKey is null ? null : AdminKeys.ComputeKeyId(publicKey);
        return new AdminKeyEntry(full, name, id is null ? "Fichier chiffré" : "Fichier chiffré · clé " + id, false, id);
    }

    /// <summary>
    /// Les clés du dossier (par nom), puis celles retenues qui existent encore ; chaque fichier une
    /// seule fois, la clé racine jamais.
    /// </summary>
    public static IEnumerable<AdminKeyEntry> Find(string directory, IEnumerable<string> rememberedPaths)
    {
        var candidates = new List<string>();
        try
        {
            if (Directory.Exists(directory))
                candidates.AddRange(Directory.EnumerateFiles(directory)
                    .Where(p => AdminKeyFile.IsKeyPath(p) || AdminTpmKeyFile.IsTpmKeyPath(p))
                    .OrderBy(p => Path.GetFileName(p), StringComparer.OrdinalIgnoreCase));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Warn($"Administration : dossier des clés illisible ({directory}) : {ex.Message}");
        }
        candidates.AddRange(rememberedPaths.Where(File.Exists));

        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var candidate in candidates)
        {
            if (IsReserved(candidate) || !seen.Add(Path.GetFullPath(candidate))) continue;
            if (Describe(candidate) is { } entry) yield return entry;
        }
    }

    /// <summary>Un chemin libre pour une nouvelle clé : admin-&lt;PC&gt;.key (ou .tpmkey), puis admin-&lt;PC&gt;-2…</summary>
    public static string SuggestNewKeyPath(string directory, bool tpm)
    {
        var extension = tpm ? AdminTpmKeyFile.Extension : AdminKeyFile.Extension;
        var machine = new string(Environment.MachineName.Where(c => char.IsLetterOrDigit(c) || c is '-' or '_').ToArray());
        var stem = "admin-" + (machine.Length > 0 ? machine : "pc");
        var path = Path.Combine(directory, stem + extension);
        for (var n = 2; File.Exists(path) || File.Exists(Path.ChangeExtension(path, ".pub")); n++)
            path = Path.Combine(directory, $"{stem}-{n}{extension}");
        return path;
    }
}
