/*
 * Runs an open admin session: it owns the connection, wraps it in an AdminSessionGuard that can
 * request a lock, and lists only the panels the profile's permissions allow. Selecting a panel
 * creates its view model on first use and activates it, and failures are shown as an error message
 * rather than thrown. It also serves as the IAdminContext each panel receives, passing host data
 * through from the shell's environment. Closing goes through the shell's LockAsync, so only one
 * closer acts.
 */
using System.Collections.ObjectModel;
using GameLauncher.Core.Models;
using GameLauncher.Core.Utils;
using GameLauncher.ApiClient;
using GameLauncher.Mvvm;
using GameLauncher.Modules.Admin.Services;

namespace GameLauncher.Modules.Admin.ViewModels;

public sealed class AdminWorkspaceViewModel : ObservableObject, IAdminContext, IAsyncDisposable
{
    private readonly AdminShellViewModel _shell;
    private readonly AdminConnection? _connection;
    private AdminPanelItem? _selectedPanel;
    private bool _disposed;
    private Task _activation = Task.CompletedTask;

    internal AdminWorkspaceViewModel(AdminShellViewModel shell, AdminConnection connection)
    {
        _shell      = shell;
        _connection = connection;

        var environment = shell.Environment;
        Guard = new AdminSessionGuard(connection, environment.Time, environment.Ui, environment.LockAfter,
                                      environment.StartTimers);
        // Locks requested by the guard go through the shell, which acts only while this is still
        // the current workspace.
        Guard.LockRequested = reason => shell.LockAsync(this, reason);
        Guard.Changed      += () => OnPropertyChanged(nameof(SessionText));

        // The panel list is fixed here from the profile's permissions, and navigation can only
        // reach these panels.
        Panels = environment.Modules.AdminPanelsFor(Session.Profile.Permissions);

        PanelItems = new ObservableCollection<AdminPanelItem>(Panels.Select(static p => new AdminPanelItem(p)));

        LockCommand = new AsyncRelayCommand(() => shell.LockAsync(this, "Session verrouillée."));
    }

    internal AdminSessionGuard Guard { get; }

    internal string KeyPath => _connection!.KeyPath;

    public ObservableCollection<AdminPanelItem> PanelItems { get; }

    public AdminPanelItem? SelectedPanel
    {
        get => _selectedPanel;
        set
        {
            // Null and reselection are ignored, so picking the current panel again does not
            // reactivate it; each new selection replaces _activation with a fresh task.
            if (value is null || ReferenceEquals(value, _selectedPanel))
                return;
            _selectedPanel = value;
            OnPropertyChanged(nameof(SelectedPanel));
            OnPropertyChanged(nameof(PanelTitle));
            OnPropertyChanged(nameof(PanelDescription));
            _activation = ActivateAsync(value);
        }
    }

    public string PanelTitle => SelectedPanel?.Title ?? "";

    public string PanelDescription => SelectedPanel?.Description ?? "";

    public string DisplayName => Session.Profile.DisplayName;

    public string Initials => AdminTexts.Initials(Session.Profile.DisplayName);

    public string RoleText => AdminTexts.Role(Session.Profile.Role, Session.Profile.RoleName);

    /// <summary>
    /// Falls back to the key file name without its extension, so a path ending in admin.key gives
    /// admin, then adds a TPM suffix when the key is on the chip.
    /// </summary>
    public string KeyLabel => (Session.Profile.KeyLabel ?? Path.GetFileNameWithoutExtension(_connection!.KeyPath))
                              + (_connection!.IsTpm ? " · puce TPM" : "");

    public string ServerHost => _shell.ServerHost;

    public string SessionText => "Verrouillage dans " + AdminTexts.Duration(Guard.Remaining);

    public AsyncRelayCommand LockCommand { get; }

    internal Task StartAsync()
    {
        // Selecting the first panel starts its activation, and that task is returned. With no
        // panels the value is null, the setter returns early and the already completed task is
        // returned.
        SelectedPanel = PanelItems.FirstOrDefault();
        return _activation;
    }

    /// <summary>Waits until the selected panel has been activated.</summary>
    internal Task Activation => _activation;

    private async Task ActivateAsync(AdminPanelItem item)
    {
        if (_disposed)
            return;

        try
        {
            // The view model is created once per panel and kept on the item, so later selections
            // reactivate the same instance.
            item.ViewModel ??= item.Descriptor.CreateViewModel(this);
            await item.ViewModel.ActivateAsync();
        }
        catch (Exception ex)
        {
            Log.Error($"Administration : ouverture de la page {item.Descriptor.Id}", ex);
            // Errors from creation or activation are logged and shown to the user, and they never
            // fault _activation.
            Dialogs.ShowMessage("Page indisponible", ApiErrorText.Describe(ex, false), ModuleMessageKind.Error);
        }
    }

    public AdminSession Session => _connection!.Session;

    public LauncherApiClient Client => _connection!.Client;

    public IReadOnlyList<LauncherConfig> Games => _shell.Environment.Games;

    public string LauncherName => _shell.Environment.LauncherName;

    public string? DefaultGameId => _shell.Environment.DefaultGameId;

    public IReadOnlyList<string> Themes => _shell.Environment.Themes;

    public IModuleDialogs Dialogs => _shell.Environment.Dialogs;

    public string LauncherVersion => _shell.Environment.LauncherVersion;

    public IReadOnlyList<(string KeyId, byte[] PublicKey)> RootKeys => _shell.Environment.RootKeys;

    public PlayerSigningCheck? PlayerSigning => _shell.Environment.PlayerSigning;

    public void NotifyMaintenanceChanged() => _shell.Environment.MaintenanceChanged?.Invoke();

    public IReadOnlyList<AdminPanelDescriptor> Panels { get; }

    public IDisposable BeginLongOperation() => Guard.BeginLongOperation();

    public void Navigate(string panelId)
    {
        // Ids are matched ignoring case, and an unknown id leaves the selection unchanged.
        var item = PanelItems.FirstOrDefault(p =>
            string.Equals(p.Descriptor.Id, panelId, StringComparison.OrdinalIgnoreCase));
        if (item is not null)
            SelectedPanel = item;
    }

    public void ReportSessionLost(string reason) => _shell.LockAsync(this, reason);

    public async ValueTask DisposeAsync()
    {
        if (_disposed)
            return;

        // The guard is stopped before the connection is disposed, and the flag makes repeated
        // calls do nothing.
        _disposed = true;
        Guard.Dispose();
        await _connection!.DisposeAsync();
    }
}
