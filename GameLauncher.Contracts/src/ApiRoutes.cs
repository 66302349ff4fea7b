/*
 * Builds the relative request paths for the API. Fixed routes are plain constants. The methods
 * insert identifiers through E, which percent-escapes text, and through N, which writes numbers in
 * invariant culture. Guid values use their hyphenated D form. Optional query parameters are
 * appended only when present, the first after "?" and the rest after "&".
 */
using System.Globalization;

namespace GameLauncher.Contracts;

/// <summary>
/// Routes de l'API, relatives à son adresse de base (sans « / » de tête). Chaque segment et chaque
/// valeur de paramètre passe par <see cref="Uri.EscapeDataString"/> : le chemin signé d'une requête
/// est ainsi le même des deux côtés.
/// </summary>
public static class ApiRoutes
{
    /// <summary>
    /// These fixed routes hold only lowercase letters, digits and slashes, so they are sent without
    /// escaping.
    /// </summary>
    public const string Logout = "v1/auth/logout";
    public const string Admins = "v1/admins";
    public const string Invitations = "v1/invitations";
    public const string Groups = "v1/groups";
    public const string Permissions = "v1/permissions";
    public const string AuditExport = "v1/audit/export";
    public const string FilesDelete = "v1/files/delete";
    public const string Catalog = "v1/catalog";
    public const string Signing = "v1/signing";
    public const string Keyring = "v1/signing/keyring";
    public const string FeedbackOverview = "v1/feedback/overview";
    public const string FeedbackForms = "v1/feedback/forms";
    public const string Maintenance = "v1/maintenance";

    /// <summary>
    /// The D format gives 32 hex digits in 8-4-4-4-12 groups joined by hyphens. None of these
    /// characters needs escaping, so the Guid goes into the path as is.
    /// </summary>
    public static string Invitation(Guid id) => $"v1/invitations/{id:D}";
    /// <summary>
    /// The key id is escaped, so a "/" inside it becomes %2F and cannot add a path segment.
    /// </summary>
    public static string KeyApprove(Guid adminId, string keyId) => $"v1/admins/{adminId:D}/keys/{E(keyId)}/approve";
    public static string KeyRevoke(Guid adminId, string keyId) => $"v1/admins/{adminId:D}/keys/{E(keyId)}/revoke";
    public static string AdminRole(Guid adminId) => $"v1/admins/{adminId:D}/role";
    public static string AdminRevoke(Guid adminId) => $"v1/admins/{adminId:D}/revoke";
    public static string Group(string groupId) => $"v1/groups/{E(groupId)}";
    public static string Permission(string name) => $"v1/permissions/{E(name)}";

    /// <summary>Page du journal d'audit ; <paramref name="before"/> est écrit en UTC à la seconde.</summary>
    public static string AuditPage(int limit, string? cursor, DateTimeOffset? before)
        => $"v1/audit?limit={N(limit)}"
           + (string.IsNullOrEmpty(cursor) ? "" : "&cursor=" + E(cursor))
           + (before is { } b
               ? "&before=" + E(b.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture))
               : "");

    /// <summary>Dossier du site public ; la racine n'a pas de paramètre.</summary>
    public static string FilesFolder(string path) => string.IsNullOrEmpty(path) ? "v1/files" : "v1/files?path=" + E(path);
    public static string ObjectsPrune(string gameId) => $"v1/games/{E(gameId)}/objects/prune";
    public static string CatalogImage(string kind) => $"v1/catalog/images/{E(kind)}";
    public static string GameChangelog(string gameId) => $"v1/games/{E(gameId)}/changelog";
    /// <summary>
    /// The game id and the version are escaped as separate segments, so a version "1.0 beta"
    /// becomes "1.0%20beta".
    /// </summary>
    public static string GameChangelogEntry(string gameId, string version) => $"v1/games/{E(gameId)}/changelog/{E(version)}";
    public static string PublicationStart(string gameId) => $"v1/games/{E(gameId)}/publications";
    public static string Publication(string id) => $"v1/publications/{E(id)}";
    /// <summary>
    /// The offset passes through N, so 1048576 is written "1048576" with no group separator,
    /// whatever the current culture.
    /// </summary>
    public static string PublicationManifest(string id, long offset) => $"v1/publications/{E(id)}/manifest?offset={N(offset)}";
    public static string PublicationArchive(string id, long offset) => $"v1/publications/{E(id)}/archive?offset={N(offset)}";
    /// <summary>
    /// The digest is escaped like any other segment, and a lowercase hex string comes out
    /// unchanged.
    /// </summary>
    public static string PublicationObject(string id, string sha256, long offset)
        => $"v1/publications/{E(id)}/objects/{E(sha256)}?offset={N(offset)}";
    public static string PublicationObjects(string id) => $"v1/publications/{E(id)}/objects/batch";
    public static string PublicationCommit(string id) => $"v1/publications/{E(id)}/commit";
    public static string ManifestSignature(string gameId) => $"v1/games/{E(gameId)}/manifest/signature";

    /// <summary>Demandes d'un jeu ; un filtre nul n'apparaît pas dans la requête.</summary>
    public static string GameFeedback(string gameId, string? kind, string? status, string? cursor, int limit)
        => $"v1/games/{E(gameId)}/feedback?limit={N(limit)}"
           + (kind is null ? "" : "&kind=" + E(kind))
           + (status is null ? "" : "&status=" + E(status))
           + (cursor is null ? "" : "&cursor=" + E(cursor));
    public static string GameFeedbackItem(string gameId, string id) => $"v1/games/{E(gameId)}/feedback/{E(id)}";
    /// <summary>
    /// The index is widened from int to long and written through N.
    /// </summary>
    public static string GameFeedbackAttachment(string gameId, string id, int index)
        => $"v1/games/{E(gameId)}/feedback/{E(id)}/attachments/{N(index)}";

    /// <summary>Dépôt d'une capture après l'envoi d'une demande (PUT, en-tête X-GL-Feedback-Upload).</summary>
    public static string FeedbackAttachment(int index) => $"v1/feedback/attachments/{N(index)}";

    /// <summary>
    /// Uri.EscapeDataString leaves only unreserved characters untouched (letters, digits, "-", "_",
    /// ".", "~"), so "a/b?c" becomes "a%2Fb%3Fc".
    /// </summary>
    private static string E(string value) => Uri.EscapeDataString(value);
    /// <summary>
    /// Invariant culture keeps the digits and the minus sign the same on every machine.
    /// </summary>
    private static string N(long value) => value.ToString(CultureInfo.InvariantCulture);
}
