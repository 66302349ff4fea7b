/*
 * Switches the admin window between login, enrolment and the open workspace, and owns whichever of
 * these is current. Login hands a connection to OpenWorkspaceAsync, which builds and starts the
 * workspace. LockAsync tears the workspace down and returns to login with its key path
 * preselected. Disposal is one-way: once _disposed is set, screen changes are ignored and a
 * connection that arrives late is disposed at once.
 */
using GameLauncher.Core.Utils;
using GameLauncher.Mvvm;
using GameLauncher.Modules.Admin.Services;

namespace GameLauncher.Modules.Admin.ViewModels;

/// <summary>
/// The window's single content area: the login page, the enrolment page or the
/// workspace of the open session.
/// </summary>
public sealed class AdminShellViewModel : ObservableObject, IAsyncDisposable
{
    private object? _screen;
    private AdminWorkspaceViewModel? _workspace;
    private bool _disposed;
    private Task<TpmAvailability>? _tpmCheck;

    public AdminShellViewModel(AdminEnvironment environment)
    {
        Environment = environment;
        Settings    = AdminSettings.Load(environment.SettingsPath);
        _screen     = new LoginViewModel(this);
    }

    public AdminEnvironment Environment { get; }

    internal AdminSettings Settings { get; }

    public object? Screen
    {
        get => _screen;
        private set
        {
            var previous = _screen;
            // Only a real change raises IsLoggedIn and disposes the replaced login page;
            // workspaces are released by LockAsync and DisposeAsync instead.
            if (!SetProperty(ref _screen, value))
                return;
            OnPropertyChanged(nameof(IsLoggedIn));
            (previous as LoginViewModel)?.Dispose();
        }
    }

    public bool IsLoggedIn => Screen is AdminWorkspaceViewModel;

    public string ServerHost => Environment.Client.BaseUrl.Host;

    public string WindowTitle => $"Administration — {ServerHost}";

    /// <summary>The click and key events that prove somebody is at the console.</summary>
    public void NotifyActivity() => _workspace?.Guard.NotifyActivity();

    public void ShowLogin(string? status = null, string? selectKeyPath = null)
    {
        if (_disposed)
            return;

        Screen = new LoginViewModel(this, status, selectKeyPath);
    }

    /// <summary>Cached: the chip is probed once.</summary>
    internal Task<TpmAvailability> CheckTpmAsync() => _tpmCheck ??= RunTpmCheckAsync();

    private async Task<TpmAvailability> RunTpmCheckAsync()
    {
        var tpm = Environment.Tpm;
        // Without a TPM service the result is Unsupported and no probe runs.
        if (tpm is null)
            return TpmAvailability.Unsupported;

        try
        {
            // Probing the chip is not instant.
            var availability = await BackgroundWork.RunAsync(tpm.Check, CancellationToken.None);
            Log.Info($"Administration : puce TPM {(availability.IsAvailable ? "disponible" : "indisponible")} ({availability.Message})");
            return availability;
        }
        catch (Exception ex)
        {
            Log.Warn("Administration : vérification de la puce TPM impossible (" + ex.Message + ").");
            // A failure becomes an unavailable result rather than a faulted task, so the cached
            // _tpmCheck never throws and later callers get the same failure.
            return new TpmAvailability(false, "Puce de sécurité (TPM) inutilisable : " + ex.Message);
        }
    }

    public void ShowEnroll()
    {
        if (_disposed)
            return;

        Screen = new EnrollViewModel(this);
    }

    internal async Task OpenWorkspaceAsync(AdminConnection connection)
    {
        if (_disposed)
        {
            // A connection that arrives after disposal is released here, because nothing else will
            // take ownership of it.
            await connection.DisposeAsync();
            return;
        }

        AdminWorkspaceViewModel workspace;
        try
        {
            workspace = new AdminWorkspaceViewModel(this, connection);
        }
        catch
        {
            // If the workspace constructor throws, the connection is disposed before rethrowing so
            // it is not left open.
            await connection.DisposeAsync();
            throw;
        }

        // _workspace is set before Screen and StartAsync, so a lock requested during activation
        // can find this session and close it.
        _workspace = workspace;
        Screen = workspace;
        await workspace.StartAsync();
    }

    public Task LockAsync(string reason)
    {
        var workspace = _workspace;
        return workspace is null ? Task.CompletedTask : LockAsync(workspace, reason);
    }

    internal async Task LockAsync(AdminWorkspaceViewModel source, string reason)
    {
        // Several closers can race, a failed request and the inactivity timer
        // firing together. Exactly one of them acts, the others find the session
        // gone.
        if (!ReferenceEquals(_workspace, source))
            return;

        // Cleared before any await, so a second concurrent caller fails the ReferenceEquals check
        // above.
        _workspace = null;
        try
        {
            if (!_disposed)
                ShowLogin(reason, source.KeyPath);
        }
        finally
        {
            // The workspace is disposed even if showing the login page throws.
            await source.DisposeAsync();
        }
    }

    public async ValueTask DisposeAsync()
    {
        if (_disposed)
            return;

        // Only a login screen is disposed directly here; the workspace is released through
        // _workspace below.
        _disposed = true;
        (_screen as LoginViewModel)?.Dispose();

        var workspace = _workspace;
        _workspace = null;
        if (workspace is not null)
            await workspace.DisposeAsync();
    }
}
