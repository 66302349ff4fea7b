using GameLauncher.Contracts.Maintenance;
using GameLauncher.Core.Trust;
using GameLauncher.Core.Utils;

namespace GameLauncher.Core.Maintenance;

/// <summary>
/// Suit le drapeau de maintenance publié à côté des catalogues.
///
/// L'URL est dérivée de l'emplacement de l'annuaire (le <c>maintenance.json</c> voisin du
/// <c>keyring.json</c>, ou du <c>catalog.json</c> s'il se passe d'annuaire) : aucun réglage à
/// saisir. Le drapeau est validé, refusé s'il est plus ancien que la révision déjà vue, puis
/// vérifié par le service de confiance quand il y en a un.
/// </summary>
public sealed class MaintenanceService
{
    public static readonly TimeSpan NormalInterval = TimeSpan.FromMinutes(2);

    /// <summary>Relecture resserrée pendant la maintenance.</summary>
    public static readonly TimeSpan ActiveInterval = TimeSpan.FromMinutes(1);

    /// <summary>Temps laissé au téléchargement du drapeau.</summary>
    private static readonly TimeSpan FetchTimeout = TimeSpan.FromSeconds(8);

    /// <summary>
    /// Called with the URL, a maximum byte count, and a token that also fires after FetchTimeout.
    /// </summary>
    private readonly Func<Uri, long, CancellationToken, Task<byte[]>> _download;
    private readonly ContentTrustService? _trust;
    private readonly TimeProvider _time;
    /// <summary>
    /// Serializes RefreshAsync so two refreshes never compare or update _lastAccepted at the same
    /// time.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Guards only _current, which is read from other threads through Current.
    /// </summary>
    private readonly object _stateLock = new();

    /// <summary>
    /// Last bytes processed, whether accepted or rejected, so identical content is skipped without
    /// parsing again.
    /// </summary>
    private byte[]? _lastAccepted;
    /// <summary>
    /// Limits the unreachable message to once until a document is next accepted.
    /// </summary>
    private bool _unreachableLogged;
    private MaintenanceDocument? _current;

    public MaintenanceService(
        Func<Uri, long, CancellationToken, Task<byte[]>> download,
        Uri? url,
        ContentTrustService? trust,
        TimeProvider? time = null)
    {
        _download = download;
        Url = url;
        _trust = trust;
        _time = time ?? TimeProvider.System;
    }

    /// <summary>Adresse du drapeau, <c>null</c> si aucun catalogue n'est configuré.</summary>
    public Uri? Url { get; }

    /// <summary>
    /// L'état connu : le dernier drapeau accepté, <c>null</c> tant que rien n'a encore été lu.
    /// Maintenance active quand il est armé.
    /// </summary>
    public MaintenanceDocument? Current
    {
        get { lock (_stateLock) return _current; }
    }

    public bool IsActive
    {
        get { var document = Current; return document is { Enabled: true }; }
    }

    /// <summary>Déclenché quand le drapeau change vraiment — jamais à répétition pour le même.</summary>
    public event Action<MaintenanceDocument?>? Changed;

    /// <summary>
    /// L'URL du <c>maintenance.json</c> dérivée de l'emplacement du catalogue (annuaire ou
    /// catalogue direct), <c>null</c> s'il n'y en a pas.
    /// </summary>
    public static Uri? PublishedUrl(string? keyringUrl, string? catalogUrl)
    {
        var source = keyringUrl ?? catalogUrl;
        return source is not null && Uri.TryCreate(source, UriKind.Absolute, out var uri)
            ? new Uri(uri, "maintenance.json")
            : null;
    }

    /// <summary>
    /// Relit le drapeau si le contenu a changé. <c>false</c> tant que la source n'est pas revenue
    /// — le drapeau connu reste alors en vigueur.
    /// </summary>
    public async Task<bool> RefreshAsync(CancellationToken ct = default)
    {
        if (Url is null)
        {
            return false;
        }

        // Waits for any refresh already running; cancelling ct while waiting throws instead of
        // returning false.
        await _gate.WaitAsync(ct).ConfigureAwait(false);

        try
        {
            byte[] bytes;
            using (var cts = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                cts.CancelAfter(FetchTimeout);
                // Download failures and the FetchTimeout cancellation return false, but a
                // cancellation requested by the caller propagates.
                try
                {
                    bytes = await _download(Url, MaintenanceRules.MaxBytes, cts.Token)
                        .ConfigureAwait(false);
                }
                catch (Exception exception) when (!ct.IsCancellationRequested)
                {
                    // 404 normal : fichier absent tant que la maintenance n'a pas été déclenchée.
                    if (!_unreachableLogged)
                    {
                        _unreachableLogged = true;
                        Log.Info($"Drapeau de maintenance indisponible ({exception.Message}) — nouvelle tentative plus tard.");
                    }

                    return false;
                }
            }

            // SequenceEqual against a null _lastAccepted compares with an empty span, so the first
            // non-empty download is always processed.
            if (bytes.AsSpan().SequenceEqual(_lastAccepted))
            {
                return true;
            }

            // Passes the caller's token, not the timed one, so the timeout covers only the
            // download.
            var document = await AcceptAsync(bytes, ct).ConfigureAwait(false);
            if (document is null)
            {
                // Contenu invalide : on le mémorise pour ne pas le retraiter à chaque tour, mais sans
                // changer le drapeau en vigueur.
                _lastAccepted = bytes;
                return true;
            }

            // Resetting the flag lets the unreachable message be logged again after the next
            // outage.
            _lastAccepted = bytes;
            _unreachableLogged = false;
            // Apply may raise Changed while _gate is still held.
            Apply(document);
            return true;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Relit périodiquement le drapeau tant que l'application tourne.</summary>
    public async Task RunAsync(CancellationToken lifetime)
    {
        if (Url is null)
        {
            return;
        }

        try
        {
            // The delay comes before each read, so the first read after start waits a full
            // interval; callers wanting an immediate state call RefreshAsync themselves.
            while (!lifetime.IsCancellationRequested)
            {
                // Plus souvent pendant la maintenance.
                await Task.Delay(IsActive ? ActiveInterval : NormalInterval, _time, lifetime)
                    .ConfigureAwait(false);
                // A false result does not stop the loop; the next iteration retries.
                await RefreshAsync(lifetime).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested)
        {
            // Arrêt normal.
        }
        catch (Exception exception)
        {
            // Any unexpected exception ends polling for the rest of the application's lifetime.
            Log.Error("Relecture du mode maintenance interrompue", exception);
        }
    }

    private async Task<MaintenanceDocument?> AcceptAsync(byte[] bytes, CancellationToken ct)
    {
        MaintenanceDocument document;
        try
        {
            // Only JsonException counts as unreadable; other exceptions from Parse propagate to
            // the caller.
            document = MaintenanceRules.Parse(bytes);
        }
        catch (System.Text.Json.JsonException exception)
        {
            Log.Error($"Mode maintenance illisible ({exception.Message}) : ignoré.");
            return null;
        }

        var problems = new List<string>();
        if (!MaintenanceRules.Validate(document, problems))
        {
            // Only the first problem is logged.
            Log.Error($"Mode maintenance refusé : {problems[0]}");
            return null;
        }

        // Un drapeau plus ancien que celui déjà vu est refusé (retour en arrière).
        var current = _current;
        // An equal revision is accepted, so republishing the same revision with other content is
        // allowed. Read without the lock, which is safe because _gate keeps writers out.
        if (current is not null && document.Revision < current.Revision)
        {
            Log.Error(
                $"Mode maintenance révision {document.Revision} refusé : " +
                $"plus ancien que la révision {current.Revision} déjà vue (retour en arrière).");
            return null;
        }

        // Runs last so the trust check only sees documents that parsed and passed validation and
        // the rollback check.
        if (_trust is not null && !await _trust.VerifyMaintenanceAsync(document, ct).ConfigureAwait(false))
        {
            return null;
        }

        return document;
    }

    /// <summary>
    /// Always stores the new document, even when the display is unchanged, so a later revision
    /// check compares with the newest revision.
    /// </summary>
    private void Apply(MaintenanceDocument document)
    {
        MaintenanceDocument? before;
        lock (_stateLock)
        {
            before = _current;
            _current = document;
        }

        // Skips logging and Changed when only details such as the timestamp or revision differ.
        if (SameDisplay(before, document))
        {
            return;
        }

        var summary = document is null or { Enabled: false }
            ? (before is not null and { Enabled: true }
                ? "Mode maintenance terminé."
                : $"Mode maintenance : inactif (révision {document?.Revision ?? 0}).")
            : $"Mode maintenance ACTIVÉ (révision {document.Revision}) : tout est bloqué sauf la " +
              "désinstallation et l'administration.";
        Log.Info(summary);

        try
        {
            // Handler exceptions are logged so that subscriber failures do not abort the refresh
            // that already stored the new state.
            Changed?.Invoke(document);
        }
        catch (Exception exception)
        {
            Log.Error("Application du mode maintenance", exception);
        }
    }

    /// <summary>
    /// Vrai si deux drapeaux de maintenance affichent la même chose : l'horodatage seul ne
    /// justifie pas de rejouer tout le montage.
    /// </summary>
    private static bool SameDisplay(MaintenanceDocument? left, MaintenanceDocument? right)
    {
        var leftActive = left is { Enabled: true };
        var rightActive = right is { Enabled: true };
        // Two inactive flags count as equal whatever their message or date.
        if (!leftActive && !rightActive)
        {
            return true;
        }

        // Both are active here, so the null-forgiving dereferences cannot fail.
        return leftActive == rightActive
            && left!.Message == right!.Message
            && left.Since == right.Since;
    }
}
