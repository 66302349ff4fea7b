using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace GameLauncher.Contracts.Security;

/// <summary>
/// Clés ECDSA P-256 des administrateurs et du trousseau : identifiant, empreinte affichée,
/// signature et vérification. Les clés publiques circulent en SubjectPublicKeyInfo (DER) ; les
/// signatures sont au format IEEE P1363 (r‖s, 64 octets) sur SHA-256, comme la mise à jour du
/// launcher.
/// </summary>
public static partial class AdminKeys
{
    /// <summary>Taille d'une signature P-256 au format r‖s.</summary>
    public const int SignatureLength = 64;

    /// <summary>Nombre de caractères de l'empreinte, hors tirets.</summary>
    public const int FingerprintLength = 20;

    private const DSASignatureFormat SignatureFormat = DSASignatureFormat.IeeeP1363FixedFieldConcatenation;
    private const string P256Oid = "1.2.840.10045.3.1.7";
    private const string Base32Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";

    [GeneratedRegex(@"\A[0-9a-f]{16}\z")]
    private static partial Regex KeyIdRegex();

    /// <summary>
    /// Identifiant d'une clé : les 16 premiers caractères hexadécimaux (minuscules) du SHA-256 de
    /// sa clé publique, la même règle que les clés racine de la mise à jour du launcher.
    /// </summary>
    public static string ComputeKeyId(ReadOnlySpan<byte> spki)
        => Convert.ToHexString(SHA256.HashData(spki))[..16].ToLowerInvariant();

    public static bool IsValidKeyId(string? keyId) => keyId is not null && KeyIdRegex().IsMatch(keyId);

    /// <summary>
    /// Lit une clé publique en Base64 (SPKI) et la renvoie réencodée. Seule une clé ECDSA P-256
    /// est acceptée.
    /// </summary>
    /// <exception cref="CryptographicException">Base64 invalide, clé illisible ou d'un autre type.</exception>
    public static byte[] ParsePublicKey(string base64Spki)
    {
        byte[] bytes;
        try { bytes = Convert.FromBase64String(base64Spki); }
        catch (FormatException e) { throw new CryptographicException("Clé publique : Base64 invalide.", e); }

        using var ecdsa = ECDsa.Create();
        ecdsa.ImportSubjectPublicKeyInfo(bytes, out int read);
        if (read != bytes.Length || !IsP256(ecdsa.ExportParameters(false).Curve))
            throw new CryptographicException("Clé publique refusée : une clé ECDSA P-256 est attendue.");
        return ecdsa.ExportSubjectPublicKeyInfo();
    }

    // Windows (CNG) peut ne donner que le nom de la courbe, OpenSSL donne son OID.
    private static bool IsP256(ECCurve curve)
        => curve.IsNamed && (curve.Oid.Value == P256Oid || curve.Oid.FriendlyName is "nistP256" or "ECDSA_P256" or "prime256v1");

    /// <summary>Signe un message (SHA-256, r‖s).</summary>
    public static byte[] Sign(ECDsa key, byte[] message)
        => key.SignData(message, HashAlgorithmName.SHA256, SignatureFormat);

    /// <summary>Vrai si la signature r‖s du message correspond à la clé ; faux aussi pour une clé illisible.</summary>
    public static bool Verify(ReadOnlySpan<byte> spki, byte[] message, byte[] signature)
    {
        if (signature.Length != SignatureLength)
            return false;
        try
        {
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(spki, out _);
            return ecdsa.VerifyData(message, signature, HashAlgorithmName.SHA256, SignatureFormat);
        }
        catch (CryptographicException)
        {
            return false;
        }
    }

    /// <summary>Octets d'une signature en Base64 ; null si ce n'est pas du Base64 de 64 octets.</summary>
    public static byte[]? DecodeSignature(string? base64)
    {
        if (string.IsNullOrEmpty(base64))
            return null;
        var buffer = new byte[(base64.Length * 3 + 3) / 4];
        return Convert.TryFromBase64String(base64, buffer, out int written) && written == SignatureLength
            ? buffer[..written]
            : null;
    }

    /// <summary>
    /// Empreinte à recopier pour approuver un appareil : SHA-256 de la clé publique en Base32
    /// (RFC 4648), 20 premiers caractères, en 5 groupes de 4 séparés par « - ».
    /// </summary>
    public static string ComputeFingerprint(ReadOnlySpan<byte> spki)
    {
        Span<byte> hash = stackalloc byte[32];
        SHA256.HashData(spki, hash);
        var sb = new StringBuilder(FingerprintLength + 4);
        int buffer = 0, bits = 0, count = 0;
        foreach (byte value in hash)
        {
            buffer = (buffer << 8) | value;
            bits += 8;
            while (bits >= 5 && count < FingerprintLength)
            {
                if (count > 0 && count % 4 == 0) sb.Append('-');
                sb.Append(Base32Alphabet[(buffer >> (bits - 5)) & 31]);
                bits -= 5;
                count++;
            }
            if (count == FingerprintLength) break;
        }
        return sb.ToString();
    }

    /// <summary>
    /// Forme canonique d'une empreinte saisie : majuscules, sans espaces ni tirets. Null si elle
    /// n'a pas exactement 20 caractères de l'alphabet Base32.
    /// </summary>
    public static string? NormalizeFingerprint(string? typed)
    {
        if (string.IsNullOrWhiteSpace(typed) || typed.Length > 64)
            return null;
        var sb = new StringBuilder(FingerprintLength);
        foreach (char c in typed)
        {
            if (c is ' ' or '-') continue;
            char upper = char.ToUpperInvariant(c);
            if (Base32Alphabet.IndexOf(upper) < 0) return null;
            sb.Append(upper);
        }
        return sb.Length == FingerprintLength ? sb.ToString() : null;
    }

    /// <summary>Clé publique au format PEM (« BEGIN PUBLIC KEY »), pour le fichier .pub.</summary>
    public static string ToPem(byte[] spki) => new string(PemEncoding.Write("PUBLIC KEY", spki)) + "\n";
}
