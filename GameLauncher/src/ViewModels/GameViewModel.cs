/*
 * Drives one game's launcher screen as a state machine over LauncherState. RefreshInstallState
 * rebuilds the displayed state from the registry entry, the on-disk install state, the tracked
 * game process, the repair flag and the last fetched manifest. Every long task goes through
 * RunOperationAsync, which holds the Busy state, feeds progress into bindable properties and
 * recomputes the state when the task ends. Commands re-evaluate whenever the state or the
 * maintenance flag changes, and a maintenance mode blocks everything except uninstall and cancel.
 * Results reach the user either as modal dialogs or as a versioned banner that can hide itself
 * after ten seconds.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Windows.Media;
using GameLauncher.Contracts.Changelog;
using GameLauncher.Core.Models;
using GameLauncher.Core.Services;
using GameLauncher.Core.Trust;
using GameLauncher.Core.Utils;
using GameLauncher.Mvvm;
using GameLauncher.Services;

namespace GameLauncher.ViewModels;

/// <summary>
/// View model du launcher pour UN jeu : état, installation, mise à jour, réparation et lancement.
/// </summary>
public sealed class GameViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Per-game settings read from launcher.json; the game identity, executable fallback, data and
    /// log folders and the check interval all come from here.
    /// </summary>
    private readonly LauncherConfig _config;
    /// <summary>
    /// File that OpenSettings writes the edited settings back to.
    /// </summary>
    private readonly string _settingsPath;
    /// <summary>
    /// Launcher-wide preferences that Play reads to decide whether to close, minimize or hide to
    /// the tray after starting the game.
    /// </summary>
    private readonly LauncherPreferences _preferences;
    /// <summary>
    /// Does the actual install, update, repair, verify and uninstall work; ApplySettings pushes the
    /// download and verification settings into it.
    /// </summary>
    private readonly GameInstaller _installer;
    private readonly ManifestClient _manifestClient;
    /// <summary>
    /// Reads, writes and deletes this game's registration; a null read is what makes the game count
    /// as not installed.
    /// </summary>
    private readonly IRegistryService _registry;
    private readonly IShortcutService _shortcuts;
    private readonly IDialogService _dialogs;
    private readonly IWindowService _window;
    /// <summary>
    /// Optional launcher self-update service; while it reports IsInstalling, update checks stop
    /// early so they don't change the displayed state.
    /// </summary>
    private readonly ILauncherUpdateService? _launcherUpdates;
    /// <summary>Dossier des données du launcher, utilisé pour refuser de supprimer un dossier
    /// de données du jeu qui le contient ou qui se trouve dedans.</summary>
    private readonly string? _launcherDataDirectory;
    /// <summary>
    /// Context captured at construction and used to post work back to the UI thread, such as the
    /// process Exited handler and deferred shortcut launches. Outside a UI context it falls back to
    /// a plain SynchronizationContext, whose Post runs on the thread pool.
    /// </summary>
    private readonly SynchronizationContext _ui;

    /// <summary>
    /// Mutable because OpenSettings replaces it with the edited copy; AutoUpdate is read from it
    /// after each successful check.
    /// </summary>
    private LauncherSettings _settings;
    /// <summary>
    /// Last manifest fetched and accepted. A failed fetch leaves the previous value here, so
    /// RefreshInstallState can still compare versions against it.
    /// </summary>
    private GameManifest? _manifest;
    /// <summary>
    /// Install state loaded from the game folder. It is null when the game is not registered or the
    /// folder is gone, and it takes priority over the registry for version and executable.
    /// </summary>
    private InstallState? _localState;
    /// <summary>
    /// Registry entry for this game, re-read by every RefreshInstallState; UninstallAsync and
    /// InitializeAsync treat null as not installed.
    /// </summary>
    private GameRegistration? _registration;
    /// <summary>
    /// Cancelled only by Dispose. It ends the periodic checks, pending banner hides and manifest
    /// fetches, and every operation token is linked to it.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Token source of the running operation, set only between the start and the finally block of
    /// RunOperationAsync; Cancel, CanClose and CancelOperationForExit go through it.
    /// </summary>
    private CancellationTokenSource? _operationCts;
    /// <summary>
    /// False for operations started with cancellable: false, such as uninstall; it then disables
    /// cancelling and blocks closing the window.
    /// </summary>
    private bool _operationCancellable;
    /// <summary>
    /// Process started by Play while the launcher stays open; while it has not exited,
    /// RefreshInstallState reports Running.
    /// </summary>
    private Process? _gameProcess;
    /// <summary>
    /// Every command built through Command, so RefreshCommands can re-query them all.
    /// </summary>
    private readonly List<RelayCommand> _commands = [];

    /// <summary>
    /// Set when a verification finds damaged files for the current version; RefreshInstallState
    /// then reports NeedsRepair until an install, update, repair, locate or forget clears it.
    /// </summary>
    private bool _needsRepair;
    /// <summary>
    /// Folder chosen in the last install dialog, offered again on the next install attempt even if
    /// that attempt failed.
    /// </summary>
    private string? _lastInstallDirectory;
    /// <summary>
    /// Incremented on every show or hide of the banner; an auto-hide timer only hides the banner if
    /// this still equals the number it started with.
    /// </summary>
    private int _bannerVersion;
    /// <summary>Lancement demandé par un raccourci avant que l'état « jeu déjà installé » soit connu.</summary>
    private bool _launchWhenReady;
    /// <summary>Mode maintenance : seules la désinstallation et l'annulation restent possibles.</summary>
    private bool _isMaintenance;

    /// <summary>URLs officielles du jeu (définies par l'éditeur dans launcher.json).</summary>
    private IReadOnlyList<GameLinkItem>? _links;

    /// <summary>
    /// Refilled from each successfully fetched manifest; HasChangelog mirrors whether it is empty.
    /// </summary>
    public ObservableCollection<ChangelogEntry> Changelog { get; } = new();

    /// <summary>
    /// The settings are applied to the installer before the commands are built, and the commands
    /// are built before any state change can call RefreshCommands.
    /// </summary>
    public GameViewModel(LauncherConfig config, LauncherSettings settings, string settingsPath, LauncherPreferences preferences,
        GameInstaller installer, ManifestClient manifestClient, IRegistryService registry, IShortcutService shortcuts,
        IDialogService dialogs, IWindowService window, string launcherVersion,
        ILauncherUpdateService? launcherUpdates = null, string? launcherDataDirectory = null)
    {
        _launcherDataDirectory = launcherDataDirectory;
        _config = config;
        _settings = settings;
        _settingsPath = settingsPath;
        _preferences = preferences;
        _installer = installer;
        _manifestClient = manifestClient;
        _registry = registry;
        _shortcuts = shortcuts;
        _dialogs = dialogs;
        _window = window;
        _launcherUpdates = launcherUpdates;
        // Captured here because the view model is expected to be built on the UI thread; later
        // posts rely on this context.
        _ui = SynchronizationContext.Current ?? new SynchronizationContext();
        LauncherVersion = launcherVersion;
        ApplySettings();

        // The primary command is allowed during maintenance so its own CanExecutePrimary decides;
        // it still enables only the Cancel action while Busy.
        PrimaryCommand = Command(ExecutePrimary, CanExecutePrimary, allowedInMaintenance: true);
        // Cancel stays available in maintenance so a running operation can always be interrupted.
        CancelCommand = Command(Cancel, () => State == LauncherState.Busy && _operationCancellable, allowedInMaintenance: true);
        // Runs a user-initiated, foreground check, which can show banners or the
        // server-unavailable dialog.
        CheckUpdatesCommand = Command(() => Fire(() => CheckForUpdatesAsync(true, false)),
            () => State is LauncherState.NotInstalled or LauncherState.Ready or LauncherState.UpdateAvailable
                or LauncherState.Broken or LauncherState.NeedsRepair);
        VerifyCommand = Command(() => Fire(VerifyIntegrityAsync),
            () => State is LauncherState.Ready or LauncherState.UpdateAvailable or LauncherState.NeedsRepair);
        RepairCommand = Command(() => Fire(() => RepairAsync(false)),
            () => State is LauncherState.Ready or LauncherState.UpdateAvailable or LauncherState.Broken or LauncherState.NeedsRepair);
        LocateCommand = Command(() => Fire(LocateAsync),
            () => State is LauncherState.NotInstalled or LauncherState.Broken);
        // Forget is only offered when the registered folder or executable is missing.
        ForgetCommand = Command(Forget, () => State == LauncherState.Broken);
        // The bool result of UninstallAsync is dropped here; only InitializeAsync uses it.
        UninstallCommand = Command(() => Fire(async () => await UninstallAsync()),
            () => State is LauncherState.Ready or LauncherState.UpdateAvailable or LauncherState.Broken or LauncherState.NeedsRepair,
            allowedInMaintenance: true);
        // Directory.Exists is evaluated on every CanExecute query, so the command turns off if the
        // folder vanishes and the commands are refreshed.
        OpenFolderCommand = Command(() =>
            {
                if (InstallPath != null) _window.OpenFolder(InstallPath);
            },
            () => InstallPath != null && State != LauncherState.Broken && Directory.Exists(InstallPath));
        OpenSettingsCommand = Command(OpenSettings);
        OpenWebsiteCommand = Command(() =>
            {
                if (HasWebsite) _window.OpenUrl(_config.WebsiteUrl);
            },
            () => HasWebsite);
        // Passing null as canExecute with allowedInMaintenance keeps the banner dismissable at all
        // times.
        DismissBannerCommand = Command(HideBanner, null, allowedInMaintenance: true);
    }

    public LauncherConfig Config => _config;

    public string GameId => _config.GameId;
    public string GameName => _config.ShownName;

    // --- Identité visuelle par jeu ---

    /// <summary>Thème du jeu (champ <c>Theme</c> de launcher.json), « default » sinon.</summary>
    public string ThemeName => !string.IsNullOrWhiteSpace(_config.Theme) ? _config.Theme : "default";

    /// <summary>Initiales du jeu, calculées depuis son nom (repli sur l'identifiant).</summary>
    public string Initials
    {
        get
        {
            // Takes the first character of up to three words whose first character is a letter or
            // digit. For example "Star Wars: Rebels" splits into Star, Wars and Rebels and yields
            // "SWR".
            string initials = string.Concat(GameName.Split([' ', '-', '_', ':'], StringSplitOptions.RemoveEmptyEntries)
                .Where(w => char.IsLetterOrDigit(w[0]))
                .Take(3)
                .Select(w => char.ToUpperInvariant(w[0])));
            // If no word qualifies, for example a name made only of punctuation, the first three
            // characters of GameId are used, or the whole id if it is shorter.
            return initials.Length > 0 ? initials : GameId[..Math.Min(3, GameId.Length)].ToUpperInvariant();
        }
    }

    /// <summary>Icône carrée du jeu. <c>null</c> si pas d'icône.</summary>
    public ImageSource? IconImage { get; init; }

    /// <summary>Tuile du jeu. <c>null</c> si pas d'image.</summary>
    public ImageSource? TileImage { get; init; }

    public Brush? TileAccentBrush { get; init; }

    public Brush? TileForegroundBrush { get; init; }

    /// <summary>Vrai si le jeu dispose déjà d'une icône.</summary>
    public bool HasIcon => IconImage != null;

    /// <summary>Vrai si un badge d'état mérite d'être affiché sur la pastille de la rail.</summary>
    public bool ShowRailBadge => State is LauncherState.UpdateAvailable or LauncherState.Broken
        or LauncherState.NeedsRepair or LauncherState.Busy or LauncherState.Running;

    /// <summary>Infobulle de la pastille (dans la rail repliée, le nom n'est pas écrit).</summary>
    public string RailToolTip => $"{GameName} — {StateBadgeText}";

    /// <summary>Vrai si une opération lancée par le launcher peut être interrompue.</summary>
    public bool CanCancelOperation => State == LauncherState.Busy && _operationCancellable;

    /// <summary>Annule sans interaction l'opération en cours.</summary>
    public void CancelOperationForExit()
    {
        // Cancels silently, without the "Annulation…" status that Cancel shows, and does nothing
        // for non-cancellable operations such as uninstall.
        if (_operationCancellable) _operationCts?.Cancel();
    }

    /// <summary>Résumé du jeu (communiqué depuis <c>launcher.json</c>).</summary>
    public string Publisher => _config.Publisher;
    public string Tagline => _config.Tagline;
    public string Description => _config.Description;
    public bool HasDescription => !string.IsNullOrWhiteSpace(_config.Description);

    /// <summary>URLs officielles du jeu, fournies par l'éditeur (aide, réseaux sociaux, boutique…).</summary>
    public IReadOnlyList<GameLinkItem> Links => _links ??= _config.Links
        .Select(l => new GameLinkItem(l.Label, l.Url, GameLinkItem.IconFor(l.Kind),
            new RelayCommand(() => _window.OpenUrl(l.Url), null))).ToList();

    /// <summary>
    /// Reads the config list directly, so it does not force the Links list to be built.
    /// </summary>
    public bool HasLinks => _config.Links.Count > 0;
    public string LauncherVersion { get; }

    /// <summary>Site web éventuel du jeu, tel que fourni par l'éditeur.</summary>
    public bool HasWebsite => !string.IsNullOrWhiteSpace(_config.WebsiteUrl);

    /// <summary>
    /// Set when the launcher shuts itself down after a successful uninstall or a close-on-launch;
    /// CanClose then lets the window close without asking.
    /// </summary>
    public bool IsExitConfirmed { get; private set; }

    // --- État de l'interface ---

    private LauncherState _state;
    /// <summary>
    /// Every derived display property and every command depends on this value, so the setter
    /// re-raises them all on each real change.
    /// </summary>
    public LauncherState State
    {
        get => _state;
        private set
        {
            // SetProperty returns false when the value is unchanged; the method then stops before
            // any notification or deferred launch.
            if (!SetProperty(ref _state, value)) return;
            OnPropertyChanged(nameof(PrimaryText));
            OnPropertyChanged(nameof(PrimaryIcon));
            OnPropertyChanged(nameof(StateBadgeText));
            OnPropertyChanged(nameof(BadgeKind));
            OnPropertyChanged(nameof(IsBusy));
            OnPropertyChanged(nameof(ShowLocateHint));
            OnPropertyChanged(nameof(ShowBrokenActions));
            OnPropertyChanged(nameof(ShowInstallInfo));
            OnPropertyChanged(nameof(ShowRailBadge));
            OnPropertyChanged(nameof(RailToolTip));
            OnPropertyChanged(nameof(DisplayStatusTitle));
            OnPropertyChanged(nameof(DisplayStatusDetail));
            // Re-queries CanExecute so the buttons follow the new state.
            RefreshCommands();

            // Lancement en attente (clic sur le raccourci) : on lance dès que l'état le permet.
            if (_launchWhenReady && value is not LauncherState.Checking)
            {
                _launchWhenReady = false;
                _ui.Post(_ => LaunchFromShortcut(), null);
            }
        }
    }
    public bool IsBusy => State == LauncherState.Busy;

    /// <summary>Jeu non installé, hors maintenance.</summary>
    public bool ShowLocateHint => State == LauncherState.NotInstalled && !_isMaintenance;

    /// <summary>Installation introuvable : actions « Localiser » / « Oublier ».</summary>
    public bool ShowBrokenActions => State == LauncherState.Broken;

    /// <summary>Vrai si l'installation a un emplacement connu et n'est pas cassée.</summary>
    public bool ShowInstallInfo => InstallPath != null && State != LauncherState.Broken;

    /// <summary>Texte du gros bouton principal selon l'état.</summary>
    public string PrimaryText => State switch
    {
        LauncherState.Busy => "ANNULER",
        LauncherState.Running => "EN JEU",
        _ when _isMaintenance => "MAINTENANCE",
        LauncherState.Checking => "CHARGEMENT",
        LauncherState.NotInstalled => "INSTALLER",
        LauncherState.Ready => "JOUER",
        LauncherState.UpdateAvailable => "METTRE À JOUR",
        LauncherState.Broken or LauncherState.NeedsRepair => "RÉPARER",
        _ => ""
    };

    /// <summary>Clé d'icône pour le bouton principal.</summary>
    public string PrimaryIcon => State switch
    {
        LauncherState.Busy => "Stop",
        LauncherState.Running => "Play",
        _ when _isMaintenance => "TrafficCone",
        LauncherState.Checking => "Refresh",
        LauncherState.NotInstalled => "Download",
        LauncherState.UpdateAvailable => "CloudDownload",
        LauncherState.Broken or LauncherState.NeedsRepair => "Wrench",
        _ => "Play"
    };

    /// <summary>Texte du badge d'état.</summary>
    public string StateBadgeText => State switch
    {
        LauncherState.Checking => "Vérification…",
        LauncherState.NotInstalled => "Non installé",
        LauncherState.Ready => IsOffline ? "Installé · hors ligne" : "Installé",
        LauncherState.UpdateAvailable => "Mise à jour disponible",
        LauncherState.Broken => "Installation introuvable",
        LauncherState.NeedsRepair => "Réparation nécessaire",
        LauncherState.Busy => "Opération en cours",
        LauncherState.Running => "En jeu",
        _ => ""
    };

    /// <summary>Type du badge d'état (success/warning/info).</summary>
    public DialogKind BadgeKind => State switch
    {
        LauncherState.Ready or LauncherState.Running => DialogKind.Success,
        LauncherState.Broken or LauncherState.NeedsRepair => DialogKind.Warning,
        _ => DialogKind.Info
    };

    /// <summary>
    /// Raw status set by the state logic; the view binds to DisplayStatusTitle, which can replace
    /// it with the maintenance notice.
    /// </summary>
    private string _statusTitle = "Chargement…";
    public string StatusTitle
    {
        get => _statusTitle;
        private set { if (SetProperty(ref _statusTitle, value)) OnPropertyChanged(nameof(DisplayStatusTitle)); }
    }

    private string _statusDetail = "";
    public string StatusDetail
    {
        get => _statusDetail;
        private set { if (SetProperty(ref _statusDetail, value)) OnPropertyChanged(nameof(DisplayStatusDetail)); }
    }

    /// <summary>Texte réellement affiché : en maintenance (hors opération), l'avis de maintenance.</summary>
    public string DisplayStatusTitle =>
        _isMaintenance && State != LauncherState.Busy ? "Maintenance en cours" : StatusTitle;

    /// <summary>
    /// During maintenance and outside an operation, the detail depends only on whether the game is
    /// still Running; otherwise the raw StatusDetail is shown.
    /// </summary>
    public string DisplayStatusDetail => _isMaintenance && State != LauncherState.Busy
        ? (State == LauncherState.Running
            ? "Le jeu déjà lancé n'est pas fermé. Seule la désinstallation des jeux reste possible."
            : "Seule la désinstallation des jeux reste possible (menu « … »).")
        : StatusDetail;

    /// <summary>Mode maintenance : bloque toutes les actions sauf la désinstallation et l'annulation.</summary>
    public bool IsMaintenance
    {
        // Set from outside this class, presumably when the server announces maintenance; every
        // command that isn't marked allowed in maintenance checks it through Command.
        get => _isMaintenance;
        set
        {
            if (!SetProperty(ref _isMaintenance, value)) return;
            // Turning maintenance on drops any pending shortcut launch so it doesn't fire once the
            // state settles.
            if (value) _launchWhenReady = false;

            OnPropertyChanged(nameof(PrimaryText));
            OnPropertyChanged(nameof(PrimaryIcon));
            OnPropertyChanged(nameof(DisplayStatusTitle));
            OnPropertyChanged(nameof(DisplayStatusDetail));
            OnPropertyChanged(nameof(ShowLocateHint));
            OnPropertyChanged(nameof(ShowWebsite));
            RefreshCommands();

            Log.Info($"[{GameId}] Mode maintenance {(value ? "activé" : "terminé")}.");
            // When maintenance ends in an idle state, a silent foreground check runs again, since
            // checks were skipped while it was active; Busy, Running and Checking are left alone.
            if (!value && State is LauncherState.NotInstalled or LauncherState.Ready or LauncherState.UpdateAvailable
                or LauncherState.Broken or LauncherState.NeedsRepair)
                Fire(() => CheckForUpdatesAsync(false, false));
        }
    }

    /// <summary>Site web masqué en maintenance.</summary>
    public bool ShowWebsite => HasWebsite && !_isMaintenance;

    /// <summary>Refuse l'action pendant la maintenance.</summary>
    private bool BlockedByMaintenance()
    {
        // Shared guard for the user actions. It logs and shows an auto-hiding warning banner, and
        // the caller returns when it gets true.
        if (!_isMaintenance) return false;
        Log.Info($"[{GameId}] Action refusée : mode maintenance.");
        ShowBanner("Maintenance en cours",
            "Cette action est indisponible pendant la maintenance. Merci de revenir plus tard : seule la désinstallation reste possible.",
            DialogKind.Warning, autoHide: true);
        return true;
    }

    // --- Progression ---

    private string _stepText = "";
    /// <summary>
    /// "Étape n/m" text built by OnProgress, empty for single-step work.
    /// </summary>
    public string StepText { get => _stepText; private set => SetProperty(ref _stepText, value); }

    private double _progressValue;
    /// <summary>
    /// Percentage from 0 to 100, clamped in OnProgress.
    /// </summary>
    public double ProgressValue { get => _progressValue; private set => SetProperty(ref _progressValue, value); }

    private bool _isProgressIndeterminate;
    public bool IsProgressIndeterminate { get => _isProgressIndeterminate; private set => SetProperty(ref _isProgressIndeterminate, value); }

    private bool _showProgress;
    public bool ShowProgress { get => _showProgress; private set => SetProperty(ref _showProgress, value); }

    // --- Détails affichés ---

    private string? _installedVersion;
    /// <summary>
    /// Null means nothing is known; an empty string means installed but of unknown version.
    /// InstalledVersionText shows these as "—" and "Inconnue".
    /// </summary>
    public string? InstalledVersion
    {
        get => _installedVersion;
        private set { if (SetProperty(ref _installedVersion, value)) OnPropertyChanged(nameof(InstalledVersionText)); }
    }
    public string InstalledVersionText => InstalledVersion is null ? "—" : InstalledVersion.Length > 0 ? InstalledVersion : "Inconnue";

    private string? _latestVersion;
    public string? LatestVersion
    {
        get => _latestVersion;
        private set { if (SetProperty(ref _latestVersion, value)) OnPropertyChanged(nameof(LatestVersionText)); }
    }
    /// <summary>
    /// Falls back to "Hors ligne" only when no manifest was ever fetched; after a failed refetch
    /// the older version stays shown.
    /// </summary>
    public string LatestVersionText => LatestVersion ?? (IsOffline ? "Hors ligne" : "—");

    private string? _installPath;
    public string? InstallPath
    {
        get => _installPath;
        // ShowInstallInfo depends on this value, so it is re-raised on change.
        private set { if (SetProperty(ref _installPath, value)) OnPropertyChanged(nameof(ShowInstallInfo)); }
    }

    private string _installSizeText = "—";
    public string InstallSizeText { get => _installSizeText; private set => SetProperty(ref _installSizeText, value); }

    private bool _isOffline;
    /// <summary>
    /// Set by TryFetchManifestAsync: false after a successful fetch, true after any refused or
    /// failed fetch.
    /// </summary>
    public bool IsOffline
    {
        get => _isOffline;
        private set
        {
            if (!SetProperty(ref _isOffline, value)) return;
            OnPropertyChanged(nameof(LatestVersionText));
            OnPropertyChanged(nameof(StateBadgeText));
            OnPropertyChanged(nameof(RailToolTip));
        }
    }

    // --- Bandeau ---

    private string _bannerTitle = "";
    public string BannerTitle { get => _bannerTitle; private set => SetProperty(ref _bannerTitle, value); }

    private string _bannerMessage = "";
    public string BannerMessage { get => _bannerMessage; private set => SetProperty(ref _bannerMessage, value); }

    private DialogKind _bannerKind;
    /// <summary>
    /// Also decides the banner colour; ShowUninstallBanner picks Warning when some files or folders
    /// could not be removed.
    /// </summary>
    public DialogKind BannerKind { get => _bannerKind; private set => SetProperty(ref _bannerKind, value); }

    private bool _isBannerVisible;
    public bool IsBannerVisible { get => _isBannerVisible; private set => SetProperty(ref _isBannerVisible, value); }

    private bool _hasChangelog;
    public bool HasChangelog { get => _hasChangelog; private set => SetProperty(ref _hasChangelog, value); }

    // --- Commandes ---

    public RelayCommand PrimaryCommand { get; }
    public RelayCommand CancelCommand { get; }
    public RelayCommand CheckUpdatesCommand { get; }
    public RelayCommand VerifyCommand { get; }
    public RelayCommand RepairCommand { get; }
    public RelayCommand LocateCommand { get; }
    public RelayCommand ForgetCommand { get; }
    public RelayCommand UninstallCommand { get; }
    public RelayCommand OpenFolderCommand { get; }
    public RelayCommand OpenSettingsCommand { get; }
    public RelayCommand OpenWebsiteCommand { get; }
    public RelayCommand DismissBannerCommand { get; }

    /// <summary>
    /// Every command is registered here for RefreshCommands. Unless allowedInMaintenance is set,
    /// the given condition is wrapped so the command is disabled whenever maintenance is on, and a
    /// null condition then means always enabled outside maintenance.
    /// </summary>
    private RelayCommand Command(Action execute, Func<bool>? canExecute = null, bool allowedInMaintenance = false)
    {
        var command = new RelayCommand(execute,
            allowedInMaintenance ? canExecute : () => !_isMaintenance && (canExecute?.Invoke() ?? true));
        _commands.Add(command);
        return command;
    }

    /// <summary>
    /// Must run after any change that a CanExecute reads, chiefly State and the maintenance flag.
    /// </summary>
    private void RefreshCommands()
    {
        foreach (var command in _commands) command.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// While Busy the button only cancels, so it is enabled exactly when the operation is
    /// cancellable, even during maintenance; Checking and Running disable it.
    /// </summary>
    private bool CanExecutePrimary() => State switch
    {
        LauncherState.Busy => _operationCancellable,
        _ when _isMaintenance => false,
        LauncherState.Checking or LauncherState.Running => false,
        _ => true
    };

    private void ExecutePrimary()
    {
        // Cancelling a Busy operation bypasses the maintenance guard; every other primary action
        // is refused during maintenance.
        if (State != LauncherState.Busy && BlockedByMaintenance()) return;

        // Checking and Running have no case here because CanExecutePrimary already disables the
        // button in those states.
        switch (State)
        {
            case LauncherState.NotInstalled:
                Fire(InstallAsync);
                break;
            case LauncherState.Ready:
                Play();
                break;
            case LauncherState.UpdateAvailable:
                Fire(UpdateAsync);
                break;
            case LauncherState.Broken:
            case LauncherState.NeedsRepair:
                Fire(() => RepairAsync(false));
                break;
            case LauncherState.Busy:
                Cancel();
                break;
        }
    }

    // --- Initialisation ---

    public async Task InitializeAsync(bool uninstallRequested)
    {
        // Entry point after construction. It loads the local state, runs the uninstall flow if
        // asked, then does the first update check and starts the periodic timer.
        Log.Info($"[{GameId}] Initialisation de {GameName} (launcher {LauncherVersion}, thème « {ThemeName} »)");
        RefreshInstallState();

        // An uninstall request shuts the launcher down when the game isn't registered or the
        // uninstall succeeds; if the user declines or it fails, startup continues normally.
        if (uninstallRequested)
        {
            if (_registration == null)
            {
                _dialogs.Show("Désinstallation", $"{GameName} n'est pas installé.", DialogKind.Info);
                _window.Shutdown();
                return;
            }
            if (await UninstallAsync())
            {
                IsExitConfirmed = true;
                _window.Shutdown();
                return;
            }
        }

        await CheckForUpdatesAsync(false, false);
        // Started without awaiting, so InitializeAsync returns; the loop ends when _lifetime is
        // cancelled.
        _ = RunPeriodicChecksAsync();
    }

    /// <summary>
    /// Fetches the manifest and shows the resulting state without the banners, auto-update or
    /// periodic checks of InitializeAsync.
    /// </summary>
    public async Task PreviewAsync()
    {
        await TryFetchManifestAsync();
        RefreshInstallState();
    }

    private async Task RunPeriodicChecksAsync()
    {
        // A zero or negative interval turns periodic checks off.
        if (_config.UpdateCheckIntervalMinutes <= 0) return;

        using var timer = new PeriodicTimer(TimeSpan.FromMinutes(_config.UpdateCheckIntervalMinutes));
        try
        {
            // WaitForNextTickAsync throws OperationCanceledException once Dispose cancels
            // _lifetime, which the empty catch turns into a normal exit.
            while (await timer.WaitForNextTickAsync(_lifetime.Token))
            {
                // Only idle states are checked, as background checks, so no Checking state,
                // progress or offline banner appears; an update found here can still start
                // automatically through AutoUpdate.
                if (State is LauncherState.NotInstalled or LauncherState.Ready or LauncherState.UpdateAvailable)
                    await CheckForUpdatesAsync(false, true);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            Log.Error("Recherche périodique de mises à jour interrompue", ex);
        }
    }

    /// <summary>
    /// Decides the state from the inputs in a fixed priority order: not registered, then missing
    /// files, then a running game, then a pending repair, then a version mismatch, else Ready. Each
    /// branch also sets the matching status texts.
    /// </summary>
    private void RefreshInstallState()
    {
        _registration = _registry.Read();
        if (_registration == null)
        {
            _localState = null;
            InstallPath = null;
            InstalledVersion = null;
            InstallSizeText = "—";
            State = LauncherState.NotInstalled;
            StatusTitle = "Prêt à installer";
            // With a manifest the detail shows the download size and the required space; without
            // one it only explains the offline case.
            StatusDetail = _manifest == null
                ? (IsOffline ? "Serveur injoignable : une connexion Internet est nécessaire pour installer le jeu." : "")
                : $"Téléchargement : {Format.Bytes(_manifest.Archive.Size)}  •  Espace requis : {Format.Bytes(_manifest.TotalSize)}";
            return;
        }

        string directory = _registration.InstallPath;
        InstallPath = directory;
        // Only loads the local state if the folder exists; a missing folder leaves it null and
        // falls into Broken below.
        _localState = Directory.Exists(directory) ? InstallStateStore.Load(directory) : null;

        // A registered game counts as Broken when either its folder or its executable is missing.
        // The executable is resolved through GetExecutable, so a stale local or registry
        // executable name also yields Broken.
        if (!Directory.Exists(directory) || !File.Exists(GetExecutablePath(directory)))
        {
            // An empty registry version becomes null so the version text shows "—" rather than
            // "Inconnue".
            InstalledVersion = string.IsNullOrEmpty(_registration.Version) ? null : _registration.Version;
            InstallSizeText = "—";
            State = LauncherState.Broken;
            StatusTitle = "Installation introuvable";
            StatusDetail = "Les fichiers du jeu ont été déplacés ou supprimés.";
            ShowBanner("Le jeu est introuvable",
                $"Le jeu est enregistré dans « {directory} », mais ses fichiers n'y sont plus. Vous pouvez le réparer (nouveau téléchargement), indiquer son nouvel emplacement, ou oublier cette installation.",
                DialogKind.Warning, autoHide: false);
            return;
        }

        // A local state with an empty version yields "", which fails the comparison below and
        // reports an update with the unknown-version text.
        InstalledVersion = _localState?.Version ?? _registration.Version;
        // The size is shown only when the local state lists files; a state created by LocateAsync
        // has none and shows "—".
        InstallSizeText = _localState?.Files is { Count: > 0 } ? Format.Bytes(_localState.TotalSize) : "—";

        // Checked before the repair and update branches, so a tracked, still-running game always
        // shows Running.
        if (_gameProcess is { HasExited: false })
        {
            State = LauncherState.Running;
            StatusTitle = "Jeu en cours d'exécution";
            StatusDetail = "Le launcher se réactivera à la fermeture du jeu.";
            return;
        }

        if (_needsRepair)
        {
            State = LauncherState.NeedsRepair;
            StatusTitle = "Des fichiers sont endommagés";
            StatusDetail = "La réparation ne retélécharge que les fichiers concernés.";
            return;
        }

        // The comparison is ordinal and exact, so any textual difference counts as an update:
        // "1.0" against "1.0.0" reports UpdateAvailable.
        if (_manifest != null && !string.Equals(InstalledVersion, _manifest.Version, StringComparison.Ordinal))
        {
            State = LauncherState.UpdateAvailable;
            StatusTitle = $"Mise à jour disponible : version {_manifest.Version}";
            StatusDetail = string.IsNullOrEmpty(InstalledVersion)
                ? "Version installée inconnue : seuls les fichiers différents seront téléchargés."
                : $"Version installée : {InstalledVersion}";
            return;
        }

        State = LauncherState.Ready;
        StatusTitle = IsOffline ? "Prêt à jouer (hors ligne)" : "Prêt à jouer";
        StatusDetail = $"Version {InstalledVersionText}";
    }

    /// <summary>Exécutable du jeu : état local, registre, manifest, puis config locale.</summary>
    private string GetExecutable()
    {
        // Uses the first non-blank source among local state and registry, then the manifest, then
        // the config; the last two are chosen with ?? and so are not checked for blank.
        if (!string.IsNullOrWhiteSpace(_localState?.Executable)) return _localState.Executable;
        if (!string.IsNullOrWhiteSpace(_registration?.Executable)) return _registration.Executable;
        return _manifest?.Executable ?? _config.GameExecutable;
    }

    /// <summary>
    /// Both slash kinds are turned into the platform separator, so "bin/Game.exe" and
    /// "bin\Game.exe" resolve to the same path under the install folder.
    /// </summary>
    private string GetExecutablePath(string installDir) => Path.Combine(
        installDir, GetExecutable().Replace('/', Path.DirectorySeparatorChar).Replace('\\', Path.DirectorySeparatorChar));

    /// <summary>Enregistre ou met à jour l'installation (registre + raccourci Bureau) de ce jeu.</summary>
    private void Register(string directory, InstallState state)
    {
        // The folder is stored as a full path; the installed size is passed alongside the
        // registration.
        _registry.Write(new GameRegistration(Path.GetFullPath(directory), state.Version, state.Executable, state.InstalledAt), state.TotalSize);
        // Refreshes the existing desktop shortcut after each registration, so it follows a new
        // install path.
        _shortcuts.RefreshDesktopShortcut();
    }

    /// <summary>
    /// Returns the manifest or null and never throws. On success it caches the manifest, updates
    /// LatestVersion and the changelog and clears the offline flag. On failure it keeps the
    /// previous _manifest.
    /// </summary>
    private async Task<GameManifest?> TryFetchManifestAsync()
    {
        try
        {
            var manifest = await _manifestClient.FetchAsync(_lifetime.Token);
            // Cleared first so an earlier security refusal no longer changes the message once a
            // fetch succeeds.
            _manifestRefusal = null;
            // A different GameId in the manifest is only logged; the manifest is still accepted
            // and used.
            if (!string.IsNullOrEmpty(manifest.GameId) &&
                !string.Equals(manifest.GameId, _config.GameId, StringComparison.OrdinalIgnoreCase))
            {
                Log.Warn($"GameId du manifest ({manifest.GameId}) différent de launcher.json ({_config.GameId}).");
            }

            _manifest = manifest;
            LatestVersion = manifest.Version;
            IsOffline = false;

            Changelog.Clear();
            foreach (var entry in manifest.Changelog) Changelog.Add(entry);
            HasChangelog = Changelog.Count > 0;

            return manifest;
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested)
        {
            return null;
        }
        catch (ContentSecurityException ex)
        {
            _manifestRefusal = ex.Message;
            IsOffline = true;
            return null;
        }
        catch (Exception ex)
        {
            Log.Error("Impossible de récupérer le manifest", ex);
            _manifestRefusal = null;
            IsOffline = true;
            return null;
        }
    }

    /// <summary>Motif du refus du dernier manifest (signature invalide), sinon <c>null</c>.</summary>
    private string? _manifestRefusal;

    /// <summary>Message uniforme quand on ne peut pas interroger le serveur.</summary>
    private void ShowManifestUnavailable(string offlineMessage, DialogKind kind = DialogKind.Error)
    {
        // Depends on _manifestRefusal from the fetch that just failed; a refusal always shows the
        // security dialog with Error, whatever kind the caller passed.
        if (_manifestRefusal is { } refusal)
        {
            _dialogs.Show("Mise à jour bloquée par sécurité",
                "Les informations publiées sur le serveur n'ont pas une signature valide : elles sont refusées pour protéger votre PC.\n\n" +
                $"{refusal}\n\nVous pouvez continuer à jouer à la version installée. Si le problème persiste, prévenez l'éditeur du jeu.",
                DialogKind.Error);
            return;
        }
        _dialogs.Show("Serveur injoignable", offlineMessage, kind);
    }

    /// <summary>
    /// userInitiated allows the server dialog and the "up to date" banner. background skips the
    /// Checking state and the progress bar, and with them every offline banner.
    /// </summary>
    private async Task CheckForUpdatesAsync(bool userInitiated, bool background = false)
    {
        // Never interrupts an operation or a running game, and a launcher self-install also
        // suppresses the check.
        if (State is LauncherState.Busy or LauncherState.Running) return;
        if (_isMaintenance)
        {
            if (userInitiated) BlockedByMaintenance();
            return;
        }
        if (_launcherUpdates?.IsInstalling ?? false) return;

        if (!background)
        {
            State = LauncherState.Checking;
            StatusTitle = "Recherche de mises à jour…";
            StatusDetail = "";
            IsProgressIndeterminate = true;
            ShowProgress = true;
        }

        GameManifest? manifest = await TryFetchManifestAsync();

        if (!background)
        {
            ShowProgress = false;
            IsProgressIndeterminate = false;
        }

        // Une opération a démarré pendant la requête : on ne touche pas à son état.
        if (State is LauncherState.Busy or LauncherState.Running) return;
        if (_launcherUpdates?.IsInstalling ?? false) return;

        // Recomputes the state from the new manifest; any failure message below is chosen from the
        // state that results.
        RefreshInstallState();
        if (_isMaintenance) return; // la maintenance a été activée pendant la recherche

        // Without a manifest, a user-initiated check shows a dialog. An automatic foreground check
        // shows a persistent banner, a security one if the manifest was refused and otherwise an
        // offline one; a Broken install keeps its own banner.
        if (manifest is null)
        {
            if (userInitiated)
                ShowManifestUnavailable("Impossible de contacter le serveur de mises à jour. Vérifiez votre connexion Internet puis réessayez.", DialogKind.Warning);
            else if (!background && State != LauncherState.Broken && _manifestRefusal is not null)
                ShowBanner("Mise à jour bloquée par sécurité", "Les informations publiées sur le serveur n'ont pas une signature valide : elles sont ignorées. Vous pouvez tout de même jouer.", DialogKind.Error, autoHide: false);
            else if (!background && State != LauncherState.Broken)
                ShowBanner("Mode hors ligne", State == LauncherState.NotInstalled
                        ? "Le serveur est injoignable : une connexion Internet est nécessaire pour installer le jeu."
                        : "Le serveur de mises à jour est injoignable. Vous pouvez tout de même jouer.",
                    DialogKind.Warning, autoHide: false);
            return;
        }

        // UpdateAvailable here comes from RefreshInstallState comparing versions. AutoUpdate
        // starts the update right away; otherwise a persistent banner invites the user to click.
        if (State == LauncherState.UpdateAvailable)
        {
            if (_settings.AutoUpdate)
                await UpdateAsync();
            else
                ShowBanner("Mise à jour disponible",
                    $"La version {manifest.Version} est disponible. Cliquez sur « Mettre à jour » pour l'installer.",
                    DialogKind.Info, autoHide: false);
        }
        else if (userInitiated && State == LauncherState.Ready)
        {
            ShowBanner("Le jeu est à jour", $"Vous disposez de la dernière version ({manifest.Version}).", DialogKind.Success);
        }
    }

    // --- Opérations avec progression ---

    private async Task<bool> RunOperationAsync(string title, Func<IProgress<OperationProgress>, CancellationToken, Task> work,
        bool cancellable = true, bool allowedInMaintenance = false)
    {
        if (State == LauncherState.Busy) return false;
        if (!allowedInMaintenance && BlockedByMaintenance()) return false;

        // Linked to _lifetime, so disposing the view model also cancels the work, besides the
        // user's Cancel.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        _operationCts = cts;
        _operationCancellable = cancellable;
        // Any banner is hidden so it doesn't sit over the progress display.
        HideBanner();
        State = LauncherState.Busy;
        StatusTitle = title;
        StatusDetail = "Préparation…";
        StepText = "";
        ProgressValue = 0;
        IsProgressIndeterminate = true;
        ShowProgress = true;

        // Progress<T> posts its callback to the synchronization context captured when it is
        // created, here the UI context, so OnProgress updates bindings on the UI thread.
        var progress = new Progress<OperationProgress>(OnProgress);
        bool success = false;
        try
        {
            await work(progress, cts.Token);
            success = true;
        }
        catch (OperationCanceledException) when (cts.IsCancellationRequested)
        {
            Log.Info($"{title} : annulé par l'utilisateur.");
            // During shutdown the cancellation is only logged and no banner is shown.
            if (!_lifetime.IsCancellationRequested)
                ShowBanner("Opération annulée",
                    "Les données déjà téléchargées sont conservées : la prochaine tentative reprendra là où elle s'est arrêtée.",
                    DialogKind.Warning);
        }
        catch (Exception ex)
        {
            Log.Error($"{title} : échec", ex);
            _dialogs.Show($"{title} : échec", FriendlyMessage(ex), DialogKind.Error);
        }
        finally
        {
            _operationCts = null;
            _operationCancellable = false;
            ShowProgress = false;
            IsProgressIndeterminate = false;
            ProgressValue = 0;
            StepText = "";
            // The field is written directly to skip the setter's notifications and its
            // deferred-launch check. Since RefreshInstallState never assigns Checking, its State
            // assignment then always registers as a change and raises every notification and
            // command refresh once, with the final state.
            _state = LauncherState.Checking;
            RefreshInstallState();
        }
        return success;
    }

    /// <summary>
    /// Ignores reports that arrive after the operation ended, which the State check catches, or
    /// after it was cancelled, so the "Annulation…" text from Cancel stays shown.
    /// </summary>
    private void OnProgress(OperationProgress p)
    {
        if (State != LauncherState.Busy) return;
        if (_operationCts is { IsCancellationRequested: true }) return;

        StatusTitle = p.Title;
        StatusDetail = p.Detail;
        IsProgressIndeterminate = p.IsIndeterminate;
        ProgressValue = Math.Clamp(p.Percent, 0, 100);
        // For example Step 2 and StepCount 3 give "Étape 2/3"; a single-step task shows nothing. A
        // Percent of 130 is shown as 100.
        StepText = p.StepCount > 1 ? $"Étape {p.Step}/{p.StepCount}" : "";
    }

    private void Cancel()
    {
        // Does nothing without a running cancellable operation, and repeated clicks after the
        // first are ignored.
        if (_operationCts == null || !_operationCancellable || _operationCts.IsCancellationRequested) return;
        StatusTitle = "Annulation…";
        StatusDetail = "";
        IsProgressIndeterminate = true;
        // Only requests cancellation; the operation itself ends through the
        // OperationCanceledException path in RunOperationAsync.
        _operationCts.Cancel();
    }

    /// <summary>
    /// Always fetches a fresh manifest so the sizes and files match what is currently published.
    /// </summary>
    private async Task InstallAsync()
    {
        if (BlockedByMaintenance()) return;

        GameManifest? manifest = await TryFetchManifestAsync();
        if (manifest == null)
        {
            RefreshInstallState();
            ShowManifestUnavailable("Impossible de récupérer les informations du jeu. Vérifiez votre connexion Internet puis réessayez.", DialogKind.Error);
            return;
        }

        // The space figure passed is the archive size plus the total installed size; the folder
        // starts at the last chosen one or the expanded default.
        InstallOptions? options = _dialogs.AskInstallOptions(_config.GameName,
            _lastInstallDirectory ?? _config.ExpandedDefaultInstallDirectory,
            manifest.Archive.Size, manifest.Archive.Size + manifest.TotalSize);
        // Null means the dialog was dismissed.
        if (options == null) return;
        _lastInstallDirectory = options.Directory;

        // The registry and desktop shortcut are written inside the operation, so a failure to
        // register counts as a failed install.
        bool ok = await RunOperationAsync("Installation", async (progress, ct) =>
        {
            InstallState state = await _installer.InstallAsync(manifest, options.Directory, progress, ct);
            Register(options.Directory, state);
            _needsRepair = false;
        });
        if (!ok) return;

        // The optional new shortcut is only created after a successful install; Register already
        // refreshes an existing one.
        if (options.CreateDesktopShortcut) _shortcuts.CreateDesktopShortcut();
        ShowBanner("Installation terminée", $"{GameName} est installé. Bon jeu !", DialogKind.Success);
    }

    private async Task UpdateAsync()
    {
        if (BlockedByMaintenance()) return;
        // The folder is captured before the await so a state change during the fetch can't change
        // the target.
        string? dir = InstallPath;
        if (dir == null) return;

        GameManifest? manifest = await TryFetchManifestAsync();
        if (manifest == null)
        {
            RefreshInstallState();
            ShowManifestUnavailable("Impossible de télécharger la mise à jour. Vérifiez votre connexion Internet puis réessayez.", DialogKind.Error);
            return;
        }

        bool ok = await RunOperationAsync($"Mise à jour vers la version {manifest.Version}", async (progress, ct) =>
        {
            // A fresh manifest is used so the update goes to the version currently published, not
            // to a cached one.
            InstallState state = await _installer.UpdateAsync(manifest, dir, progress, ct, false);
            Register(dir, state);
            _needsRepair = false;
        });
        if (ok)
            ShowBanner("Mise à jour terminée", $"{GameName} est à jour (version {manifest.Version}).", DialogKind.Success);
    }

    /// <summary>
    /// cacheIsFresh is true only when VerifyIntegrityAsync has just compared the folder, which lets
    /// the repair go through UpdateAsync instead of the installer's RepairAsync.
    /// </summary>
    private async Task RepairAsync(bool cacheIsFresh = false)
    {
        if (BlockedByMaintenance()) return;
        string? dir = InstallPath;
        if (dir == null) return;

        // Registry and desktop shortcuts are brought in line with the launcher location first,
        // even if the repair is then refused, and the result is reported through ShowLinksBanner
        // on each exit path.
        string? linksRepaired = RepairLauncherLinks();
        void ShowLinksBanner()
        {
            if (linksRepaired != null)
                ShowBanner("Raccourci du Bureau mis à jour", linksRepaired, DialogKind.Success);
        }

        GameManifest? manifest = await TryFetchManifestAsync();
        if (manifest == null)
        {
            RefreshInstallState();
            ShowManifestUnavailable("La réparation nécessite une connexion au serveur. Vérifiez votre connexion Internet puis réessayez.", DialogKind.Error);
            ShowLinksBanner();
            return;
        }

        // A Broken install means a full download into the registered folder, so the user confirms
        // it and the drive, write access and free space are checked before starting.
        if (State == LauncherState.Broken)
        {
            if (!_dialogs.Confirm("Réparer le jeu",
                    $"Le jeu va être téléchargé à nouveau dans :\n{dir}\n\nTaille du téléchargement : {Format.Bytes(manifest.Archive.Size)}",
                    "Réparer", "Annuler", DialogKind.Question))
            {
                ShowLinksBanner();
                return;
            }

            // Path.GetPathRoot yields the drive, for example "E:\"; an unplugged drive makes
            // Directory.Exists false.
            string? root = Path.GetPathRoot(dir);
            if (string.IsNullOrEmpty(root) || !Directory.Exists(root))
            {
                _dialogs.Show("Lecteur introuvable",
                    $"Le lecteur « {root} » n'est pas disponible. Branchez-le, localisez le jeu à un autre endroit ou oubliez cette installation.",
                    DialogKind.Warning);
                ShowLinksBanner();
                return;
            }

            if (!PathHelper.TryEnsureWritable(dir, out string? error))
            {
                _dialogs.Show("Réparation impossible", error, DialogKind.Error);
                ShowLinksBanner();
                return;
            }

            // Needs the archive plus the extracted files. For example a 2 GB archive and 5 GB of
            // files need 7 GB, so 6 GB free is refused.
            long required = manifest.Archive.Size + manifest.TotalSize;
            long available = PathHelper.GetAvailableFreeSpace(dir);
            // A negative value from GetAvailableFreeSpace skips the free space check instead of
            // blocking the repair.
            if (available >= 0 && available < required)
            {
                _dialogs.Show("Espace disque insuffisant",
                    $"{Format.Bytes(required)} sont nécessaires, mais seulement {Format.Bytes(available)} sont disponibles sur ce lecteur.",
                    DialogKind.Error);
                ShowLinksBanner();
                return;
            }
        }

        bool ok = await RunOperationAsync("Réparation", async (progress, ct) =>
        {
            InstallState state = cacheIsFresh && Directory.Exists(dir)
                ? await _installer.UpdateAsync(manifest, dir, progress, ct, false)
                : await _installer.RepairAsync(manifest, dir, progress, ct);
            Register(dir, state);
            _needsRepair = false;
        });

        if (ok)
            ShowBanner("Réparation terminée", linksRepaired == null
                    ? "Tous les fichiers du jeu sont de nouveau intègres."
                    : $"Tous les fichiers du jeu sont de nouveau intègres. {linksRepaired}",
                DialogKind.Success);
        else
            ShowLinksBanner();
    }

    /// <summary>Remet le registre et les raccourcis du Bureau en phase avec l'emplacement actuel du launcher.</summary>
    private string? RepairLauncherLinks()
    {
        // Returns a message describing the shortcuts that were changed, or null when none were or
        // when anything throws; the exception is logged and never stops the repair.
        try
        {
            _registry.RefreshLauncherPath();

            int retargeted = 0;
            foreach (DesktopShortcut shortcut in _shortcuts.FindDesktopShortcuts())
            {
                // Shortcuts that already open this launcher are left alone. One whose target still
                // exists is a working copy of another launcher, so redirecting it needs the user's
                // consent, while one with a missing target is redirected without asking.
                if (shortcut.PointsToThisLauncher) continue;
                if (shortcut.TargetExists && !_dialogs.Confirm("Raccourci du Bureau",
                        $"Le raccourci « {shortcut.Name} » ouvre un autre exemplaire du launcher :\n{shortcut.TargetPath}\n\n" +
                        $"Le rediriger vers ce launcher ?\n{_shortcuts.LauncherPath}",
                        "Rediriger", "Ne pas modifier", DialogKind.Question))
                    continue;
                if (_shortcuts.RetargetDesktopShortcut(shortcut)) retargeted++;
            }

            int renamed = _shortcuts.RenameDesktopShortcuts();

            // The two counts become sentences. For example 2 redirected and 1 renamed join into
            // two sentences; 0 of both gives null.
            string? retargetedText = retargeted switch
            {
                0 => null,
                1 => "Le raccourci du Bureau a été mis à jour vers l'emplacement actuel du launcher.",
                _ => $"{retargeted} raccourcis du Bureau ont été mis à jour vers l'emplacement actuel du launcher."
            };
            string? renamedText = renamed switch
            {
                0 => null,
                1 => $"Le raccourci du Bureau a été renommé « {_shortcuts.ShortcutName} ».",
                _ => $"{renamed} raccourcis du Bureau ont été renommés « {_shortcuts.ShortcutName} »."
            };

            return retargetedText == null ? renamedText
                : renamedText == null ? retargetedText
                : $"{retargetedText} {renamedText}";
        }
        catch (Exception ex)
        {
            Log.Error("Vérification des raccourcis du Bureau", ex);
            return null;
        }
    }

    /// <summary>
    /// Compares the installed files with the manifest, or offline with the hashes kept in the local
    /// state. Depending on the result it then offers an update or a repair.
    /// </summary>
    private async Task VerifyIntegrityAsync()
    {
        if (BlockedByMaintenance()) return;
        string? dir = InstallPath;
        if (dir == null) return;

        GameManifest? manifest = await TryFetchManifestAsync();
        bool offline = manifest == null;
        // Read from disk again instead of reusing _localState, so the check uses the latest saved
        // file list.
        InstallState? state = InstallStateStore.Load(dir);

        if (manifest == null)
        {
            if (state == null || state.Files.Count == 0)
            {
                RefreshInstallState();
                _dialogs.Show("Vérification impossible",
                    "Le serveur est injoignable et aucune empreinte locale n'est disponible. Réessayez une fois connecté.",
                    DialogKind.Warning);
                return;
            }
            // Offline, the manifest is rebuilt from the local state so files can be compared with
            // what was installed. This is impossible when the state is missing or lists no files.
            manifest = GameManifest.FromInstallState(state);
        }

        // Only an online manifest with a different version can prove that differences come from an
        // update rather than damage.
        bool differentVersion = !offline && !string.Equals(InstalledVersion, manifest.Version, StringComparison.Ordinal);
        VerifyResult? result = null;

        bool ok = await RunOperationAsync("Vérification de l'intégrité", async (progress, ct) =>
        {
            // Without a saved state a new one is built from the displayed version and the resolved
            // executable; VerifyAsync is passed this object, and it is saved as it stands once
            // verification returns.
            InstallState current = state ?? new InstallState { Version = InstalledVersion ?? "", Executable = GetExecutable() };
            result = await _installer.VerifyAsync(manifest, dir, current, false, progress, ct, 0, 0, "Vérification de l'intégrité");
            InstallStateStore.Save(dir, current);
        });
        // A failed or cancelled verification was already reported by RunOperationAsync.
        if (!ok || result == null) return;

        if (result.IsValid)
        {
            _needsRepair = false;
            RefreshInstallState();
            _dialogs.Show("Fichiers intègres",
                $"Les {result.TotalFiles} fichiers du jeu ont été vérifiés : aucun problème détecté.",
                DialogKind.Success);
            return;
        }

        string summary =
            $"{Format.Plural(result.MissingFiles.Count, "fichier manquant", "fichiers manquants")} et " +
            $"{Format.Plural(result.CorruptedFiles.Count, "fichier différent", "fichiers différents")} " +
            $"({Format.Bytes(result.BadBytes)} à télécharger).";

        // Files that differ from a newer server version are expected, so an update is offered
        // instead of marking the install as damaged.
        if (differentVersion)
        {
            RefreshInstallState();
            if (_dialogs.Confirm("Mise à jour nécessaire",
                    $"{summary}\n\nLa version {manifest.Version} est disponible sur le serveur. Mettre à jour maintenant ?",
                    "Mettre à jour", "Plus tard", DialogKind.Info))
                await UpdateAsync();
            return;
        }

        // Set before RefreshInstallState so the state becomes NeedsRepair right away.
        _needsRepair = true;
        RefreshInstallState();

        if (offline)
        {
            _dialogs.Show("Fichiers endommagés", $"{summary}\n\nConnectez-vous à Internet pour réparer le jeu.", DialogKind.Warning);
            return;
        }

        if (_dialogs.Confirm("Fichiers endommagés", $"{summary}\n\nVoulez-vous réparer le jeu maintenant ?",
                "Réparer", "Plus tard", DialogKind.Warning))
            await RepairAsync(true);
    }

    /// <summary>
    /// Lets the user point to an existing copy of the game. It registers that folder and, when the
    /// version is unknown, verifies it against the manifest to adopt its version.
    /// </summary>
    private async Task LocateAsync()
    {
        if (BlockedByMaintenance()) return;

        // Starts the picker at the parent of the old registered folder, if there was one.
        string? initialDirectory = InstallPath != null ? Path.GetDirectoryName(InstallPath) : null;
        string? picked = _dialogs.PickFolder($"Où se trouve {GameName} ?", initialDirectory);
        if (picked == null) return;

        // The manifest executable is preferred over the config's, without the local state or
        // registry sources used by GetExecutable.
        string executable = _manifest?.Executable ?? _config.GameExecutable;
        string? root = GameLocator.FindGameRoot(picked, executable, 2);
        if (root == null)
        {
            _dialogs.Show("Jeu introuvable",
                $"Aucune installation de {GameName} n'a été trouvée dans :\n{picked}\n\n" +
                $"Le fichier « {executable} » est absent de ce dossier et de ses sous-dossiers.",
                DialogKind.Warning);
            return;
        }

        InstallState? state = InstallStateStore.Load(root);
        // A folder without a saved state gets an empty version. Failing to write it is only
        // logged, and registration goes ahead anyway.
        if (state == null)
        {
            state = new InstallState { Version = "", Executable = executable };
            try { InstallStateStore.Save(root, state); }
            catch (Exception ex) { Log.Warn($"Écriture de l'état impossible dans {root} : {ex.Message}"); }
        }

        Register(root, state);
        _needsRepair = false;
        HideBanner();
        RefreshInstallState();
        Log.Info($"Jeu localisé dans {root}");

        // A cached manifest is reused here; a fetch happens only if none was ever obtained.
        GameManifest? manifest = _manifest ?? await TryFetchManifestAsync();
        if (string.IsNullOrEmpty(state.Version) && manifest != null)
        {
            VerifyResult? result = null;
            bool ok = await RunOperationAsync("Analyse de l'installation", async (progress, ct) =>
            {
                result = await _installer.VerifyAsync(manifest, root, state, false, progress, ct, 0, 0, "Analyse de l'installation");
                // Only a fully matching folder takes the manifest's version and executable;
                // otherwise the version stays empty and RefreshInstallState later reports an
                // update.
                if (result.IsValid)
                {
                    state.Version = manifest.Version;
                    state.Executable = manifest.Executable;
                }
                InstallStateStore.Save(root, state);
                // Registered again so the registry takes the version found by the analysis.
                Register(root, state);
            });

            if (ok && result != null && !result.IsValid)
            {
                ShowBanner("Jeu localisé",
                    $"{Format.Plural(result.BadFiles.Count, "fichier diffère", "fichiers diffèrent")} de la version {manifest.Version}. " +
                    "Lancez la mise à jour pour les synchroniser (seuls ces fichiers seront téléchargés).",
                    DialogKind.Info, autoHide: false);
                return;
            }
            if (!ok) return;
        }

        ShowBanner("Jeu localisé", $"{GameName} a été trouvé dans « {root} ».", DialogKind.Success);
    }

    /// <summary>
    /// Removes only the registration, leaving the files untouched, and the state falls back to
    /// NotInstalled.
    /// </summary>
    private void Forget()
    {
        if (BlockedByMaintenance()) return;
        if (!_dialogs.Confirm("Oublier l'installation",
                $"Le launcher ne considérera plus {GameName} comme installé dans « {InstallPath} ».\nAucun fichier ne sera supprimé.",
                "Oublier", "Annuler", DialogKind.Question))
            return;

        // Deleting the registration is what makes RefreshInstallState report NotInstalled.
        _registry.Delete();
        _needsRepair = false;
        HideBanner();
        RefreshInstallState();
    }

    /// <summary>
    /// Returns true only when the user confirmed and the uninstall completed; InitializeAsync shuts
    /// down on true. A running game is refused.
    /// </summary>
    private async Task<bool> UninstallAsync()
    {
        if (_registration == null) return false;
        if (State == LauncherState.Running)
        {
            _dialogs.Show("Jeu en cours d'exécution", "Fermez le jeu avant de le désinstaller.", DialogKind.Warning);
            return false;
        }

        string keptInfo = $"Par défaut, vos sauvegardes et vos réglages sont conservés :\n{_config.GameDataDirectory}";
        string? launcherDirectory = Path.GetDirectoryName(_shortcuts.LauncherPath);
        // The launcher's own files are computed once and passed to every deletion step so they are
        // skipped there.
        IReadOnlyCollection<string> launcherFiles = LauncherSelfFiles.Get(_shortcuts.LauncherPath);
        // A warning is added when the launcher sits inside the game's data or log folder, since
        // that folder may be emptied.
        string launcherInDataNote = launcherDirectory != null
            && new[] { _config.GameDataDirectory, _config.GameLogsDirectory }.Any(d => LauncherSelfFiles.IsInside(launcherDirectory, d))
            ? "\n\nLe launcher se trouve dans le dossier des données du jeu : il sera conservé."
            : "";
        const string deleteEverythingOption = "Supprimer aussi les sauvegardes, les réglages, les journaux et tous les autres fichiers du jeu";

        // With the game folder already gone, nothing needs a progress display: only the optional
        // data deletion, the registry entry and the shortcut are handled, directly on this thread.
        if (State == LauncherState.Broken)
        {
            var (confirmed, deleteData) = _dialogs.ConfirmWithOption($"Désinstaller {GameName}",
                $"Les fichiers du jeu ont déjà été supprimés. L'enregistrement du jeu dans Windows va être retiré.\n\n{keptInfo}{launcherInDataNote}",
                deleteEverythingOption, "Désinstaller", "Annuler", DialogKind.Danger);
            if (!confirmed) return false;

            UserDataDeletion? deletion = deleteData ? DeleteGameUserData(launcherFiles) : null;
            _registry.Delete();
            _shortcuts.RemoveDesktopShortcut();
            HideBanner();
            RefreshInstallState();
            ShowUninstallBanner(null, null, deletion, deletion?.LauncherKeptIn);
            return true;
        }

        // Safe to dereference here because a registered, non-Broken game always got InstallPath
        // from the registration.
        string dir = InstallPath!;
        bool launcherInGame = launcherDirectory != null && LauncherSelfFiles.IsInside(launcherDirectory, dir);
        var (accepted, deleteEverything) = _dialogs.ConfirmWithOption($"Désinstaller {GameName}",
            $"Le jeu va être supprimé de :\n{dir}\n\n{keptInfo}\n\nLes fichiers personnels présents dans le dossier du jeu sont aussi conservés."
            + (launcherInGame ? "\n\nLe launcher se trouve dans ce dossier : il sera conservé." : "")
            + launcherInDataNote,
            deleteEverythingOption, "Désinstaller", "Annuler", DialogKind.Danger);
        if (!accepted) return false;

        UninstallResult? result = null;
        UserDataDeletion? data = null;
        // The manifest is captured before the operation starts and may be null if it was never
        // fetched.
        GameManifest? manifest = _manifest;
        // Not cancellable, and allowed during maintenance since uninstall is the one action
        // maintenance keeps.
        bool ok = await RunOperationAsync("Désinstallation", async (progress, ct) =>
        {
            result = await _installer.UninstallAsync(dir, manifest, deleteEverything, progress, ct, launcherFiles);
            if (deleteEverything) data = DeleteGameUserData(launcherFiles);
            _registry.Delete();
            _shortcuts.RemoveDesktopShortcut();
            _needsRepair = false;
        }, cancellable: false, allowedInMaintenance: true);

        if (ok && result != null)
        {
            // The launcher counts as kept in its own folder when the installer skipped launcher
            // files or the launcher lives inside the game folder; otherwise it falls back to what
            // the data deletion reported.
            string? launcherKeptIn = result.LauncherFilesKept > 0 || launcherInGame ? launcherDirectory : data?.LauncherKeptIn;
            ShowUninstallBanner(result, dir, data, launcherKeptIn);
        }
        return ok;
    }

    /// <summary>
    /// Builds one banner sentence by sentence: remaining personal files, data deletion with refused
    /// folders, locked files with the first name shown and an ellipsis when there are more, and
    /// where the launcher was kept.
    /// </summary>
    private void ShowUninstallBanner(UninstallResult? result, string? dir, UserDataDeletion? data, string? launcherKeptIn)
    {
        string message = $"{GameName} a été désinstallé.";
        // Merges locked files from the game folder and the data folders; missing results become
        // empty lists.
        List<string> locked = ((IEnumerable<string>?)result?.LockedFiles ?? Array.Empty<string>())
            .Concat(data?.LockedFiles ?? new List<string>()).ToList();
        List<string> refused = data?.RefusedDirectories ?? new List<string>();

        if (result != null && result.RemainingFiles > 0)
            message += $" {Format.Plural(result.RemainingFiles, "fichier personnel a été conservé", "fichiers personnels ont été conservés")} dans « {dir} ».";

        if (data != null)
            message += refused.Count == 0
                ? " Sauvegardes, réglages et journaux du jeu supprimés."
                : $" Sauvegardes, réglages et journaux du jeu supprimés, sauf (par sécurité) : {string.Join(", ", refused)}.";

        if (locked.Count > 0)
            message += $" {Format.Plural(locked.Count, "fichier n'a pas pu être supprimé", "fichiers n'ont pas pu être supprimés")} " +
                       $"(fichier ouvert ou bloqué par l'antivirus ?) : {Path.GetFileName(locked[0])}{(locked.Count > 1 ? "…" : "")} " +
                       "La liste complète est dans le journal du launcher.";

        if (launcherKeptIn != null)
            message += $" Le launcher a été conservé dans « {launcherKeptIn} » : vous pouvez le déplacer ou le supprimer après l'avoir fermé.";

        // The full locked list goes to the log because the banner only names the first file.
        foreach (string file in locked) Log.Warn($"Non supprimé (bloqué) : {file}");

        bool hasProblems = locked.Count > 0 || refused.Count > 0;
        // The banner hides itself only after a clean uninstall where the launcher was not left
        // behind; otherwise it stays until dismissed.
        ShowBanner("Désinstallation terminée", message, hasProblems ? DialogKind.Warning : DialogKind.Success,
            autoHide: !hasProblems && launcherKeptIn == null);
    }

    /// <summary>
    /// Empties the game's data and log folders while keeping the launcher's files. It collects the
    /// folders refused by IsSafeUserDataDirectory and the files that could not be deleted, then
    /// removes the game's user settings from the registry.
    /// </summary>
    private UserDataDeletion DeleteGameUserData(IReadOnlyCollection<string> launcherFiles)
    {
        var refused = new List<string>();
        var locked = new List<string>();
        string? launcherKeptIn = null;

        foreach (string directory in new[] { _config.GameDataDirectory, _config.GameLogsDirectory })
        {
            // Missing folders are skipped without being reported.
            if (!Directory.Exists(directory)) continue;
            if (!IsSafeUserDataDirectory(directory))
            {
                Log.Warn($"Dossier non supprimé par sécurité : {directory}");
                refused.Add(directory);
                continue;
            }

            try
            {
                DirectoryDeletion deletion = FileUtil.DeleteDirectoryContents(directory, launcherFiles, null, default);
                locked.AddRange(deletion.LockedFiles);
                // Launcher files left in this folder mean the launcher was kept where it runs
                // from.
                if (deletion.KeptFiles > 0) launcherKeptIn = Path.GetDirectoryName(_shortcuts.LauncherPath);
                Log.Info($"Données du jeu : {directory} — {deletion.DeletedFiles} fichier(s) supprimé(s), {deletion.LockedFiles.Count} bloqué(s), {deletion.KeptFiles} fichier(s) du launcher conservé(s).");
                // Once the folder itself is gone, its parent is also removed if it is now empty.
                if (deletion.FolderRemoved)
                {
                    string? parent = Path.GetDirectoryName(directory);
                    if (parent != null) FileUtil.TryRemoveEmptyDirectory(parent);
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                Log.Warn($"Suppression de {directory} impossible : {ex.Message}");
                locked.Add(directory);
            }
        }

        // Runs even when folders were refused or locked.
        _registry.DeleteGameUserSettings();
        return new UserDataDeletion(refused, locked, launcherKeptIn);
    }

    /// <summary>Refuse un dossier trop superficiel, ou qui contient (ou est contenu dans) le dossier
    /// des données du launcher ou celui du jeu.</summary>
    private bool IsSafeUserDataDirectory(string directory)
    {
        // Full path without a trailing separator, so "C:\Games\X\" and "C:\Games\X" compare equal.
        static string Normalize(string path) => Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar);

        // The relative data path must have at least two backslash-separated parts. "Studio\Game"
        // passes and a lone "Game" refuses both the data and the log folder.
        if (_config.GameDataRelativePath.Split('\\', StringSplitOptions.RemoveEmptyEntries).Length < 2) return false;

        string target = Normalize(directory);
        // Refuses a target that equals, contains or lies inside the launcher data folder or the
        // game install folder. For example target "C:\A\B" with launcher data "C:\A\B\L" is
        // refused. Appending the separator keeps "C:\A\Bx" from matching "C:\A\B".
        foreach (string? protectedDirectory in new[] { _launcherDataDirectory, InstallPath })
        {
            if (string.IsNullOrWhiteSpace(protectedDirectory)) continue;
            string other = Normalize(protectedDirectory);
            if (string.Equals(target, other, StringComparison.OrdinalIgnoreCase)
                || other.StartsWith(target + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
                || target.StartsWith(other + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                return false;
        }
        return true;
    }

    // --- Lancement ---

    public void LaunchFromShortcut()
    {
        // Cleared first so any earlier deferred request is dropped; only the Checking case sets it
        // again.
        _launchWhenReady = false;
        // Maintenance blocks the launch unless the game already runs, in which case the switch
        // reports it as already running.
        if (_isMaintenance && State != LauncherState.Running)
        {
            ShowBanner("Maintenance en cours", $"{GameName} ne peut pas être lancé pendant la maintenance. Merci de revenir plus tard.",
                DialogKind.Warning, autoHide: false);
            return;
        }

        switch (State)
        {
            case LauncherState.Ready:
                Play();
                break;
            // Waits for the check to finish; the State setter then posts this method again with
            // the new state.
            case LauncherState.Checking:
                _launchWhenReady = true;
                break;
            case LauncherState.Running:
                ShowBanner("Le jeu est déjà lancé", $"{GameName} est déjà en cours d'exécution.", DialogKind.Info);
                break;
            case LauncherState.Busy:
                ShowBanner("Opération en cours", $"{GameName} pourra être lancé à la fin de l'opération en cours.", DialogKind.Info);
                break;
            case LauncherState.UpdateAvailable:
                ShowBanner("Mise à jour disponible",
                    $"Une nouvelle version de {GameName} est disponible : cliquez sur « Mettre à jour » avant de jouer.",
                    DialogKind.Info, autoHide: false);
                break;
            case LauncherState.NotInstalled:
                ShowBanner("Jeu non installé", $"{GameName} n'est pas installé : cliquez sur « Installer ».", DialogKind.Info);
                break;
            case LauncherState.Broken:
            case LauncherState.NeedsRepair:
                ShowBanner("Réparation nécessaire",
                    $"{GameName} doit être réparé avant de pouvoir être lancé : cliquez sur « Réparer ».",
                    DialogKind.Warning, autoHide: false);
                break;
        }
    }

    /// <summary>
    /// Starts the game and, depending on the preferences, closes the launcher or tracks the process
    /// until it exits.
    /// </summary>
    private void Play()
    {
        if (BlockedByMaintenance()) return;
        string? dir = InstallPath;
        if (dir == null) return;

        string exe = GetExecutablePath(dir);
        // A missing executable means the files changed since the last refresh, so the state is
        // recomputed, typically to Broken, instead of showing an error.
        if (!File.Exists(exe))
        {
            RefreshInstallState();
            return;
        }

        // Avoids a second copy when the game was started outside this launcher or survived a
        // launcher restart.
        if (IsAlreadyRunning(exe))
        {
            Log.Info($"Lancement ignoré : {exe} est déjà en cours d'exécution.");
            ShowBanner("Le jeu est déjà lancé", $"{GameName} est déjà en cours d'exécution.", DialogKind.Info);
            return;
        }

        try
        {
            // Manifest arguments come first, then the config's, joined with a space; blank ones
            // are dropped.
            string arguments = string.Join(" ",
                new[] { _manifest?.LaunchArguments, _config.GameArguments }.Where(a => !string.IsNullOrWhiteSpace(a)));
            // With UseShellExecute, Start can return null, in which case the game is launched but
            // not tracked and the state stays as it was.
            Process? process = Process.Start(new ProcessStartInfo(exe)
            {
                WorkingDirectory = Path.GetDirectoryName(exe),
                Arguments = arguments,
                UseShellExecute = true
            });
            Log.Info($"Jeu lancé : {exe} {arguments}");

            // The process handle isn't needed once the launcher closes, so it is released before
            // shutdown.
            if (_preferences.CloseOnLaunch)
            {
                process?.Dispose();
                IsExitConfirmed = true;
                _window.Shutdown();
                return;
            }

            if (process != null)
            {
                _gameProcess = process;
                // The handler is attached before EnableRaisingEvents is turned on.
                process.Exited += OnGameExited;
                process.EnableRaisingEvents = true;
                State = LauncherState.Running;
                StatusTitle = "Jeu en cours d'exécution";
                StatusDetail = "Le launcher se réactivera à la fermeture du jeu.";
            }

            if (_preferences.MinimizeOnLaunch)
            {
                if (_preferences.MinimizeToTray) _window.HideToTray();
                else _window.Minimize();
            }
        }
        catch (Exception ex)
        {
            Log.Error("Lancement du jeu impossible", ex);
            _dialogs.Show("Lancement impossible", FriendlyMessage(ex), DialogKind.Error);
        }
    }

    /// <summary>Vrai si l'exécutable tourne déjà dans la session Windows courante.</summary>
    private static bool IsAlreadyRunning(string exePath)
    {
        // Matches processes by file name in the same Windows session, then by full executable
        // path. A process whose path can't be read counts as running unless it has exited. Any
        // other error is logged and returns false.
        try
        {
            string fullPath = Path.GetFullPath(exePath);
            int sessionId;
            using (var current = Process.GetCurrentProcess()) sessionId = current.SessionId;

            Process[] candidates = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(fullPath));
            try
            {
                foreach (Process candidate in candidates)
                {
                    try
                    {
                        if (candidate.SessionId != sessionId || candidate.HasExited) continue;
                        string? file = candidate.MainModule?.FileName;
                        // A null module path can't be compared, so such a process is treated as a
                        // match.
                        if (file == null || string.Equals(Path.GetFullPath(file), fullPath, StringComparison.OrdinalIgnoreCase))
                            return true;
                    }
                    catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or NotSupportedException)
                    {
                        // An access error counts as running unless the process is known to have
                        // exited; SafeHasExited returning false on its own error makes this lean
                        // toward running.
                        if (!SafeHasExited(candidate)) return true;
                    }
                }
            }
            finally
            {
                // Every process object from GetProcessesByName is disposed, including those after
                // an early return.
                foreach (Process candidate in candidates) candidate.Dispose();
            }
        }
        catch (Exception ex)
        {
            Log.Warn($"Recherche du processus du jeu impossible : {ex.Message}");
        }
        return false;
    }

    private static bool SafeHasExited(Process process)
    {
        // Any exception reads as not exited, which IsAlreadyRunning then treats as still running.
        try { return process.HasExited; }
        catch (Exception) { return false; }
    }

    /// <summary>
    /// Exited is raised off the UI thread, so all the work is posted to _ui.
    /// </summary>
    private void OnGameExited(object? sender, EventArgs e)
    {
        _ui.Post(_ =>
        {
            // Clears the field before RefreshInstallState so the state no longer reads Running.
            Process? process = _gameProcess;
            _gameProcess = null;
            if (process != null)
            {
                process.Exited -= OnGameExited;
                process.Dispose();
            }
            Log.Info("Le jeu a été fermé.");
            RefreshInstallState();
            // Restore is paired with MinimizeOnLaunch; it is called whether the window was
            // minimized or hidden to the tray.
            if (_preferences.MinimizeOnLaunch) _window.Restore();
            // Runs a background check after playing; it can start an automatic update but shows no
            // offline banner.
            Fire(() => CheckForUpdatesAsync(false, true));
        }, null);
    }

    // --- Paramètres ---

    private void OpenSettings()
    {
        // Builds the settings dialog from the current values, saves on confirmation and applies
        // the result at once.
        if (BlockedByMaintenance()) return;

        var info = new GameSettingsInfo(GameName, InstallPath, InstalledVersionText, LatestVersionText, InstallSizeText,
            _config.GameLogsDirectory, _config.GameDataDirectory);
        var shortcutActions = new GameShortcutActions(
            () => _shortcuts.FindDesktopShortcuts().FirstOrDefault()?.Name,
            CreateOrUpdateDesktopShortcut);
        var settingsViewModel = new GameSettingsViewModel(_settings, info, _window, shortcutActions);
        if (!_dialogs.ShowSettings(settingsViewModel)) return;

        _settings = settingsViewModel.ToSettings();
        // A failed save is only logged; the new settings still take effect for this session.
        try { _settings.Save(_settingsPath); }
        catch (Exception ex) { Log.Error("Sauvegarde des paramètres impossible", ex); }
        ApplySettings();

        // Turning AutoUpdate on while an update is waiting starts it right away.
        if (_settings.AutoUpdate && State == LauncherState.UpdateAvailable) Fire(UpdateAsync);
    }

    /// <summary>
    /// Redirects every existing shortcut or creates a new one, and returns a status message for the
    /// settings dialog.
    /// </summary>
    private ShortcutActionResult CreateOrUpdateDesktopShortcut()
    {
        IReadOnlyList<DesktopShortcut> existing = _shortcuts.FindDesktopShortcuts();
        if (existing.Count > 0)
        {
            // Counts the successful redirects; success requires all of them.
            int retargeted = existing.Count(_shortcuts.RetargetDesktopShortcut);
            // With one shortcut the name is read again after redirecting, in case it changed, and
            // falls back to the old name.
            string? name = existing.Count == 1
                ? _shortcuts.FindDesktopShortcuts().FirstOrDefault()?.Name ?? existing[0].Name
                : null;
            if (retargeted != existing.Count)
                return new ShortcutActionResult(false, "La mise à jour du raccourci a échoué. Consultez le dossier des journaux.");
            return new ShortcutActionResult(true, existing.Count == 1
                ? $"Le raccourci « {name} » existait déjà : il a été mis à jour."
                : $"{existing.Count} raccourcis existaient déjà : ils ont été mis à jour.");
        }

        if (!_shortcuts.CreateDesktopShortcut())
            return new ShortcutActionResult(false, "La création du raccourci a échoué. Consultez le dossier des journaux.");
        return new ShortcutActionResult(true, "Raccourci créé sur le Bureau.");
    }

    /// <summary>
    /// Called from the constructor and after each settings change, so the installer always uses the
    /// current download count and verification flag.
    /// </summary>
    private void ApplySettings()
    {
        _installer.MaxParallelDownloads = _settings.MaxParallelDownloads;
        _installer.VerifyAfterInstall = _settings.VerifyAfterInstall;
    }

    /// <summary>
    /// Closing is allowed when exit was confirmed or nothing is running. A non-cancellable
    /// operation blocks it. A cancellable one needs confirmation and is then cancelled before
    /// closing.
    /// </summary>
    public bool CanClose()
    {
        if (IsExitConfirmed || State != LauncherState.Busy) return true;
        if (!_operationCancellable)
        {
            _dialogs.Show("Opération en cours", "Veuillez patienter jusqu'à la fin de l'opération.", DialogKind.Info);
            return false;
        }
        if (!_dialogs.Confirm("Quitter le launcher ?",
                "Une opération est en cours et va être interrompue. Les données déjà téléchargées sont conservées.",
                "Quitter", "Rester", DialogKind.Warning))
            return false;
        _operationCts?.Cancel();
        return true;
    }

    // --- Bandeau ---

    public void ShowNotice(string title, string message, DialogKind kind = DialogKind.Info) => ShowBanner(title, message, kind);

    /// <summary>
    /// Every call gets a new version number. With autoHide the banner is hidden after ten seconds
    /// only if no other banner was shown or hidden in between.
    /// </summary>
    private void ShowBanner(string title, string message, DialogKind kind, bool autoHide = true)
    {
        BannerTitle = title;
        BannerMessage = message;
        BannerKind = kind;
        IsBannerVisible = true;
        int version = ++_bannerVersion;
        if (autoHide) _ = AutoHideBannerAsync(version);
    }

    /// <summary>
    /// For example banner 5 starts a timer and banner 6 appears 4 seconds later; when the first
    /// timer ends, 5 no longer equals 6, so banner 6 stays. Dispose cancels the wait.
    /// </summary>
    private async Task AutoHideBannerAsync(int version)
    {
        try { await Task.Delay(TimeSpan.FromSeconds(10), _lifetime.Token); }
        catch (OperationCanceledException) { return; }
        if (version == _bannerVersion) IsBannerVisible = false;
    }

    private void HideBanner()
    {
        // Incremented so a pending auto-hide timer no longer matches the current banner.
        _bannerVersion++;
        IsBannerVisible = false;
    }

    // --- Utilitaires ---

    private async void Fire(Func<Task> action)
    {
        try
        {
            await action();
        }
        catch (Exception ex)
        {
            Log.Error("Erreur inattendue", ex);
            _dialogs.Show("Erreur inattendue", FriendlyMessage(ex), DialogKind.Error);
            if (State != LauncherState.Busy) RefreshInstallState();
        }
    }

    /// <summary>
    /// Turns exceptions into French messages for dialogs. The 404 arm must stay before the general
    /// HttpRequestException arm. The low 16 bits of the IOException HResult hold the Windows error
    /// code, and codes 39 and 112 map to the disk-space message.
    /// </summary>
    private static string FriendlyMessage(Exception ex) => ex switch
    {
        HttpRequestException { StatusCode: HttpStatusCode.NotFound } =>
            "Un fichier est introuvable sur le serveur. Une publication est peut-être en cours : réessayez dans quelques minutes.",
        HttpRequestException http => $"Impossible de contacter le serveur de téléchargement.\n\n{http.Message}",
        TimeoutException timeout => timeout.Message,
        UnauthorizedAccessException =>
            "Accès refusé. Vérifiez que le jeu est fermé et que vous avez les droits d'écriture sur le dossier d'installation.",
        IOException io when (io.HResult & 0xFFFF) is 39 or 112 => "Espace disque insuffisant.",
        InvalidDataException invalid => invalid.Message,
        _ => ex.Message
    };

    /// <summary>
    /// Cancels _lifetime first so the timer, banner delays, fetches and running operations stop,
    /// then detaches the Exited handler so no callback runs after disposal.
    /// </summary>
    public void Dispose()
    {
        _lifetime.Cancel();
        if (_gameProcess != null)
        {
            _gameProcess.Exited -= OnGameExited;
            _gameProcess.Dispose();
            _gameProcess = null;
        }
        _lifetime.Dispose();
    }

    /// <summary>
    /// Result of DeleteGameUserData: folders refused by the path checks, entries that could not be
    /// deleted, and the launcher folder when launcher files were kept.
    /// </summary>
    private sealed record UserDataDeletion(List<string> RefusedDirectories, List<string> LockedFiles, string? LauncherKeptIn);
}
