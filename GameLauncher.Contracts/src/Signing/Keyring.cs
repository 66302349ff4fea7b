using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using GameLauncher.Contracts.Security;

namespace GameLauncher.Contracts.Signing;

/// <summary>
/// Une entrée du trousseau : la liste, signée par une clé racine, des clés
/// qui ont le droit de signer du contenu.
/// </summary>
public sealed record KeyringKey
{
    /// <summary>
    /// Identifiant de la clé, calculé à partir de sa clé publique.
    /// </summary>
    public string KeyId { get; init; } = "";
    /// <summary>Clé publique ECDSA P-256 en Base64 (SPKI).</summary>
    public string PublicKey { get; init; } = "";
    /// <summary>
    /// Nom affiché pour cette clé. Saisie humaine, contrôlée à la
    /// validation.
    /// </summary>
    public string Name { get; init; } = "";
    /// <summary>Ce que cette clé a le droit de signer.</summary>
    public List<string> Scopes { get; init; } = new();
}

/// <summary>
/// The root key's signature over the keyring; its absence marks an unsigned keyring, and Sign and
/// Digest always set it to null before hashing.
/// </summary>
public sealed record KeyringSignature
{
    /// <summary>Identifiant de la clé racine qui signe le trousseau.</summary>
    public string RootKeyId { get; init; } = "";
    /// <summary>Signature en Base64 du message qui lie l'empreinte du trousseau à la clé racine.</summary>
    public string Value { get; init; } = "";
}

/// <summary>Lecture, garde, empreinte et signature du trousseau.</summary>
public static class Keyring
{
    /// <summary>
    /// Taille maximale du trousseau lu, vérifiée avant la désérialisation.
    /// </summary>
    public const int MaxBytes = 60 * 1024;

    /// <summary>Nombre maximal de clés dans un trousseau.</summary>
    public const int MaxKeys = 100;

    /// <summary>Le nom affiché sur un contenu : une saisie humaine, pas un libellé d'action.</summary>
    public const int MaxNameLength = 120;

    public static KeyringDocument? Parse(ReadOnlySpan<byte> json)
    {
        // The size check runs on raw bytes before deserialization, so an oversized document is
        // rejected without being parsed; 61,440 bytes is accepted, 61,441 throws.
        if (json.Length > MaxBytes)
            throw new JsonException(
                $"trousseau trop volumineux (au plus {MaxBytes / 1024} Ko)");
        // Une marque d'ordre des octets UTF-8 en tête est ignorée.
        if (json.StartsWith(new byte[] { 0xEF, 0xBB, 0xBF }))
            json = json[3..];
        // Returns null when the JSON is the literal null; callers must handle that before calling
        // Validate.
        return JsonSerializer.Deserialize<KeyringDocument>(json, ApiJson.Options);
    }

    /// <summary>
    /// Indented output is for storage and display only; the signed form is produced by Digest with
    /// its own compact options.
    /// </summary>
    public static string Serialize(KeyringDocument keyring) =>
        JsonSerializer.Serialize(
            keyring, new JsonSerializerOptions(ApiJson.Options) { WriteIndented = true });

    /// <summary>
    /// L'empreinte du trousseau sans sa signature, sous forme canonique :
    /// date ramenée par ContentSigning.Truncate, clés et autorisations triées.
    /// </summary>
    public static string Digest(KeyringDocument keyring)
    {
        // Sorting keys by KeyId and scopes ordinally, with duplicate scopes removed, makes the
        // digest independent of list order, so two keyrings that differ only in ordering hash the
        // same.
        var canonical = keyring with
        {
            Signature = null,
            IssuedAt = ContentSigning.Truncate(keyring.IssuedAt),
            // Les clés et leurs autorisations sont triées en ordinal, les
            // autorisations sans doublons.
            Keys = (keyring.Keys ?? new List<KeyringKey>())
                .Select(k => k with
                {
                    Scopes = (k.Scopes ?? new List<string>())
                        .Distinct(StringComparer.Ordinal).OrderBy(s => s, StringComparer.Ordinal)
                        .ToList()
                })
                .OrderBy(k => k.KeyId, StringComparer.Ordinal)
                .ToList()
        };
        // The Canonical options are used here, not ApiJson.Options, so a change to the API
        // settings does not alter existing digests.
        return ContentSigning.Sha256(JsonSerializer.SerializeToUtf8Bytes(canonical, Canonical));
    }

    /// <summary>La forme sérialisée qui est signée : la changer invaliderait les signatures existantes.</summary>
    private static readonly JsonSerializerOptions Canonical = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        WriteIndented = false
    };

    /// <summary>Vérifie le format du trousseau ; ajoute les erreurs à la liste et retourne vrai si aucune n'a été ajoutée.</summary>
    public static bool Validate(KeyringDocument keyring, List<string> errors)
    {
        // Errors are counted from this point, so a list that already holds entries still gives a
        // correct result.
        var start = errors.Count;
        if (keyring.Format != "gamelauncher-keyring" || keyring.Version != 1)
            errors.Add($"Format de trousseau non pris en charge ({keyring.Format} v{keyring.Version}).");
        if (keyring.Sequence < 1)
            errors.Add("Numéro du trousseau invalide (1 au moins).");
        if (keyring.IssuedAt == default)
            errors.Add("Date du trousseau absente.");
        // A missing list, a null entry or a null field stops validation early, because the per-key
        // checks below dereference these fields.
        if (keyring.Keys == null || keyring.Keys.Any(
                k => k == null || k.Scopes == null || k.PublicKey == null || k.Name == null))
        {
            errors.Add("Trousseau incomplet (clés, clé publique, nom ou autorisations absents).");
            return false;
        }
        // Too many keys is reported without stopping, so the per-key errors are still collected.
        if (keyring.Keys.Count > MaxKeys)
            errors.Add($"Trop de clés dans le trousseau (au plus {MaxKeys}).");

        var ids = new HashSet<string>(StringComparer.Ordinal);
        foreach (var entry in keyring.Keys)
        {
            // An invalid identifier is never echoed back in messages; a placeholder label is used
            // instead.
            var label = AdminKeys.IsValidKeyId(entry.KeyId) ? entry.KeyId : "(identifiant invalide)";
            if (!AdminKeys.IsValidKeyId(entry.KeyId))
            {
                // Pas d'identifiant valable : pas de recherche de doublons.
                errors.Add("Clé du trousseau : identifiant invalide.");
            }
            else if (!ids.Add(entry.KeyId))
            {
                errors.Add($"Clé {label} en double.");
            }

            try
            {
                // The identifier must be the one computed from the public key, so an entry cannot
                // claim another key's identifier.
                if (!AdminKeys.ComputeKeyId(AdminKeys.ParsePublicKey(entry.PublicKey))
                        .Equals(entry.KeyId, StringComparison.Ordinal))
                    errors.Add($"Clé {label} : l'identifiant ne correspond pas à la clé publique.");
            }
            catch (CryptographicException)
            {
                errors.Add($"Clé {label} : clé publique illisible ou d'un autre type que ECDSA P-256.");
            }

            // The name is checked for absence, length (at most 120 characters) and display safety,
            // since it is shown to users.
            if (string.IsNullOrWhiteSpace(entry.Name) || entry.Name.Length > MaxNameLength
                || !IsDisplaySafe(entry.Name))
            {
                errors.Add($"Clé {label} : nom absent, trop long ou invalide.");
            }
            if (entry.Scopes.Count == 0 || entry.Scopes.Any(s => !SigningScopes.IsWellFormed(s)))
                errors.Add($"Clé {label} : autorisations absentes ou invalides.");
        }
        return errors.Count == start;
    }

    /// <summary>
    /// Un nom affiché n'a droit ni aux caractères de contrôle, ni aux
    /// séparateurs de ligne ou de paragraphe, ni aux caractères de mise en
    /// forme (dont ceux qui changent le sens d'affichage).
    /// </summary>
    public static bool IsDisplaySafe(string name) => !name.Any(c =>
        char.IsControl(c)
        || char.GetUnicodeCategory(c) is UnicodeCategory.LineSeparator or UnicodeCategory.ParagraphSeparator
                or UnicodeCategory.Format);

    /// <summary>
    /// Signe un trousseau avec la clé privée racine. `IssuedAt` est ramené
    /// par ContentSigning.Truncate avant la signature, comme dans l'empreinte.
    /// </summary>
    public static KeyringDocument Sign(KeyringDocument keyring, ECDsa rootKey)
    {
        // The root key identifier is derived from the private key itself rather than taken from
        // the input, so it always matches the signing key.
        var rootKeyId = AdminKeys.ComputeKeyId(rootKey.ExportSubjectPublicKeyInfo());
        // Truncating IssuedAt here as well makes the stored date equal to the one that was hashed
        // and signed.
        var unsigned = keyring with { Signature = null, IssuedAt = ContentSigning.Truncate(keyring.IssuedAt) };
        // Le message signé lie l'empreinte du trousseau à l'identifiant de
        // la clé racine.
        var message = SignedMessages.Keyring(rootKeyId, Digest(unsigned));
        var signature = AdminKeys.Sign(rootKey, message);

        return unsigned with
        {
            Signature = new KeyringSignature { RootKeyId = rootKeyId, Value = Convert.ToBase64String(signature) }
        };
    }

    /// <summary>
    /// Vérifie que le trousseau a été signé par une clé racine connue de ce
    /// launcher (embarquée). Une clé inconnue ne vaut rien, même signée
    /// « proprement ».
    /// </summary>
    public static bool VerifyRoot(KeyringDocument keyring,
        IEnumerable<(string KeyId, byte[] PublicKeySpki)> rootKeys, out string error)
    {
        error = "";
        var signature = keyring.Signature;
        if (signature == null)
        {
            error = "trousseau non signé par la clé racine";
            return false;
        }
        // The identifier is matched case-insensitively; when nothing matches, the default tuple
        // has a null key, which is the not-found case.
        var rootKey = rootKeys.FirstOrDefault(
            k => string.Equals(k.KeyId, signature.RootKeyId, StringComparison.OrdinalIgnoreCase));
        if (rootKey.PublicKeySpki == null)
        {
            error = $"trousseau signé par une clé racine inconnue de ce launcher ({signature.RootKeyId})";
            return false;
        }
        var bytes = AdminKeys.DecodeSignature(signature.Value);
        // The identifier is lowercased so the message matches the one built at signing time;
        // Digest drops the signature itself.
        var message = SignedMessages.Keyring(signature.RootKeyId.ToLowerInvariant(), Digest(keyring));
        // An undecodable signature is treated as invalid rather than raising an exception.
        if (bytes == null || !AdminKeys.Verify(rootKey.PublicKeySpki, message, bytes))
        {
            error = "SIGNATURE DU TROUSSEAU INVALIDE";
            return false;
        }
        return true;
    }
}
