/*
 * Turns game manifests and catalogs into stable SHA-256 digests, binds each digest into a signed
 * message, and checks signatures against a keyring. A manifest or catalog is first rebuilt in a
 * normalized form and then serialized with fixed JSON options. The result is hashed into lowercase
 * hex. Verify looks up the signing key in the keyring and checks that the key's scopes allow the
 * content kind. It then hands off to VerifyWithKey, which rebuilds the message from the kind, id,
 * timestamp, key id and digest.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using GameLauncher.Contracts.Catalog;
using GameLauncher.Contracts.Security;

namespace GameLauncher.Contracts.Signing;

public sealed record ManifestContentArchive
{
    public string Url { get; init; } = "";
    public long Size { get; init; }
    public string Sha256 { get; init; } = "";
}

public sealed record ManifestContentFile
{
    public string Path { get; init; } = "";
    public long Size { get; init; }
    public string Sha256 { get; init; } = "";
}

/// <summary>
/// Key is set only on success; Fail always leaves it null.
/// </summary>
public sealed record ContentCheck(bool Valid, string Reason, KeyringKey? Key)
{
    public static ContentCheck Fail(string reason) => new(false, reason, null);
}

public static class ContentSigning
{
    public static readonly TimeSpan MaxSignedAtSkew = TimeSpan.FromMinutes(10);

    public static string ManifestDigest(ManifestContent manifest)
    {
        // A missing archive is hashed as an empty one (empty url and hash, size 0) rather than
        // throwing.
        var archive = manifest.Archive ?? new ManifestContentArchive();
        // Manifests that differ only in letter case, separators or file order get the same digest.
        // For example, "bin\game.exe" and "bin/game.exe" match, and so do "MyGame" and "mygame".
        // Null file entries are dropped, and a blank objects base URL counts as "objects/".
        var canon = new ManifestContent
        {
            FormatVersion = manifest.FormatVersion,
            GameId = (manifest.GameId ?? "").ToLowerInvariant(),
            Version = manifest.Version ?? "",
            Executable = (manifest.Executable ?? "").Replace('\\', '/'),
            // null omet la propriété : un manifeste sans arguments garde
            // la même empreinte
            LaunchArguments = string.IsNullOrEmpty(manifest.LaunchArguments)
                ? null
                : manifest.LaunchArguments,
            Archive = new ManifestContentArchive
            {
                Url = archive.Url ?? "",
                Size = archive.Size,
                Sha256 = (archive.Sha256 ?? "").ToLowerInvariant(),
            },
            ObjectsBaseUrl = string.IsNullOrWhiteSpace(manifest.ObjectsBaseUrl)
                ? "objects/"
                : manifest.ObjectsBaseUrl,
            Files = (manifest.Files ?? new())
                .Where(f => f != null)
                .Select(f => new ManifestContentFile
                {
                    Path = f.Path ?? "",
                    Size = f.Size,
                    Sha256 = (f.Sha256 ?? "").ToLowerInvariant(),
                })
                .OrderBy(f => f.Path, StringComparer.Ordinal)
                .ThenBy(f => f.Sha256, StringComparer.Ordinal)
                .ToList(),
        };
        // The hashed bytes depend on the Canonical options, so the digest covers this normalized
        // copy, not the original JSON text.
        return Sha256(JsonSerializer.SerializeToUtf8Bytes(canon, Canonical));
    }

    /// <summary>
    /// Whitespace and property order in the raw JSON do not affect the result, because it is parsed
    /// before hashing.
    /// </summary>
    public static string ManifestDigest(ReadOnlySpan<byte> manifestJson)
        => ManifestDigest(ManifestContent.Parse(manifestJson));

    // Le catalogue est signé sans sa section "signature" ; les jeux y sont triés
    // par id (Ordinal) pour que l'empreinte soit stable quel que soit l'ordre JSON.
    public static string CatalogDigest(CatalogDocument catalog)
    {
        // Ordinal sorting keeps "Game" and "game" as separate entries; HasDuplicateGames is what
        // detects such pairs.
        var games = new SortedDictionary<string, CatalogGame>(StringComparer.Ordinal);
        foreach (var (id, game) in catalog.Games ?? new Dictionary<string, CatalogGame>())
            games[id] = game;
        // Only these four fields are hashed, which leaves out the signature section.
        var canonical = new CanonicalCatalog(catalog.Format, catalog.Version, catalog.Launcher, games);
        return Sha256(JsonSerializer.SerializeToUtf8Bytes(canonical, Canonical));
    }

    // Doublons de jeu insensibles à la casse.
    public static bool HasDuplicateGames(CatalogDocument catalog)
        => (catalog.Games?.Keys ?? Enumerable.Empty<string>())
            .GroupBy(k => k, StringComparer.OrdinalIgnoreCase)
            .Any(g => g.Count() > 1);

    /// <summary>
    /// For the three fixed kinds the id argument is ignored and the kind name is signed instead.
    /// For example, ("catalog", "x") gives "catalog", while ("game", "MyGame") gives "mygame".
    /// </summary>
    public static string SignedId(string kind, string id) => kind switch
    {
        "catalog" => "catalog",
        "feedback-forms" => "feedback-forms",
        "maintenance" => "maintenance",
        _ => id.ToLowerInvariant(),
    };

    // L'horodatage signé est tronqué à la seconde : le message signé le porte
    // en secondes Unix.
    public static DateTimeOffset Truncate(DateTimeOffset value)
        => DateTimeOffset.FromUnixTimeSeconds(value.ToUnixTimeSeconds());

    /// <summary>
    /// Because signedAt goes in as Unix seconds, two timestamps within the same second produce the
    /// same message.
    /// </summary>
    public static byte[] Message(string kind, string id, DateTimeOffset signedAt, string keyId, string digest)
        => SignedMessages.Content(kind, SignedId(kind, id), signedAt.ToUnixTimeSeconds(), keyId, digest);

    public static bool VerifyWithKey(string kind, string id, string digest,
        ContentSignature signature, ReadOnlySpan<byte> publicKey)
    {
        // A signature with no timestamp is rejected before any cryptographic work.
        if (!AdminKeys.IsValidKeyId(signature.KeyId) || signature.SignedAt == default)
            return false;
        var sig = AdminKeys.DecodeSignature(signature.Value);
        if (sig == null)
            return false;
        // The key id must be the one computed from this public key, so a signature cannot claim
        // one key id and verify with another key.
        if (!string.Equals(AdminKeys.ComputeKeyId(publicKey), signature.KeyId, StringComparison.Ordinal))
            return false;
        var message = Message(kind, id, signature.SignedAt, signature.KeyId, digest);
        return AdminKeys.Verify(publicKey, message, sig);
    }

    // Côté client : la signature ne suffit pas, la clé du trousseau doit être
    // autorisée pour le scope du type de contenu.
    public static ContentCheck Verify(string kind, string id, string digest,
        ContentSignature? signature, KeyringDocument keyring)
    {
        if (signature == null)
            return ContentCheck.Fail("contenu non signé");
        if (!AdminKeys.IsValidKeyId(signature.KeyId))
            return ContentCheck.Fail("signature mal formée");
        // If several keyring entries share a key id, the first one wins.
        var key = keyring.Keys.FirstOrDefault(k =>
            string.Equals(k.KeyId, signature.KeyId, StringComparison.Ordinal));
        if (key == null)
            return ContentCheck.Fail($"signé par une clé absente du trousseau ({signature.KeyId})");
        // A key with null scopes is refused for every kind.
        if (key.Scopes == null ||
            !key.Scopes.Contains(ContentKinds.ScopeOf(kind), StringComparer.Ordinal))
        {
            return ContentCheck.Fail($"la clé {signature.KeyId} ({key.Name}) n'est pas autorisée à signer ce contenu");
        }
        byte[] publicKey;
        // A malformed key is reported as a failure instead of throwing.
        try { publicKey = Convert.FromBase64String(key.PublicKey); }
        catch (FormatException) { return ContentCheck.Fail("clé du trousseau illisible"); }

        // VerifyWithKey repeats the key-id check and also rejects a default SignedAt; it gives no
        // reason, so that case shares this message.
        if (!VerifyWithKey(kind, id, digest, signature, publicKey))
        {
            return ContentCheck.Fail("SIGNATURE INVALIDE (contenu modifié après signature, " +
                "ou signature d'un autre contenu)");
        }
        // The time shown is the signed one, in whole seconds, converted to UTC.
        return new ContentCheck(true,
            $"signé par {key.Name} le {signature.SignedAt.ToUniversalTime():yyyy-MM-dd HH:mm} UTC", key);
    }

    /// <summary>
    /// Any change here changes every digest, so previously issued signatures would no longer match.
    /// </summary>
    private static readonly JsonSerializerOptions Canonical = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        WriteIndented = false,
    };

    /// <summary>
    /// Produces 64 lowercase hex characters.
    /// </summary>
    internal static string Sha256(ReadOnlySpan<byte> data)
        => Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();

    private sealed record CanonicalCatalog(string Format, int Version,
        CatalogLauncher Launcher, SortedDictionary<string, CatalogGame> Games);
}
