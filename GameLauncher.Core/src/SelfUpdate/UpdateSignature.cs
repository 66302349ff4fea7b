using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using GameLauncher.Contracts.Signing;
using GameLauncher.Core.Utils;

namespace GameLauncher.Core.SelfUpdate;

/// <summary>
/// La description de mise à jour du launcher est signée (ECDSA P-256). On refuse toute description
/// dont la signature ne correspond pas à l'une des clés publiques intégrées au launcher.
/// </summary>
public static class UpdateSignature
{
    /// <summary>
    /// Must match the Algorithm field of every envelope exactly (ordinal comparison); any other
    /// value is rejected before key lookup.
    /// </summary>
    public const string Algorithm = "ECDSA-P256-SHA256";
    /// <summary>
    /// Checked against the JSON string's character count, not its byte size, before any parsing, so
    /// an oversized download is never deserialized.
    /// </summary>
    public const int MaxEnvelopeLength = 256 * 1024;

    /// <summary>Le mode de format sert aussi à produire les signatures avec le même code que le launcher.</summary>
    private const DSASignatureFormat SignatureFormat = DSASignatureFormat.IeeeP1363FixedFieldConcatenation;

    /// <summary>
    /// SubjectPublicKeyInfo holds the DER-encoded public key; KeyId is ComputeKeyId of those bytes
    /// when built by ParsePublicKeys.
    /// </summary>
    public sealed record TrustedKey(string KeyId, byte[] SubjectPublicKeyInfo);

    /// <summary>
    /// Vérifie l'enveloppe et renvoie les bytes exacts de la charge utile. Désérialiser puis resérialiser
    /// pour vérifier casserait la signature (ordre des propriétés, mise en forme) : on vérifie toujours ce
    /// qu'on télécharge.
    /// </summary>
    public static byte[] VerifyEnvelope(string json, IReadOnlyCollection<TrustedKey> trustedKeys)
    {
        // An empty key set would leave nothing to check against, so it fails loudly instead of
        // accepting or silently rejecting every envelope.
        if (trustedKeys.Count == 0)
            throw new UpdateSecurityException("Aucune clé publique de mise à jour n'est intégrée au launcher.");

        if (json.Length > MaxEnvelopeLength)
            throw new UpdateSecurityException("Description de mise à jour refusée : fichier trop volumineux.");

        SignedEnvelope envelope;
        try { envelope = JsonSerializer.Deserialize<SignedEnvelope>(json, JsonDefaults.Options); }
        catch (JsonException e) { throw new UpdateSecurityException("Description de mise à jour illisible.", e); }

        // Only format 1 is understood; a newer format is refused rather than read with rules that
        // may not apply.
        if (envelope == null || envelope.Format != 1
                             || !string.Equals(envelope.Algorithm, Algorithm, StringComparison.Ordinal))
            throw new UpdateSecurityException("Description de mise à jour refusée : format ou algorithme inattendu.");

        // Key ids are lowercase hex from ComputeKeyId, so matching ignores case to accept
        // uppercase ids in the envelope.
        var key = trustedKeys.FirstOrDefault(k => string.Equals(k.KeyId, envelope.KeyId, StringComparison.OrdinalIgnoreCase))
                  ?? throw new UpdateSecurityException($"Description de mise à jour refusée : signée avec une clé inconnue ({envelope.KeyId}).");

        byte[] payload, signature;
        try
        {
            // The signature covers these decoded bytes, not the base64 text, so whitespace or
            // padding differences in the text do not matter once decoding succeeds.
            payload = Convert.FromBase64String(envelope.Payload);
            signature = Convert.FromBase64String(envelope.Signature);
        }
        catch (FormatException e)
        {
            throw new UpdateSecurityException("Description de mise à jour refusée : encodage invalide.", e);
        }

        using var ecdsa = ECDsa.Create();
        // The key was already checked as P-256 when parsed, so importing here is not expected to
        // fail for keys from ParsePublicKeys.
        ecdsa.ImportSubjectPublicKeyInfo(key.SubjectPublicKeyInfo, out _);

        // The signature must use the fixed-field r||s layout (64 bytes for P-256), the same one
        // CreateEnvelope produces; a DER-encoded signature fails here.
        if (!ecdsa.VerifyData(payload, signature, HashAlgorithmName.SHA256, SignatureFormat))
            throw new UpdateSecurityException("Description de mise à jour refusée : SIGNATURE INVALIDE.");

        // On ne renvoie que des bytes dont on sait qu'ils sont authentiques.
        return payload;
    }

    /// <summary>
    /// Vérifie d'abord la signature de la description de mise à jour du launcher, et seulement après la
    /// désérialise : on n'interprète jamais un contenu non authentifié.
    /// </summary>
    public static LauncherRelease ReadRelease(string json, IReadOnlyCollection<TrustedKey> trustedKeys)
    {
        // Signature failure throws before any byte of the payload is interpreted as a release.
        byte[] content = VerifyEnvelope(json, trustedKeys);
        LauncherRelease? release;
        try { release = JsonSerializer.Deserialize<LauncherRelease>(Encoding.UTF8.GetString(content), JsonDefaults.Options); }
        catch (JsonException e) { throw new UpdateSecurityException("Description de mise à jour illisible.", e); }

        if (release is null)
            throw new UpdateSecurityException("Description de mise à jour vide.");
        // Field checks run only after authentication, so a validation error never comes from
        // unsigned data.
        release.Validate();
        return release;
    }

    /// <summary>Empreinte stable d'une clé publique, utilisable pour cibler la bonne clé dans l'enveloppe.</summary>
    public static string ComputeKeyId(ReadOnlySpan<byte> subjectPublicKeyInfo)
        => Convert.ToHexString(SHA256.HashData(subjectPublicKeyInfo))[..16].ToLowerInvariant();

    /// <summary>Lit un paquet de clés au format PEM ("BEGIN PUBLIC KEY").</summary>
    public static IReadOnlyList<TrustedKey> ParsePublicKeys(string pemText)
    {
        var keys = new List<TrustedKey>();
        const string begin = "-----BEGIN PUBLIC KEY-----";
        const string end   = "-----END PUBLIC KEY-----";

        int start = 0;
        // Each loop resumes after the previous END marker, so several keys can be concatenated in
        // one file; text between blocks is ignored.
        while ((start = pemText.IndexOf(begin, start, StringComparison.Ordinal)) >= 0)
        {
            int stop = pemText.IndexOf(end, start, StringComparison.Ordinal);
            // A BEGIN marker with no matching END stops parsing; keys read before it are still
            // returned.
            if (stop < 0) break;

            string block = pemText[start..(stop + end.Length)];
            start = stop + end.Length;

            using var ecdsa = ECDsa.Create();
            ecdsa.ImportFromPem(block);
            // A 256-bit check also rejects other ECDSA curve sizes, keeping every trusted key
            // compatible with Algorithm.
            if (ecdsa.KeySize != 256)
                throw new CryptographicException("Clé publique refusée : une clé ECDSA P-256 est attendue.");

            // Re-exporting normalizes the key encoding so KeyId is computed from the same bytes
            // the signer uses.
            byte[] spki = ecdsa.ExportSubjectPublicKeyInfo();
            keys.Add(new TrustedKey(ComputeKeyId(spki), spki));
        }
        return keys;
    }

    /// <summary>Côté signature uniquement (outils de test, étape de publication). Le launcher ne signe jamais.</summary>
    public static string CreateEnvelope(byte[] payload, ECDsa privateKey)
    {
        // Enforced here so the signing side can never produce an envelope the launcher would
        // reject for key size.
        if (privateKey.KeySize != 256)
            throw new CryptographicException("Une clé ECDSA P-256 est attendue.");

        byte[] signature = privateKey.SignData(payload, HashAlgorithmName.SHA256, SignatureFormat);
        var envelope = new SignedEnvelope
        {
            KeyId     = ComputeKeyId(privateKey.ExportSubjectPublicKeyInfo()),
            Payload   = Convert.ToBase64String(payload),
            Signature = Convert.ToBase64String(signature),
        };
        // Format and Algorithm are left to SignedEnvelope's own defaults, which VerifyEnvelope
        // then requires to be 1 and Algorithm.
        return JsonSerializer.Serialize(envelope, JsonDefaults.Options);
    }
}
