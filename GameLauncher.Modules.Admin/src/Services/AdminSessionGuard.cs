using GameLauncher.ApiClient;
using GameLauncher.Core.Utils;
using GameLauncher.Modules;

namespace GameLauncher.Modules.Admin.Services;

/// <summary>
/// Verrouillage automatique de la console d'administration.
///
/// <para>La session est verrouillée après <see cref="LockAfter"/> (10 minutes par défaut) sans
/// activité utilisateur, ou dès qu'elle atteint sa durée maximale. Tant qu'il y a de l'activité,
/// le jeton de session est prolongé toutes les 4 minutes ; sans activité, il ne l'est pas.</para>
/// <para>Le timer se réveille toutes les 15 s. Sans timer (tests), l'appelant pilote le temps et
/// appelle <see cref="TickAsync"/> lui-même.</para>
/// </summary>
public sealed class AdminSessionGuard : IDisposable
{
    public static readonly TimeSpan DefaultLockAfter = TimeSpan.FromMinutes(10);
    public static readonly TimeSpan KeepAliveEvery = TimeSpan.FromMinutes(4);
    private static readonly TimeSpan TickEvery = TimeSpan.FromSeconds(15);

    private readonly AdminConnection _connection;
    private readonly TimeProvider _time;
    private readonly ITimer? _timer;
    private DateTimeOffset _lastActivity;
    private DateTimeOffset _lastKeepAlive;
    private bool _refreshing;
    private bool _locked;
    private bool _disposed;
    private int _longOperations;

    public AdminSessionGuard(AdminConnection connection, TimeProvider time, IUiDispatcher ui,
        TimeSpan? lockAfter = null, bool startTimer = true)
    {
        _connection = connection;
        _time = time;
        LockAfter = lockAfter ?? DefaultLockAfter;
        _lastActivity = _lastKeepAlive = time.GetUtcNow();
        if (startTimer)
        {
            // Timer callbacks run off the UI thread, so each tick is posted to the dispatcher; the
            // session state is then only touched from the UI thread, which is why plain bools
            // suffice.
            _timer = time.CreateTimer(_ => ui.Post(() => _ = TickAsync()),
                null, TickEvery, TickEvery);
        }
    }

    public TimeSpan LockAfter { get; }

    /// <summary>Déclenche le retour à la porte de déverrouillage. La raison part jusqu'à la vue.</summary>
    public Func<string, Task>? LockRequested { get; set; }

    /// <summary>Levé à chaque tick : le temps restant est à relire.</summary>
    public event Action? Changed;

    /// <summary>Moment auquel la session est fermée d'autorité (inactivité ou vie maximale,
    /// la plus proche).</summary>
    public DateTimeOffset LockAt
    {
        get
        {
            // Whichever deadline comes first wins, e.g. last activity 10:00 with a 10-minute limit
            // and a session ending at 10:05 gives 10:05.
            var byInactivity = _lastActivity + LockAfter;
            return byInactivity < _connection.LocalExpiresAt ? byInactivity : _connection.LocalExpiresAt;
        }
    }

    public TimeSpan Remaining
    {
        get
        {
            var remaining = LockAt - _time.GetUtcNow();
            return remaining < TimeSpan.Zero ? TimeSpan.Zero : remaining;
        }
    }

    /// <summary>
    /// Opération longue en cours : tant qu'il y en a une, l'absence d'entrée clavier/souris (un
    /// upload qui avance tout seul) ne compte pas comme inactivité. Les clics EXPLICITES, eux,
    /// passent par <see cref="NotifyActivity"/>.
    /// </summary>
    public IDisposable BeginLongOperation()
    {
        Interlocked.Increment(ref _longOperations);
        return new LongOperation(this);
    }

    public void NotifyActivity()
    {
        var now = _time.GetUtcNow();
        // Calls less than a second apart are ignored, so mouse-move bursts cost one clock read
        // each.
        if (now - _lastActivity < TimeSpan.FromSeconds(1)) return; // throttle des mouvements de souris
        _lastActivity = now;
    }

    public async Task TickAsync()
    {
        if (_locked || _disposed) return;
        var now = _time.GetUtcNow();

        // An operation still in progress counts as activity, so a long upload without keyboard or
        // mouse input never triggers the idle lock.
        if (Volatile.Read(ref _longOperations) > 0) _lastActivity = now;

        // The maximum lifetime is checked before inactivity, so a session past both limits reports
        // the lifetime message.
        if (now >= _connection.LocalExpiresAt)
        {
            await LockAsync("La session a atteint sa durée maximale : reconnectez-vous.");
            return;
        }
        if (now - _lastActivity >= LockAfter)
        {
            await LockAsync($"Verrouillé après {LockAfter.TotalMinutes:0} minutes d'inactivité.");
            return;
        }

        // Jeton de session frais tant qu'il y a de l'activité — le serveur, lui, coupe de toute
        // façon à sa propre échéance.
        if (!_refreshing && now - _lastKeepAlive >= KeepAliveEvery && _lastActivity > _lastKeepAlive)
        {
            // The flag stops a second tick from starting another refresh while the first is still
            // awaiting.
            _refreshing = true;
            try
            {
                await _connection.Session.RefreshAsync();
                // The time is read again after the await, because the refresh can take long enough
                // to matter.
                _lastKeepAlive = _time.GetUtcNow();
            }
            catch (ApiException ex) when (ex.IsUnauthorized && ex.Code == "unauthorized")
            {
                // Le serveur considère la session comme expirée ou révoquée : il n'y a rien à
                // relancer, il faut se reconnecter.
                await LockAsync("Session expirée ou révoquée sur le serveur : reconnectez-vous.");
                return;
            }
            catch (Exception ex)
            {
                // Any other failure is only logged; the next tick retries, since _lastKeepAlive
                // was not advanced.
                Log.Warn($"Administration : prolongation de la session impossible ({ex.GetType().Name}).");
            }
            finally { _refreshing = false; }
        }

        Changed?.Invoke();
    }

    private async Task LockAsync(string reason)
    {
        // Locking happens at most once; later ticks return early on _locked.
        if (_locked) return;
        _locked = true;
        if (LockRequested is { } requested) await requested(reason);
    }

    public void Dispose()
    {
        _disposed = true;
        _timer?.Dispose();
    }

    private sealed class LongOperation(AdminSessionGuard guard) : IDisposable
    {
        private AdminSessionGuard? _guard = guard;
        public void Dispose()
        {
            // The exchange makes Dispose idempotent, so disposing the same handle twice cannot
            // decrement the counter twice.
            var guard = Interlocked.Exchange(ref _guard, null);
            if (guard is null) return;
            Interlocked.Decrement(ref guard._longOperations);
            // The end of a long operation counts as fresh activity, so the idle countdown restarts
            // from here rather than from the last input before it.
            guard._lastActivity = guard._time.GetUtcNow();
        }
    }
}
