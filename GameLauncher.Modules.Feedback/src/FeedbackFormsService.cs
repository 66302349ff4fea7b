using System.IO;
using System.Text;
using System.Text.Json;
using GameLauncher.Contracts.Feedback;
using GameLauncher.Core.Trust;
using GameLauncher.Core.Utils;

namespace GameLauncher.Modules.Feedback;

/// <summary>
/// Le telechargement, la verification et le cache des formulaires des demandes :
/// la page telechargee est lue, validee et verifiee avant de servir, et le
/// cache local prend le relais hors connexion.
/// </summary>
public sealed class FeedbackFormsService : IFeedbackFormsSource
{
    private static readonly TimeSpan FetchTimeout = TimeSpan.FromSeconds(8);

    private readonly Func<Uri, long, CancellationToken, Task<byte[]>> _download;
    private readonly Uri _url;
    private readonly ContentTrustService? _trust;
    /// <summary>
    /// One load at a time: concurrent callers wait and then reuse the document the first one
    /// stored.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private FeedbackFormsDocument? _loaded;

    public FeedbackFormsService(Func<Uri, long, CancellationToken, Task<byte[]>> download,
        Uri url, string dataDirectory, ContentTrustService? trust)
    {
        _download = download;
        _url = url;
        _trust = trust;
        CachePath = Path.Combine(dataDirectory, "feedback", "forms.json");
    }

    /// <summary>Le cache local, deja verifie et accepte une fois : hors connexion.</summary>
    public string CachePath { get; }

    /// <summary>
    /// L'adresse de la page des formulaires, depuis le keyring et à défaut depuis le
    /// catalogue.
    /// </summary>
    public static Uri? PublishedUrl(string? keyringUrl, string? catalogUrl)
    {
        var published = keyringUrl ?? catalogUrl;
        // The published address is a file (keyring.json or catalog.json): the relative name takes
        // the place of its last path segment, so the forms are read from beside it.
        return published is not null && Uri.TryCreate(published, UriKind.Absolute, out var publishedUri)
            ? new Uri(publishedUri, "feedback-forms.json") : null;
    }

    public async Task<FeedbackFormsDocument?> LoadAsync(bool refresh, CancellationToken ct)
    {
        // The wait honours the caller's token; cancelling before entry throws without touching the
        // cache.
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (refresh) _loaded = null;
            if (_loaded is not null) return _loaded;

            byte[]? bytes = null;
            try
            {
                // Linked to the caller's token so either the 8-second limit or the caller cancels
                // the download.
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
                timeout.CancelAfter(FetchTimeout);
                // At most 262144 bytes are fetched, the same ceiling ReadCache applies to the
                // cached file.
                bytes = await _download(_url, 262144, timeout.Token).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is HttpRequestException or IOException or TimeoutException
                                       || (ex is OperationCanceledException && !ct.IsCancellationRequested))
            {
                Log.Warn("Récupération des formulaires des demandes impossible : " + ex.Message);
            }

            var fresh = bytes is null ? null : await AcceptAsync(bytes, ct).ConfigureAwait(false);
            // Only a page that parsed, validated and passed the trust check replaces the cache, so
            // a refused page never overwrites it.
            if (fresh is not null) WriteCache(bytes!);

            // Le serveur injoignable ou la page refusee : le cache deja accepte.
            var document = fresh ?? ReadCache();
            // A null result is stored too, but the next call sees null and retries the load
            // instead of reusing it.
            _loaded = document;
            return document;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Accepte une page telechargee : elle parse, se valide puis se verifie
    /// aupres du service de confiance. Le refus, c'est un fichier absent.
    /// </summary>
    private async Task<FeedbackFormsDocument?> AcceptAsync(byte[] bytes, CancellationToken ct)
    {
        FeedbackFormsDocument document;
        try
        {
            document = FeedbackFormRules.Parse(bytes);
        }
        catch (JsonException ex)
        {
            Log.Error("Formulaires des demandes illisibles (" + ex.Message + ") : ignorés.");
            return null;
        }

        var errors = new List<string>();
        if (!FeedbackFormRules.Validate(document, errors))
        {
            Log.Error("Formulaires des demandes refusés : " + errors[0]);
            return null;
        }

        // Without a trust service, a page that parses and validates is accepted unverified.
        if (_trust is not null && !await _trust.VerifyFeedbackFormsAsync(document, ct).ConfigureAwait(false))
            return null;
        return document;
    }

    /// <summary>Le cache local, verifie une fois et relu à chaque ouverture.</summary>
    private FeedbackFormsDocument? ReadCache()
    {
        try
        {
            if (!File.Exists(CachePath) || new FileInfo(CachePath).Length > 262144L)
                return null;
            var document = FeedbackFormRules.Parse(File.ReadAllBytes(CachePath));
            var errors = new List<string>();
            if (!FeedbackFormRules.Validate(document, errors)) return null;
            // The cached copy goes through the same parse and validation again and uses the
            // cached-copy trust check.
            return _trust is null || _trust.VerifyCachedFeedbackForms(document) ? document : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            Log.Warn("Formulaires des demandes en cache illisibles : " + ex.Message);
            return null;
        }
    }

    private void WriteCache(byte[] bytes)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(CachePath)!);
            // The atomic write keeps a half-written file from replacing a good cache; write
            // failures are only logged.
            FileUtil.WriteAllTextAtomic(CachePath, Encoding.UTF8.GetString(bytes));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Warn("Formulaires des demandes non gardés en cache : " + ex.Message);
        }
    }
}
