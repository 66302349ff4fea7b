using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace GameLauncher.Contracts.Security;

/// <summary>
/// Messages canoniques signés par les frontends d'administration.
///
/// Ils sont strictement alignés sur le gestionnaire de serveur : mêmes en-têtes, mêmes champs,
/// même ordre et même encodage UTF-8. Un changement ici casse toutes les signatures déjà émises ;
/// il faut obligatoirement un en-tête version 2.
/// </summary>
public static class SignedMessages
{
    /// <summary>
    /// Each message type has its own header, so a signature over one kind of message can never be
    /// replayed as another kind with the same fields.
    /// </summary>
    public const string LoginHeader      = "GameLauncher/Admin/Login/v1";
    public const string EnrollmentHeader = "GameLauncher/Admin/Enrollment/v1";
    public const string RequestHeader    = "GameLauncher/Admin/Request/v1";
    public const string ContentHeader    = "GameLauncher/Content/v1";
    public const string KeyringHeader    = "GameLauncher/Keyring/v1";

    /// <summary>Réponse au défi de connexion reçu d'un serveur.</summary>
    public static byte[] Login(string origin, string serverId, string challengeId, string nonce, string keyId)
        => Build(LoginHeader,
            ("origin", origin), ("server", serverId), ("challenge", challengeId),
            ("nonce", nonce), ("key", keyId));

    /// <summary>
    /// Invitation remise hors connexion. Le code lui-même n'apparaît jamais : seule son empreinte
    /// <see cref="HashInvitationCode"/> est signée.
    /// </summary>
    public static byte[] Enrollment(string origin, string serverId, string invitationCodeHash, string keyId)
        => Build(EnrollmentHeader,
            ("origin", origin), ("server", serverId), ("invitation", invitationCodeHash),
            ("key", keyId));

    /// <summary>
    /// Requête HTTP signée. Le corps est uniquement représenté par son SHA-256 ;
    /// <paramref name="pathAndQuery"/> est la requête exactement telle qu'envoyée ;
    /// <paramref name="method"/> est normalisée en majuscules, comme le gestionnaire.
    /// </summary>
    public static byte[] Request(
        string origin, string serverId, string sessionId,
        string method, string pathAndQuery, ReadOnlySpan<byte> body,
        long timestamp, string nonce)
        => Build(RequestHeader,
            ("origin", origin), ("server", serverId), ("session", sessionId),
            ("method", method.ToUpperInvariant()), ("path", pathAndQuery),
            ("body-sha256", Convert.ToHexString(SHA256.HashData(body)).ToLowerInvariant()),
            ("timestamp", timestamp.ToString(CultureInfo.InvariantCulture)), ("nonce", nonce));

    /// <summary>
    /// <paramref name="kind"/> : <c>server</c>, <c>launcher</c> ou <c>mod</c> ;
    /// <paramref name="id"/> : gameId ou modId ;
    /// <paramref name="digest"/> : SHA-256 du JSON signé.
    /// </summary>
    public static byte[] Content(string kind, string id, long signedAt, string keyId, string digest)
        => Build(ContentHeader,
            ("kind", kind), ("id", id), ("signed-at", signedAt.ToString(CultureInfo.InvariantCulture)),
            ("key", keyId), ("digest", digest));

    /// <summary>
    /// The root key id and the digest are the only signed fields; any other keyring data must
    /// already be covered by the digest.
    /// </summary>
    public static byte[] Keyring(string rootKeyId, string digest)
        => Build(KeyringHeader, ("root", rootKeyId), ("digest", digest));

    /// <summary>
    /// Empreinte du code d'invitation : le code brut ne doit jamais transiter.
    /// <paramref name="normalizedCode"/> est déjà normalisé par l'appelant (majuscules sans
    /// espaces ni tirets).
    /// </summary>
    public static string HashInvitationCode(string normalizedCode)
        => Convert.ToHexString(
            SHA256.HashData(Encoding.UTF8.GetBytes("GameLauncher/Admin/Invitation/v1\n" + normalizedCode)))
            .ToLowerInvariant();

    /// <summary>
    /// Origine canonique d'un serveur de gestion : schéma, hôte et port, sans chemin, en minuscules.
    /// </summary>
    public static string NormalizeOrigin(Uri uri) => uri.GetLeftPart(UriPartial.Authority).TrimEnd('/').ToLowerInvariant();

    /// <summary>
    /// Layout is the header line, then one "name:value" line per field in call order, each ending
    /// with a newline, then UTF-8; for example "GameLauncher/Keyring/v1\nroot:k1\ndigest:ab\n".
    /// </summary>
    private static byte[] Build(string header, params (string name, string value)[] fields)
    {
        // Field order comes from the caller's argument list, so reordering arguments in one of the
        // builders changes every signature.
        var sb = new StringBuilder(header).Append('\n');
        foreach ((string name, string value) in fields)
        {
            // Un retour à la ligne dans une valeur permettrait de forger un champ supplémentaire.
            if (value is null || value.IndexOfAny(['\n', '\r']) >= 0 || value.Length > 2048)
                throw new ArgumentException($"Valeur invalide pour le champ signé « {name} ».");
            // A colon inside a value is allowed, because the name always comes first and names are
            // fixed by the builders.
            sb.Append(name).Append(':').Append(value).Append('\n');
        }
        return Encoding.UTF8.GetBytes(sb.ToString());
    }
}
