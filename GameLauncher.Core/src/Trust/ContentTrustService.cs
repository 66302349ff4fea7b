using System.Text.Json;
using GameLauncher.Contracts;
using GameLauncher.Contracts.Catalog;
using GameLauncher.Contracts.Feedback;
using GameLauncher.Contracts.Maintenance;
using GameLauncher.Contracts.Signing;
using GameLauncher.Core.Models;
using GameLauncher.Core.Utils;

namespace GameLauncher.Core.Trust;

/// <summary>
/// Vérifie l'authenticité du contenu fourni par le serveur (manifests, catalogue,
/// formulaires, mode maintenance) à l'aide du trousseau de clés de signature.
///
/// Le trousseau est vérifié contre les clés racine passées au constructeur. Le trousseau
/// vérifié est gardé dans l'état local, qui sert aussi à vérifier le contenu en cache.
/// </summary>
public sealed partial class ContentTrustService
{
    /// <summary>
    /// The timeout applies to each keyring download started by FetchKeyringAsync.
    /// </summary>
    private static readonly TimeSpan FetchTimeout = TimeSpan.FromSeconds(20);
    public static readonly TimeSpan RetryDelay = TimeSpan.FromMinutes(1);
    /// <summary>
    /// Délai minimal entre deux téléchargements du trousseau demandés parce qu'une
    /// signature annonce une clé que le trousseau n'attribue pas à ce type de contenu.
    /// </summary>
    public static readonly TimeSpan KeyChangeRetryDelay = TimeSpan.FromMinutes(1);
    /// <summary>
    /// Au-delà de ce délai depuis la dernière tentative, le trousseau est retéléchargé
    /// à la vérification suivante.
    /// </summary>
    public static readonly TimeSpan KeyringMaxAge = TimeSpan.FromMinutes(30);
    /// <summary>
    /// A signature may claim a date up to one day in the future; a later date is clamped before it
    /// is stored, so a far-future date cannot block all later content.
    /// </summary>
    private static readonly TimeSpan MaxFutureSignedAt = TimeSpan.FromDays(1);
    /// <summary>
    /// A state file larger than 120 KiB is ignored and rebuilt empty rather than parsed.
    /// </summary>
    private const long MaxStateBytes = 120 * 1024;

    private readonly Func<Uri, long, CancellationToken, Task<byte[]>> _download;
    private readonly Uri? _keyringUrl;
    private readonly IReadOnlyList<(string KeyId, byte[] PublicKey)> _rootKeys;
    private readonly TimeProvider _time;
    private readonly object _lock = new();
    // Un seul téléchargement du trousseau à la fois, partagé entre les appelants (voir
    // GetKeyringAsync) ; chacun n'attend qu'avec son propre jeton d'annulation (WaitAsync).
    private Task<KeyringDocument?>? _keyringTask;
    /// <summary>
    /// True once a keyring has actually been obtained; while false, a completed failed fetch is
    /// retried after RetryDelay.
    /// </summary>
    private bool _keyringFetched;
    /// <summary>
    /// Set when a download starts, not when it ends, so every retry delay counts from the start of
    /// the previous attempt.
    /// </summary>
    private DateTimeOffset _lastAttempt;
    private TrustState? _state;

    public ContentTrustService(Func<Uri, long, CancellationToken, Task<byte[]>> download, string dataDirectory,
        Uri? keyringUrl, IReadOnlyList<(string KeyId, byte[] PublicKey)> rootKeys,
        ContentSigningMode mode, long minKeyringSequence = 0, TimeProvider? time = null)
    {
        _download = download;
        _time = time ?? TimeProvider.System;
        _keyringUrl = keyringUrl;
        _rootKeys = rootKeys;
        Mode = mode;
        // Negative bounds are raised to 0, which accepts any keyring sequence.
        MinKeyringSequence = Math.Max(0, minKeyringSequence);
        StatePath = Path.Combine(dataDirectory, "trust", "content-trust.json");
    }

    public ContentSigningMode Mode { get; }

    /// <summary>
    /// Révision minimale acceptée du trousseau, appliquée aussi au trousseau en cache.
    /// 0 = aucune borne.
    /// </summary>
    public long MinKeyringSequence { get; }
    public string StatePath { get; }

    // Plusieurs vérifications peuvent se chevaucher : le trousseau téléchargé est donc
    // partagé comme une tâche unique ; en cas d'échec il est retenté après RetryDelay
    // (KeyChangeRetryDelay quand une signature annonce une clé inconnue du trousseau).
    public Task<KeyringDocument?> GetKeyringAsync(CancellationToken ct = default) =>
        GetKeyringAsync(keyChanged: false, ct);

    private async Task<KeyringDocument?> GetKeyringAsync(bool keyChanged, CancellationToken ct)
    {
        Task<KeyringDocument?> fetch;
        lock (_lock)
        {
            // Nouveau téléchargement : jamais lancé ; échec sans trousseau et RetryDelay
            // écoulé ; clé annoncée inconnue et KeyChangeRetryDelay écoulé ; trousseau
            // périmé (KeyringMaxAge).
            TimeSpan sinceAttempt = _time.GetUtcNow() - _lastAttempt;
            // A fetch still in progress is never replaced; concurrent callers all await the same
            // task.
            if (_keyringTask is null
                || (_keyringTask.IsCompleted && !_keyringFetched && sinceAttempt > RetryDelay)
                || (_keyringTask.IsCompleted && keyChanged && sinceAttempt > KeyChangeRetryDelay)
                || (_keyringTask.IsCompleted && sinceAttempt > KeyringMaxAge))
            {
                _lastAttempt = _time.GetUtcNow();
                _keyringTask = FetchKeyringAsync();
            }
            fetch = _keyringTask;
        }
        // WaitAsync cancels only this caller's wait; the shared download keeps running for the
        // other callers.
        return await fetch.WaitAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Trousseau du cache de confiance (revérifié à la lecture) ; null s'il n'y en a pas.
    /// </summary>
    public KeyringDocument? CachedKeyring => LoadState().Keyring;

    public Task VerifyManifestAsync(GameManifest manifest, string gameId, CancellationToken ct = default)
    {
        if (Mode == ContentSigningMode.Off) return Task.CompletedTask;
        // Unlike the other Verify methods, a refusal here surfaces as ContentSecurityException
        // rather than a false result.
        return VerifyAsync("manifest", gameId, ContentSigning.ManifestDigest(manifest.ToSignedContent()),
            manifest.Signature, $"Manifest de {gameId} (version {manifest.Version})", ct);
    }

    public async Task<bool> VerifyCatalogAsync(CatalogDocument catalog, CancellationToken ct = default)
    {
        if (Mode == ContentSigningMode.Off) return true;
        var what = $"Catalogue (révision {catalog.Revision})";
        try
        {
            // Duplicate identifiers are checked before any download, so this refusal does not
            // depend on the keyring being available.
            if (ContentSigning.HasDuplicateGames(catalog))
                return Report(what, "jeux en double (identifiants ne différant que par la casse)");
            await VerifyAsync("catalog", "catalog", ContentSigning.CatalogDigest(catalog),
                catalog.Signature, what, ct).ConfigureAwait(false);
            return true;
        }
        catch (ContentSecurityException)
        {
            // Refusé (mode require) : l'appelant reçoit false plutôt qu'une exception.
            return false;
        }
    }

    /// <summary>
    /// Formulaires des demandes : contenu d'interface servi par le serveur, donc signé
    /// comme un manifest et soumis au même mode (warn/require).
    /// </summary>
    public async Task<bool> VerifyFeedbackFormsAsync(FeedbackFormsDocument forms, CancellationToken ct = default)
    {
        if (Mode == ContentSigningMode.Off) return true;
        try
        {
            await VerifyAsync("feedback-forms", "feedback-forms",
                    FeedbackFormRules.Digest(forms), forms.Signature, $"Formulaires des demandes (révision {forms.Revision})", ct)
                .ConfigureAwait(false);
            return true;
        }
        catch (ContentSecurityException)
        {
            // Refusé (mode require).
            return false;
        }
    }

    /// <summary>
    /// Mode maintenance : document servi par le serveur, signé et vérifié comme les
    /// formulaires des demandes.
    /// </summary>
    public async Task<bool> VerifyMaintenanceAsync(MaintenanceDocument maintenance, CancellationToken ct = default)
    {
        if (Mode == ContentSigningMode.Off) return true;
        try
        {
            await VerifyAsync("maintenance", "maintenance",
                    MaintenanceRules.Digest(maintenance), maintenance.Signature,
                    $"Mode maintenance (révision {maintenance.Revision}, {MaintenanceRules.Describe(maintenance)})", ct)
                .ConfigureAwait(false);
            return true;
        }
        catch (ContentSecurityException)
        {
            // Refusé (mode require).
            return false;
        }
    }

    /// <summary>Formulaires en cache re-lus : vérifiés contre le trousseau du cache de confiance.</summary>
    public bool VerifyCachedFeedbackForms(FeedbackFormsDocument forms)
    {
        if (Mode == ContentSigningMode.Off) return true;
        var what = $"Formulaires des demandes en cache (révision {forms.Revision})";
        var keyring = LoadState().Keyring;
        // Cached content is never checked against a freshly downloaded keyring, only against the
        // one stored in the trust state.
        if (keyring is null) return Report(what, "aucun trousseau vérifié en cache");
        var check = ContentSigning.Verify("feedback-forms", "feedback-forms",
            FeedbackFormRules.Digest(forms), forms.Signature, keyring);
        return check.Valid || Report(what, check.Reason);
    }

    /// <summary>Catalogue en cache re-lu : vérifié contre le trousseau du cache de confiance.</summary>
    public bool VerifyCachedCatalog(CatalogDocument catalog)
    {
        if (Mode == ContentSigningMode.Off) return true;
        var what = $"Catalogue en cache (révision {catalog.Revision})";
        if (ContentSigning.HasDuplicateGames(catalog))
            return Report(what, "jeux en double (identifiants ne différant que par la casse)");
        var keyring = LoadState().Keyring;
        if (keyring is null) return Report(what, "aucun trousseau vérifié en cache");
        var check = ContentSigning.Verify("catalog", "catalog",
            ContentSigning.CatalogDigest(catalog), catalog.Signature, keyring);
        return check.Valid || Report(what, check.Reason);
    }

    // En warn : journalise et laisse passer. En require : journalise et refuse.
    private bool Report(string what, string problem)
    {
        if (Mode == ContentSigningMode.Require)
        {
            Log.Error($"{what} : {problem}. Contenu refusé (contentSigning « require »).", null);
            return false;
        }
        Log.Warn($"{what} : {problem}. Contenu utilisé quand même (contentSigning « warn »).");
        return true;
    }

    private async Task VerifyAsync(string kind, string id, string digest, ContentSignature? signature,
        string what, CancellationToken ct)
    {
        // The ordinary call may reuse the shared fetch; the keyChanged call below may force a
        // refetch sooner than KeyringMaxAge.
        var keyring = await GetKeyringAsync(keyChanged: false, ct).ConfigureAwait(false);
        // Signature par une clé que ce trousseau n'attribue pas à ce type de contenu : le
        // trousseau en ligne peut être plus récent, il est retéléchargé (au plus une fois
        // par KeyChangeRetryDelay) avant de conclure.
        if (keyring is not null && KeyMayBeNewer(keyring, kind, signature))
            keyring = await GetKeyringAsync(keyChanged: true, ct).ConfigureAwait(false);
        string? problem;
        if (keyring is null)
            problem = _keyringUrl is null
                ? "aucun trousseau configuré (keyringUrl)"
                : "trousseau indisponible (jamais téléchargé)";
        else
        {
            var check = ContentSigning.Verify(kind, id, digest, signature, keyring);
            if (!check.Valid) problem = check.Reason;
            else
            {
                // The anti-rollback key combines the kind with the normalised signed id, so
                // different kinds never share a timestamp.
                var key = kind + ":" + ContentSigning.SignedId(kind, id);
                // Reading, comparing and saving LastSigned happen under one lock so that two
                // verifications cannot both pass and then overwrite each other's date.
                lock (_lock)
                {
                    var state = LoadState();
                    // A missing entry leaves seen at default(DateTimeOffset), so the first
                    // signature is always accepted and recorded.
                    if (state.LastSigned.TryGetValue(key, out var seen) && signature!.SignedAt < seen)
                        problem = $"signé le {signature.SignedAt.ToUniversalTime():yyyy-MM-dd HH:mm} UTC, plus ancien que le contenu déjà vu " +
                                  $"(signé le {seen.ToUniversalTime():yyyy-MM-dd HH:mm} UTC) : retour en arrière refusé";
                    else
                    {
                        // Example: if now is 10:00 on day D, a signature dated D+3 is stored as
                        // D+1 10:00, truncated the same way signatures are.
                        var maxAllowed = ContentSigning.Truncate(_time.GetUtcNow() + MaxFutureSignedAt);
                        var effective = signature!.SignedAt > maxAllowed ? maxAllowed : signature.SignedAt;
                        // The stored date only ever moves forward; an equal date is accepted
                        // without rewriting the file.
                        if (effective > seen)
                        {
                            state.LastSigned[key] = effective;
                            SaveState(state);
                        }
                        Log.Info($"{what} : {check.Reason}.");
                        problem = null;
                    }
                }
            }
        }
        // In warn mode Report returns true and the content passes; in require mode the exception
        // is thrown.
        if (problem is not null && !Report(what, problem))
            throw new ContentSecurityException($"{what} : {problem}.");
    }

    /// <summary>
    /// Vrai si le trousseau n'attribue pas à ce type de contenu la clé déclarée par la
    /// signature (clé absente ou sans ce périmètre) : un trousseau plus récent peut la connaître.
    /// </summary>
    private static bool KeyMayBeNewer(KeyringDocument keyring, string kind, ContentSignature? signature)
    {
        var keyId = signature?.KeyId;
        if (keyId is null) return false;
        var key = keyring.Keys.FirstOrDefault(k => string.Equals(k.KeyId, keyId, StringComparison.Ordinal));
        // A key that is missing, has null scopes or lacks this kind's scope all count as "maybe
        // newer".
        return key?.Scopes?.Contains(ContentKinds.ScopeOf(kind), StringComparer.Ordinal) != true;
    }

    /// <summary>
    /// État de confiance local (dates de signature déjà vues, trousseau vérifié), lu une
    /// fois puis gardé en mémoire ; le trousseau en cache est revérifié contre les clés racine.
    /// </summary>
    private TrustState LoadState()
    {
        lock (_lock)
        {
            // The state is loaded once and cached for the life of the service; later changes to
            // the file on disk are not reread.
            if (_state is not null) return _state;
            var state = new TrustState();
            try
            {
                // Au-delà de la taille maximale, l'état est ignoré et recréé.
                if (File.Exists(StatePath) && new FileInfo(StatePath).Length <= MaxStateBytes)
                {
                    var loaded = JsonSerializer.Deserialize<TrustState>(File.ReadAllText(StatePath), ApiJson.Options);
                    if (loaded is not null)
                    {
                        // The dictionary is rebuilt with an ordinal comparer because the
                        // deserialised one would have the default comparer.
                        state.LastSigned = new Dictionary<string, DateTimeOffset>(
                            loaded.LastSigned ?? new Dictionary<string, DateTimeOffset>(), StringComparer.Ordinal);
                        var problems = new List<string>();
                        var keyring = loaded.Keyring;
                        // A cached keyring is dropped unless it is still valid, root-signed and at
                        // least MinKeyringSequence; LastSigned is kept either way.
                        if (keyring is not null
                            && Keyring.Validate(keyring, problems)
                            && Keyring.VerifyRoot(keyring, _rootKeys, out _)
                            && keyring.Sequence >= MinKeyringSequence)
                        {
                            state.Keyring = keyring;
                        }
                    }
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
            {
                Log.Warn($"État de vérification des signatures illisible ({ex.Message}) : recréé.");
            }
            return _state = state;
        }
    }

    private void SaveState(TrustState state)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(StatePath)!);
            // The atomic write keeps a crash from leaving a truncated file; such a file would be
            // discarded as unreadable and the rollback history would be lost.
            FileUtil.WriteAllTextAtomic(StatePath, JsonSerializer.Serialize(state, new JsonSerializerOptions(ApiJson.Options) { WriteIndented = true }));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A failed save is logged only; the in-memory state still holds the new date for this
            // session.
            Log.Warn($"État de vérification des signatures non enregistré : {ex.Message}");
        }
    }

    private sealed class TrustState
    {
        public KeyringDocument? Keyring { get; set; }
        public Dictionary<string, DateTimeOffset> LastSigned { get; set; } = new(StringComparer.Ordinal);
    }
}
