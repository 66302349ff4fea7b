using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using GameLauncher.Contracts;
using GameLauncher.Contracts.Catalog;
using GameLauncher.Contracts.Changelog;
using GameLauncher.Contracts.Dtos;
using GameLauncher.Contracts.Feedback;
using GameLauncher.Contracts.Files;
using GameLauncher.Contracts.Maintenance;
using GameLauncher.Contracts.Publishing;
using GameLauncher.Contracts.Security;
using GameLauncher.Contracts.Signing;

namespace GameLauncher.ApiClient;

/// <summary>
/// Session d'administration avec un seul serveur : jeton de session, plus signature des
/// requêtes sensibles avant l'envoi.
/// </summary>
public sealed class AdminSession : IAsyncDisposable
{
    /// <summary>
    /// Délai d'envoi des blocs et lots d'objets : on doit laisser passer le temps du calcul
    /// des empreintes côté serveur. Sans ce relâchement, le délai global du client (100&#160;s)
    /// pouvait couper l'envoi.
    /// </summary>
    public static readonly TimeSpan UploadTimeout = TimeSpan.FromMinutes(3);

    readonly LauncherApiClient _client;
    readonly IAdminSigner _signer;
    readonly TimeSpan _clockOffset;
    string? _token;

    /// <summary>
    /// The session takes the token and identifiers from the login response. The clock offset is
    /// fixed for the session's whole life.
    /// </summary>
    internal AdminSession(
        LauncherApiClient client,
        IAdminSigner signer,
        string serverId,
        LoginResponse login,
        TimeSpan clockOffset)
    {
        _client = client;
        _signer = signer;
        _clockOffset = clockOffset;
        _token = login.Token;
        ServerId = serverId;
        SessionId = login.SessionId;
        Profile = login.Admin;
        ExpiresAt = login.ExpiresAt;
        IdleExpiresAt = login.IdleExpiresAt;
    }

    public string ServerId { get; }

    /// <summary>Décalage entre l'horloge locale et celle du serveur, mesuré à la
    /// connexion (positif si l'ordinateur retarde). Appliqué à toutes les signatures.</summary>
    public TimeSpan ClockOffset => _clockOffset;
    public string SessionId { get; }
    public AdminProfile Profile { get; private set; }
    public DateTimeOffset ExpiresAt { get; }
    public DateTimeOffset IdleExpiresAt { get; private set; }
    public bool IsOpen => _token is not null;
    public byte[] PublicKey => _signer.PublicKey;
    public string LocalFingerprint => AdminKeys.ComputeFingerprint(_signer.PublicKey);
    /// <summary>
    /// Permission names are compared ordinally, which is case-sensitive and culture-independent.
    /// </summary>
    public bool Has(string permission) =>
        Profile.Permissions.Contains(permission, StringComparer.Ordinal);

    public async Task<SessionInfo> RefreshAsync(CancellationToken ct = default)
    {
        // Refreshing updates the profile and the idle deadline. ExpiresAt is fixed at login and is
        // never refreshed.
        var info = await GetAsync<SessionInfo>("v1/auth/me", ct).ConfigureAwait(false);
        Profile = info.Admin;
        IdleExpiresAt = info.IdleExpiresAt;
        return info;
    }

    /// <summary>Ferme la session côté serveur. Sans effet si elle est déjà fermée.</summary>
    public async Task LogoutAsync(CancellationToken ct = default)
    {
        // Logout is idempotent. A second call, or a call after a 401 cleared the token, returns
        // without a request.
        if (_token is null) return;
        try
        {
            // The logout request is not signed, only authenticated by the token.
            await SendCoreAsync<NoContent>(HttpMethod.Post, ApiRoutes.Logout, null, false, ct)
                .ConfigureAwait(false);
        }
        catch (ApiException) { }
        finally
        {
            // The token is cleared even when the server call fails. API errors are swallowed, but
            // other exceptions still propagate after the token is cleared.
            _token = null;
        }
    }

    /// <summary>
    /// Disposing always attempts a logout, so an `await using` block closes the server session.
    /// </summary>
    public async ValueTask DisposeAsync() => await LogoutAsync().ConfigureAwait(false);

    // ----- Administrateurs (v1.3) -----

    public Task<List<AdminSummary>> ListAdminsAsync(CancellationToken ct = default) =>
        GetAsync<List<AdminSummary>>(ApiRoutes.Admins, ct);

    public Task<MyAccount> GetMyAccountAsync(CancellationToken ct = default) =>
        GetAsync<MyAccount>("v1/admins/me", ct);

    public Task<List<InvitationSummary>> ListInvitationsAsync(CancellationToken ct = default) =>
        GetAsync<List<InvitationSummary>>(ApiRoutes.Invitations, ct);

    public Task<InvitationCreated> CreateInvitationAsync(
        CreateInvitationRequest request, CancellationToken ct = default) =>
        SendSignedAsync<InvitationCreated>(HttpMethod.Post, ApiRoutes.Invitations, request, ct);

    public Task DeleteInvitationAsync(Guid invitationId, CancellationToken ct = default) =>
        SendSignedAsync<NoContent>(HttpMethod.Delete, ApiRoutes.Invitation(invitationId), null, ct);

    public Task<AdminSummary> ApproveKeyAsync(
        Guid adminId, string keyId, string fingerprint, CancellationToken ct = default) =>
        SendSignedAsync<AdminSummary>(HttpMethod.Post, ApiRoutes.KeyApprove(adminId, keyId),
            new ApproveKeyRequest { Fingerprint = fingerprint }, ct);

    public Task<AdminSummary> RevokeKeyAsync(Guid adminId, string keyId, CancellationToken ct = default) =>
        SendSignedAsync<AdminSummary>(
            HttpMethod.Post, ApiRoutes.KeyRevoke(adminId, keyId), null, ct);

    public Task<AdminSummary> ChangeRoleAsync(Guid adminId, string role, CancellationToken ct = default) =>
        SendSignedAsync<AdminSummary>(HttpMethod.Post, ApiRoutes.AdminRole(adminId),
            new ChangeRoleRequest { Role = role }, ct);

    public Task<AdminSummary> RevokeAdminAsync(Guid adminId, CancellationToken ct = default) =>
        SendSignedAsync<AdminSummary>(
            HttpMethod.Post, ApiRoutes.AdminRevoke(adminId), null, ct);

    // ----- Groupes et permissions (v1.4) -----

    /// <summary>
    /// Lecture des groupes et du catalogue des permissions.
    /// </summary>
    public Task<GroupsState> GetGroupsAsync(CancellationToken ct = default) =>
        GetAsync<GroupsState>(ApiRoutes.Groups, ct);

    /// <summary>Crée un groupe.</summary>
    public Task<GroupsState> CreateGroupAsync(
        GroupRequest request, CancellationToken ct = default) =>
        SendSignedAsync<GroupsState>(HttpMethod.Post, ApiRoutes.Groups, request, ct);

    /// <summary>
    /// Corrige un groupe.
    /// </summary>
    public Task<GroupsState> UpdateGroupAsync(
        string groupId, GroupRequest request, CancellationToken ct = default) =>
        SendSignedAsync<GroupsState>(HttpMethod.Put,
            ApiRoutes.Group(CheckGroupId(groupId)), request, ct);

    /// <summary>Supprime un groupe.</summary>
    public Task<GroupsState> DeleteGroupAsync(string groupId, CancellationToken ct = default) =>
        SendSignedAsync<GroupsState>(HttpMethod.Delete,
            ApiRoutes.Group(CheckGroupId(groupId)), null, ct);

    /// <summary>
    /// Déclare une permission personnalisée dans le catalogue des permissions.
    /// </summary>
    public Task<GroupsState> CreatePermissionAsync(
        CreatePermissionRequest request, CancellationToken ct = default) =>
        SendSignedAsync<GroupsState>(HttpMethod.Post, ApiRoutes.Permissions, request, ct);

    /// <summary>
    /// Retire une permission personnalisée du catalogue.
    /// </summary>
    public Task<GroupsState> DeletePermissionAsync(string name, CancellationToken ct = default) =>
        SendSignedAsync<GroupsState>(HttpMethod.Delete,
            ApiRoutes.Permission(AdminGroups.IsValidPermissionName(name)
                ? name : throw new ArgumentException($"Permission invalide : « {name} ».", nameof(name))), null, ct);

    /// <summary>
    /// Group ids are checked locally before the route is built, so malformed ids never reach a URL.
    /// </summary>
    static string CheckGroupId(string groupId) =>
        AdminGroups.IsValidGroupId(groupId) ? groupId
            : throw new ArgumentException($"Identifiant de groupe invalide : « {groupId} ».", nameof(groupId));

    // ----- Journal d'audit (v1.5) -----

    /// <summary>
    /// Une page du journal. Le curseur est opaque et se suit tel quel jusqu'à épuisement.
    /// </summary>
    public Task<AuditPage> GetAuditAsync(
        int limit = 50, string? cursor = null, DateTimeOffset? before = null,
        CancellationToken ct = default) =>
        GetAsync<AuditPage>(ApiRoutes.AuditPage(limit, cursor, before), ct);

    /// <summary>
    /// Trace l'export d'un filtre du journal. Requête signée.
    /// </summary>
    public Task RecordAuditExportAsync(AuditExportRequest request, CancellationToken ct = default) =>
        SendSignedAsync<NoContent>(HttpMethod.Post, ApiRoutes.AuditExport, request, ct);

    // ----- Contenu du dossier servi (v1.7.0) -----

    /// <summary>
    /// Lit un dossier du contenu servi par le serveur.
    /// </summary>
    public Task<ServerFolder> GetServerFolderAsync(string path, CancellationToken ct = default) =>
        GetAsync<ServerFolder>(ApiRoutes.FilesFolder(path), ct);

    /// <summary>
    /// Supprime le fichier au chemin et à la taille observés.
    /// </summary>
    public Task<ServerFileDeleteResult> DeleteServerFileAsync(
        string path, long size, CancellationToken ct = default) =>
        SendSignedAsync<ServerFileDeleteResult>(HttpMethod.Post, ApiRoutes.FilesDelete,
            new ServerFileDeleteRequest { Path = path, Size = size }, ct);

    // ----- Objets orphelins d'une release (v1.7.2) -----

    /// <summary>
    /// Apercu des objets orphelins de la release courante d'un jeu.
    /// </summary>
    public Task<ObjectsPrunePreview> GetObjectsPruneAsync(
        string gameId, CancellationToken ct = default) =>
        GetAsync<ObjectsPrunePreview>(ApiRoutes.ObjectsPrune(CheckGameId(gameId)), ct);

    /// <summary>
    /// Confirmation : supprime les fichiers encore orphelins de la release courante.
    /// <paramref name="manifestSha256"/> est l'empreinte de la release issue de l'apercu.
    /// </summary>
    public Task<ObjectsPruneResult> PruneObjectsAsync(
        string gameId, string manifestSha256, CancellationToken ct = default) =>
        SendSignedAsync<ObjectsPruneResult>(HttpMethod.Post, ApiRoutes.ObjectsPrune(CheckGameId(gameId)),
            new ObjectsPruneRequest { ManifestSha256 = manifestSha256 }, ct);

    // ----- Catalogue signé (v1.1) -----

    /// <summary>
    /// Lit l'état du catalogue : son contenu et sa révision.
    /// </summary>
    public Task<CatalogState> GetCatalogAsync(CancellationToken ct = default) =>
        GetAsync<CatalogState>(ApiRoutes.Catalog, ct);

    /// <summary>
    /// Publie un catalogue à partir de la révision <paramref name="baseRevision"/>. Requête signée.
    /// </summary>
    public Task<CatalogState> PublishCatalogAsync(
        CatalogDocument catalog, long baseRevision, CancellationToken ct = default) =>
        SendSignedAsync<CatalogState>(HttpMethod.Put, ApiRoutes.Catalog,
            new CatalogUpdateRequest { BaseRevision = baseRevision, Catalog = catalog }, ct);

    /// <summary>
    /// Dépose une image du catalogue du type indiqué.
    /// </summary>
    public Task<CatalogImageUploaded> UploadCatalogImageAsync(
        string kind, byte[] content, CancellationToken ct = default) =>
        SendSignedBytesAsync<CatalogImageUploaded>(HttpMethod.Put, ApiRoutes.CatalogImage(
            CatalogImages.IsValidKind(kind) ? kind
                : throw new ArgumentException($"Type d'image inconnu : « {kind} ».", nameof(kind))),
            content, "application/octet-stream", UploadTimeout, ct);

    public Task<ChangelogState> GetChangelogAsync(string gameId, CancellationToken ct = default) =>
        GetAsync<ChangelogState>(ApiRoutes.GameChangelog(CheckGameId(gameId)), ct);

    public Task<ChangelogState> SaveChangelogEntryAsync(
        string gameId, ChangelogEntry entry, string baseSha256, CancellationToken ct = default)
    {
        // Only versions that ChangelogLimits accepts as editable can be saved online. This check
        // runs locally before any signing or network call.
        if (!ChangelogLimits.IsEditableVersion(entry.Version))
            throw new ArgumentException(
                $"Version « {entry.Version} » non modifiable en ligne.", nameof(entry));
        // baseSha256 is the digest of the changelog as last read. It is sent along so the server
        // can detect a concurrent edit.
        return SendSignedAsync<ChangelogState>(HttpMethod.Put,
            ApiRoutes.GameChangelogEntry(CheckGameId(gameId), entry.Version),
            new ChangelogUpdateRequest { BaseSha256 = baseSha256, Entry = entry }, ct);
    }

    // ----- Publication sécurisée (v1.2) -----

    /// <summary>Ouvre une publication de release.</summary>
    public Task<PublicationState> StartPublicationAsync(
        string gameId, PublicationStartRequest request, CancellationToken ct = default) =>
        SendSignedAsync<PublicationState>(HttpMethod.Post,
            ApiRoutes.PublicationStart(CheckGameId(gameId)), request, ct);

    public Task<PublicationState> GetPublicationAsync(string id, CancellationToken ct = default) =>
        GetAsync<PublicationState>(ApiRoutes.Publication(CheckPublicationId(id)), ct);

    public Task CancelPublicationAsync(string id, CancellationToken ct = default) =>
        SendSignedAsync<NoContent>(HttpMethod.Delete,
            ApiRoutes.Publication(CheckPublicationId(id)), null, ct);

    /// <summary>Dépose un bloc du manifeste au décalage indiqué. Signé.</summary>
    public Task<ChunkResult> UploadManifestAsync(
        string id, long offset, byte[] data, CancellationToken ct = default) =>
        SendSignedBytesAsync<ChunkResult>(HttpMethod.Put, ApiRoutes.PublicationManifest(
            CheckPublicationId(id), offset), data, "application/octet-stream", UploadTimeout, ct);

    /// <summary>Dépose un bloc de l'archive de release. Signé.</summary>
    public Task<ChunkResult> UploadArchiveAsync(
        string id, long offset, byte[] data, CancellationToken ct = default) =>
        SendSignedBytesAsync<ChunkResult>(HttpMethod.Put, ApiRoutes.PublicationArchive(
            CheckPublicationId(id), offset), data, "application/octet-stream", UploadTimeout, ct);

    /// <summary>
    /// Dépose un bloc d'un objet, désigné par son empreinte SHA-256. Signé.
    /// </summary>
    public Task<ChunkResult> UploadObjectAsync(
        string id, string sha256, long offset, byte[] data, CancellationToken ct = default) =>
        SendSignedBytesAsync<ChunkResult>(HttpMethod.Put, ApiRoutes.PublicationObject(
            CheckPublicationId(id),
            PublishingLimits.IsValidSha256(sha256) ? sha256.ToLowerInvariant()
                : throw new ArgumentException("Empreinte invalide.", nameof(sha256)), offset),
            data, "application/octet-stream", UploadTimeout, ct);

    /// <summary>
    /// Dépose un lot d'objets en un aller-retour
    /// (<c>application/vnd.gamelauncher.objects</c>). Signé.
    /// </summary>
    public Task<ChunkResult> UploadObjectBatchAsync(
        string id, byte[] batch, CancellationToken ct = default) =>
        SendSignedBytesAsync<ChunkResult>(HttpMethod.Post, ApiRoutes.PublicationObjects(
            CheckPublicationId(id)), batch, "application/vnd.gamelauncher.objects", UploadTimeout, ct);

    /// <summary>
    /// Achève la publication. <paramref name="signature"/> est la signature du catalogue,
    /// envoyée seulement si elle est fournie.
    /// </summary>
    public Task<PublicationResult> CommitPublicationAsync(
        string id, ContentSignature? signature = null, CancellationToken ct = default) =>
        SendCoreAsync<PublicationResult>(HttpMethod.Post, ApiRoutes.PublicationCommit(
                CheckPublicationId(id)),
            signature is null ? null : JsonSerializer.SerializeToUtf8Bytes(
                new PublicationCommitRequest { Signature = signature }, ApiJson.Options),
            signed: true, ct, timeout: UploadTimeout);

    // ----- Signature de contenu (v1.7.0) -----

    /// <summary>
    /// Signe un contenu avec la clé de l'administrateur, horodaté à l'horloge du serveur
    /// comme chaque requête signée de la session.
    /// </summary>
    public async Task<ContentSignature> SignContentAsync(
        string kind, string id, string digest, CancellationToken ct = default)
    {
        // signedAt is truncated through ContentSigning, and that same truncated value is put both
        // into the signed message and into SignedAt. The verifier rebuilds the message from
        // SignedAt, so both must be identical.
        var signedAt = ContentSigning.Truncate(DateTimeOffset.UtcNow + _clockOffset);
        // The key id is part of the signed message, so a signature cannot be reassigned to another
        // key by editing KeyId.
        var message = ContentSigning.Message(kind, id, signedAt, _signer.KeyId, digest);
        var raw = await _signer.SignAsync(message, ct).ConfigureAwait(false);
        return new ContentSignature
        {
            KeyId = _signer.KeyId,
            SignedAt = signedAt,
            Value = Convert.ToBase64String(raw),
        };
    }

    // ----- Trousseau et signatures (v1.7.0) -----

    /// <summary>Lit l'état du trousseau et des signatures.</summary>
    public Task<SigningState> GetSigningStateAsync(CancellationToken ct = default) =>
        GetAsync<SigningState>(ApiRoutes.Signing, ct);

    /// <summary>
    /// Publie le trousseau. Requête signée.
    /// </summary>
    public Task<KeyringDocument> PublishKeyringAsync(
        KeyringDocument keyring, CancellationToken ct = default) =>
        SendSignedAsync<KeyringDocument>(
            HttpMethod.Put, ApiRoutes.Keyring, keyring, ct);

    /// <summary>Lit la signature du manifeste en ligne d'un jeu.</summary>
    public Task<ManifestSignatureState> GetManifestSignatureAsync(
        string gameId, CancellationToken ct = default) =>
        GetAsync<ManifestSignatureState>(ApiRoutes.ManifestSignature(CheckGameId(gameId)), ct);

    /// <summary>
    /// (Re)signe et publie la signature d'un manifeste deja servi.
    /// </summary>
    public Task<ManifestSignatureState> SignOnlineManifestAsync(
        string gameId, ManifestSignRequest request, CancellationToken ct = default) =>
        SendSignedAsync<ManifestSignatureState>(HttpMethod.Post,
            ApiRoutes.ManifestSignature(CheckGameId(gameId)), request, ct);

    // ----- Retours joueurs : panorama et journal (v1.7.1) -----

    public Task<FeedbackOverview> GetFeedbackOverviewAsync(CancellationToken ct = default) =>
        GetAsync<FeedbackOverview>(ApiRoutes.FeedbackOverview, ct);

    public Task<FeedbackPage> GetFeedbackPageAsync(
        string gameId, string? kind = null, string? status = null,
        string? cursor = null, int limit = 100,
        CancellationToken ct = default) =>
        GetAsync<FeedbackPage>(ApiRoutes.GameFeedback(
            CheckGameId(gameId), kind, status, cursor, limit), ct);

    public Task<FeedbackDetail> GetFeedbackAsync(
        string gameId, string id, CancellationToken ct = default) =>
        GetAsync<FeedbackDetail>(ApiRoutes.GameFeedbackItem(
            CheckGameId(gameId), CheckFeedbackId(id)), ct);

    public Task<FeedbackDetail> UpdateFeedbackAsync(
        string gameId, string id, long revision, string status, string adminNote,
        CancellationToken ct = default) =>
        SendSignedAsync<FeedbackDetail>(HttpMethod.Put,
            ApiRoutes.GameFeedbackItem(CheckGameId(gameId), CheckFeedbackId(id)),
            new FeedbackUpdateRequest
            {
                Revision = revision, Status = status, AdminNote = adminNote,
            }, ct);

    public Task DeleteFeedbackAsync(
        string gameId, string id, CancellationToken ct = default) =>
        SendSignedAsync<NoContent>(HttpMethod.Delete,
            ApiRoutes.GameFeedbackItem(CheckGameId(gameId), CheckFeedbackId(id)), null, ct);

    /// <summary>
    /// Feedback ids are validated locally. The message does not echo the value.
    /// </summary>
    static string CheckFeedbackId(string id) =>
        FeedbackRules.IsValidId(id) ? id
            : throw new ArgumentException("Identifiant de demande invalide.", nameof(id));

    // ----- Formulaires dynamiques signes (v1.7.2) -----

    /// <summary>Lit le formulaire courant et sa revision.</summary>
    public Task<FeedbackFormsState> GetFeedbackFormsAsync(CancellationToken ct = default) =>
        GetAsync<FeedbackFormsState>(ApiRoutes.FeedbackForms, ct);

    /// <summary>
    /// Valide, signe puis publie les formulaires dynamiques.
    /// </summary>
    public async Task<FeedbackFormsState> PublishFeedbackFormsAsync(
        IReadOnlyList<FeedbackForm> forms, long baseRevision, CancellationToken ct = default)
    {
        // The published document always carries the next revision (baseRevision + 1), while
        // baseRevision itself travels in the request for the server's concurrency check. For
        // example, publishing on top of revision 7 sends BaseRevision 7 with a document at
        // revision 8.
        var document = new FeedbackFormsDocument
        {
            Revision = baseRevision + 1, Forms = [.. forms],
        };
        // Validation runs before signing, so an invalid document is never signed. Only the first
        // five errors are kept in the exception message.
        var errors = new List<string>();
        if (!FeedbackFormRules.Validate(document, errors))
            throw new ArgumentException(string.Join(" ", errors.Take(5)), nameof(forms));
        // The digest covers the document without its Signature, since the signature is attached
        // afterwards with a `with` copy. Changing any field after this call would invalidate the
        // signature.
        var signature = await SignContentAsync(
            "feedback-forms", "feedback-forms",
            FeedbackFormRules.Digest(document), ct).ConfigureAwait(false);
        // The request itself is also signed with the session key, separately from the content
        // signature inside the document.
        return await SendSignedAsync<FeedbackFormsState>(HttpMethod.Put, ApiRoutes.FeedbackForms,
            new FeedbackFormsPublishRequest
            {
                BaseRevision = baseRevision, Document = document with { Signature = signature },
            }, ct).ConfigureAwait(false);
    }

    // ----- Maintenance planifiee (v1.8.0) -----

    /// <summary>Lit l'etat de la maintenance et sa revision.</summary>
    public Task<MaintenanceState> GetMaintenanceAsync(CancellationToken ct = default) =>
        GetAsync<MaintenanceState>(ApiRoutes.Maintenance, ct);

    /// <summary>
    /// Valide, signe puis publie l'etat de maintenance.
    /// </summary>
    public async Task<MaintenanceState> PublishMaintenanceAsync(
        bool enabled, string? message, DateTimeOffset? since, long baseRevision,
        CancellationToken ct = default)
    {
        // When maintenance is disabled, Message and Since are forced to null whatever was passed.
        // When it is enabled and no start is given, Since defaults to the current server-clock
        // time, truncated like content signatures.
        var document = new MaintenanceDocument
        {
            Revision = baseRevision + 1, Enabled = enabled,
            Message = enabled ? message : null,
            Since = enabled ? since ?? ContentSigning.Truncate(DateTimeOffset.UtcNow + _clockOffset)
                            : null,
        };
        // Validation runs before signing, with the same reasoning as for feedback forms. The
        // exception is attributed to the message parameter.
        var errors = new List<string>();
        if (!MaintenanceRules.Validate(document, errors, null))
            throw new ArgumentException(string.Join(" ", errors.Take(5)), nameof(message));
        // The signature covers the digest of the document built above, with Signature still unset.
        var signature = await SignContentAsync(
            "maintenance", "maintenance",
            MaintenanceRules.Digest(document), ct).ConfigureAwait(false);
        return await SendSignedAsync<MaintenanceState>(HttpMethod.Put, ApiRoutes.Maintenance,
            new MaintenancePublishRequest
            {
                BaseRevision = baseRevision, Document = document with { Signature = signature },
            }, ct).ConfigureAwait(false);
    }

    /// <summary>Télécharge la pièce jointe <paramref name="index"/> d'une demande.</summary>
    public Task<byte[]> GetFeedbackAttachmentAsync(
        string gameId, string id, int index, CancellationToken ct = default) =>
        SendCoreAsync<byte[]>(HttpMethod.Get, ApiRoutes.GameFeedbackAttachment(
                CheckGameId(gameId), CheckFeedbackId(id), index),
            null, signed: false, ct, maxResponseBytes: 4 * 1024 * 1024);

    /// <summary>
    /// Publication ids are validated locally. The message does not echo the value.
    /// </summary>
    static string CheckPublicationId(string id) =>
        PublishingLimits.IsValidPublicationId(id) ? id
            : throw new ArgumentException("Identifiant de publication invalide.", nameof(id));

    /// <summary>
    /// Game ids are validated before use in any route, with the invalid value included in the
    /// message.
    /// </summary>
    static string CheckGameId(string gameId) =>
        CatalogRules.IsValidGameId(gameId) ? gameId
            : throw new ArgumentException($"Identifiant de jeu invalide : « {gameId} ».", nameof(gameId));

    /// <summary>
    /// GET requests are never signed, only authenticated by the bearer token.
    /// </summary>
    public Task<T> GetAsync<T>(string route, CancellationToken ct = default) =>
        SendCoreAsync<T>(HttpMethod.Get, route, null, signed: false, ct);

    /// <summary>
    /// Null bodies stay null rather than being serialized as JSON "null", so the signed message
    /// uses empty bytes.
    /// </summary>
    public Task<T> SendSignedAsync<T>(
        HttpMethod method, string route, object? body, CancellationToken ct = default) =>
        SendCoreAsync<T>(method, route,
            body is null ? null : LauncherApiClient.Serialize(body), signed: true, ct);

    public Task<T> SendSignedBytesAsync<T>(
        HttpMethod method, string route, byte[]? body, string contentType,
        TimeSpan timeout, CancellationToken ct = default) =>
        SendCoreAsync<T>(method, route, body, signed: true, ct, contentType, timeout);

    /// <summary>
    /// Responses are capped at 1 MiB by default. Callers pass a larger cap, such as 4 MiB for
    /// attachments, and a longer timeout for uploads.
    /// </summary>
    async Task<T> SendCoreAsync<T>(
        HttpMethod method, string route, byte[]? body, bool signed, CancellationToken ct,
        string contentType = "application/json", TimeSpan? timeout = null,
        long maxResponseBytes = 1024 * 1024)
    {
        // Every request, signed or not, needs the bearer token. Once it is null, through logout or
        // a 401 "unauthorized" reply, every call fails here with a local 401 and never reaches the
        // network, so the caller has to open a new session.
        var token = _token
            ?? throw new ApiException(401, "unauthorized", "Session fermée : reconnectez-vous.");

        (long Timestamp, string Nonce, byte[] Value)? signature = null;
        if (signed)
        {
            // The timestamp uses the server's clock: local UTC plus the offset measured at login.
            // For example, if the computer runs 30 s behind, the offset is +30 s and 12:00:00
            // local is signed as 12:00:30. Without the offset, a drifting computer would send
            // timestamps the server may reject as outside its window.
            var signedAt = (DateTimeOffset.UtcNow + _clockOffset).ToUnixTimeSeconds();
            // A fresh random 16-byte nonce for each request, base64url-encoded. Two requests
            // signed in the same second therefore still produce different messages.
            var nonce = Base64Url.Encode(RandomNumberGenerator.GetBytes(16));
            // The path and query are taken from the route as resolved by the client, so they match
            // the URL that is actually sent. Signing the raw route string could differ from what
            // the server sees after resolution.
            var pathAndQuery = _client.Resolve(route).PathAndQuery;
            // The signed message binds origin, server, session, method, path and query, body,
            // timestamp and nonce. A signature therefore cannot be replayed against another
            // server, session, route or payload. A missing body is signed as empty bytes, so "no
            // body" and "empty body" sign the same.
            var message = SignedMessages.Request(
                _client.Origin, ServerId, SessionId, method.Method,
                pathAndQuery, body ?? [], signedAt, nonce);
            // Signing happens before the try block. A signer failure or cancellation therefore
            // never passes through the 401 handler and leaves the token untouched.
            var value = await _signer.SignAsync(message, ct).ConfigureAwait(false);
            signature = (signedAt, nonce, value);
        }

        try
        {
            // The body sent is the same byte array that was signed. Re-serializing here would risk
            // a byte-level mismatch with the signature.
            return await _client.SendAsync<T>(method, route, body, request =>
            {
                request.Headers.Authorization =
                    new AuthenticationHeaderValue("Bearer", token);
                // Unsigned requests carry only the bearer header. The three X-GL headers appear
                // together or not at all.
                if (signature is not null)
                {
                    // The timestamp is formatted with the invariant culture so the header holds
                    // plain ASCII digits whatever the machine's locale.
                    request.Headers.Add("X-GL-Timestamp", signature.Value.Timestamp
                        .ToString(System.Globalization.CultureInfo.InvariantCulture));
                    request.Headers.Add("X-GL-Nonce", signature.Value.Nonce);
                    request.Headers.Add("X-GL-Signature",
                        Convert.ToBase64String(signature.Value.Value));
                }
            }, ct, contentType, timeout, maxResponseBytes).ConfigureAwait(false);
        }
        catch (ApiException ex) when (ex.IsUnauthorized && ex.Code == "unauthorized")
        {
            // Le jeton a expiré ou a été révoqué : la session n'est plus utilisable.
            _token = null;
            // Only a 401 with code "unauthorized" closes the session. Other 401 codes and every
            // other error leave the token in place, so the caller may retry.
            throw;
        }
    }
}
