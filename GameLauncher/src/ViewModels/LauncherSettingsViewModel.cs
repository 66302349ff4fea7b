using GameLauncher.Core.Models;
using GameLauncher.Core.SelfUpdate;
using GameLauncher.Core.Utils;
using GameLauncher.Mvvm;
using GameLauncher.Services;

namespace GameLauncher.ViewModels;

/// <summary>
/// Réglages communs à tous les jeux appliqués par le launcher: comportement au démarrage d'un jeu.
/// Section fixe de la boîte des Réglages (pas un module); les changements sont enregistrés par l'appelant à la fermeture.
/// </summary>
public sealed class LauncherSettingsViewModel : SettingsViewModelBase
{
    /// <summary>
    /// Opens the log folder through the window service rather than starting a process directly.
    /// </summary>
    private readonly IWindowService _window;
    private readonly ILauncherUpdateService? _launcherUpdates;
    private bool _launcherAutoUpdate;
    private bool _isCheckingLauncher;
    private DialogKind _launcherStatusKind;
    private LauncherUpdateCheck? _availableLauncherUpdate;
    private bool _minimizeOnLaunch;
    private bool _closeOnLaunch;
    private bool _minimizeToTray;
    private bool _closeToTray;
    private string _launcherStatus = "";

    public LauncherSettingsViewModel(LauncherPreferences preferences, string launcherName, string launcherVersion,
                                     IWindowService window, ILauncherUpdateService? launcherUpdates = null)
    {
        _window = window;
        _launcherUpdates = launcherUpdates;
        // With no update service the toggle starts off and nothing reads it back in ApplyTo, so it
        // is display state only.
        _launcherAutoUpdate = launcherUpdates?.AutoUpdate ?? false;
        // Three cases: no service, service disabled (its own reason if given, else a generic
        // text), or enabled (installed version shown).
        _launcherStatus = launcherUpdates is null
            ? "Mise à jour du launcher indisponible."
            : launcherUpdates.IsEnabled ? $"Version {launcherVersion} installée." : launcherUpdates.DisabledReason ?? "Mise à jour du launcher non configurée.";
        _launcherStatusKind = launcherUpdates is not null && launcherUpdates.IsEnabled ? DialogKind.Info : DialogKind.Warning;
        _minimizeOnLaunch = preferences.MinimizeOnLaunch;
        _closeOnLaunch = preferences.CloseOnLaunch;
        _minimizeToTray = preferences.MinimizeToTray;
        _closeToTray = preferences.CloseToTray;

        LauncherVersion = launcherVersion;
        Subtitle = string.IsNullOrWhiteSpace(launcherName) ? "Réglages communs à tous les jeux." : $"{launcherName} · réglages communs à tous les jeux.";

        OpenLogsCommand = new RelayCommand(() =>
        {
            // A null log path becomes an empty string, whose directory name is null or empty, so
            // the command does nothing instead of opening an arbitrary folder.
            var folder = Path.GetDirectoryName(Log.FilePath ?? "");

            if (!string.IsNullOrEmpty(folder)) _window.OpenFolder(folder);
        });

        // The check is disabled while a check runs; IsCheckingLauncher raises CanExecuteChanged so
        // the button re-enables afterwards.
        CheckLauncherUpdateCommand = new AsyncRelayCommand(CheckLauncherUpdateAsync,
                                                           () => IsLauncherUpdateEnabled && !IsCheckingLauncher);

        InstallLauncherUpdateCommand = new RelayCommand(() =>
        {
            if (_availableLauncherUpdate is null) return;

            // The update is handed to the caller through PendingLauncherUpdate; it must be set
            // before RequestClose because the caller reads it on close.
            PendingLauncherUpdate = _availableLauncherUpdate;

            RequestClose(save: true);
        }, () => IsLauncherUpdateAvailable);
    }

    public override string Title => "Paramètres du launcher";
    public override string Subtitle { get; }
    public override string IconKey => "Cog";

    /// <summary>Version du launcher affichée dans le pied de boîte.</summary>
    public string LauncherVersion { get; }

    /// <summary>Ouvre le dossier des journaux dans l'explorateur.</summary>
    public RelayCommand OpenLogsCommand { get; }

    /// <summary>Le launcher se met à jour tout seul (option renseignée par le packager).</summary>
    public bool IsLauncherUpdateEnabled => _launcherUpdates?.IsEnabled == true;

    /// <summary>
    /// Mise à jour automatique du launcher. Désactivée: le launcher recherche la version au démarrage
    /// mais attend le clic sur « Installer ». Une version « importante » s'installe quoi qu'il arrive.
    /// </summary>
    public bool LauncherAutoUpdate
    {
        get => _launcherAutoUpdate;
        set => SetProperty(ref _launcherAutoUpdate, value);
    }

    public bool IsCheckingLauncher
    {
        get => _isCheckingLauncher;
        private set { if (SetProperty(ref _isCheckingLauncher, value)) CheckLauncherUpdateCommand.RaiseCanExecuteChanged(); }
    }

    public string LauncherStatus
    {
        get => _launcherStatus;
        private set => SetProperty(ref _launcherStatus, value);
    }

    public DialogKind LauncherStatusKind
    {
        get => _launcherStatusKind;
        private set => SetProperty(ref _launcherStatusKind, value);
    }

    /// <summary>Une version plus récente a été trouvée: le bouton « Installer » s'active.</summary>
    public bool IsLauncherUpdateAvailable => _availableLauncherUpdate is not null;

    public string InstallLauncherText => _availableLauncherUpdate is not null
        ? $"Installer la {_availableLauncherUpdate.AvailableDisplay}"
        : "Installer";

    /// <summary>
    /// Mise à jour en attente d'installation: rendue par la fermeture de la boîte
    /// (<see cref="SettingsViewModelBase.CloseRequested"/>), l'appelant lance l'assistant ensuite.
    /// </summary>
    public LauncherUpdateCheck? PendingLauncherUpdate { get; private set; }

    public AsyncRelayCommand CheckLauncherUpdateCommand { get; }
    public RelayCommand InstallLauncherUpdateCommand { get; }

    private async Task CheckLauncherUpdateAsync()
    {
        // Also guards a direct call, since CanExecute already requires an enabled service.
        if (_launcherUpdates is null) return;
        IsCheckingLauncher = true;
        LauncherStatusKind = DialogKind.Info;
        LauncherStatus = "Recherche d'une nouvelle version…";
        // The previous result is cleared first so Install stays disabled during the check and
        // after a failure.
        SetAvailable(null);

        try
        {
            var result = await _launcherUpdates.CheckAsync();

            if (result.IsAvailable)
            {
                SetAvailable(result);

                // Release or its title may be missing; the suffix is then empty, e.g. "Nouvelle
                // version v2.1 disponible (actuelle : v2.0)."
                var title = string.IsNullOrWhiteSpace(result.Release?.Title) ? "" : $" — {result.Release!.Title}";

                if (result.IsPriority)
                {
                    LauncherStatusKind = DialogKind.Warning;
                    LauncherStatus = $"Mise à jour importante {result.AvailableDisplay} disponible{title} (actuelle : {result.CurrentDisplay}). " +
                                     "Installez-la dès que possible.";
                }
                else
                {
                    LauncherStatusKind = DialogKind.Info;
                    LauncherStatus = $"Nouvelle version {result.AvailableDisplay} disponible{title} (actuelle : {result.CurrentDisplay}).";
                }
            }
            else
            {
                LauncherStatusKind = DialogKind.Success;
                LauncherStatus = $"Le launcher est à jour (version {result.CurrentDisplay}).";
            }
        }
        catch (Exception ex)
        {
            Log.Warn($"Recherche de mise à jour du launcher : {ex.Message}");
            // Security rejections are shown as errors and keep their message; network failures and
            // timeouts get a generic retry text; anything else shows the raw exception message.
            LauncherStatusKind = ex is UpdateSecurityException ? DialogKind.Error : DialogKind.Warning;
            LauncherStatus = ex is UpdateSecurityException
                ? $"Mise à jour refusée par sécurité : {ex.Message}"
                : ex is HttpRequestException or TimeoutException
                    ? "Serveur de mise à jour injoignable. Réessayez plus tard."
                    : ex.Message;
        }
        finally
        {
            // Reset in finally so the check button is re-enabled even when CheckAsync throws.
            IsCheckingLauncher = false;
        }
    }

    /// <summary>
    /// IsLauncherUpdateAvailable and InstallLauncherText are computed from the field, so their
    /// change notifications and the command state must be raised by hand here.
    /// </summary>
    private void SetAvailable(LauncherUpdateCheck? check)
    {
        _availableLauncherUpdate = check;
        OnPropertyChanged(nameof(IsLauncherUpdateAvailable));
        OnPropertyChanged(nameof(InstallLauncherText));
        InstallLauncherUpdateCommand.RaiseCanExecuteChanged();
    }

    /// <summary>Minimiser la fenêtre du launcher à la fin du lancement du jeu (désactive « fermer à la place »).</summary>
    public bool MinimizeOnLaunch
    {
        get => _minimizeOnLaunch;
        // Only setting true clears the other option; setting false leaves both off, so at most one
        // of minimize and close is ever on.
        set { if (SetProperty(ref _minimizeOnLaunch, value) && value) CloseOnLaunch = false; }
    }

    /// <summary>Fermer complètement le launcher à la fin du lancement du jeu (désactive « minimiser »).</summary>
    public bool CloseOnLaunch
    {
        get => _closeOnLaunch;
        // Mirror of MinimizeOnLaunch: the recursive set stops because the other setter changes
        // nothing once it is already false.
        set { if (SetProperty(ref _closeOnLaunch, value) && value) MinimizeOnLaunch = false; }
    }

    /// <summary>Quand le jeu est en cours et qu'on minimise, ranger le launcher dans la zone de notification.</summary>
    public bool MinimizeToTray
    {
        get => _minimizeToTray;
        set => SetProperty(ref _minimizeToTray, value);
    }

    /// <summary>Quand le jeu est en cours et qu'on ferme le launcher, l'envoyer en arrière-plan au lieu de l'arrêter.</summary>
    public bool CloseToTray
    {
        get => _closeToTray;
        set => SetProperty(ref _closeToTray, value);
    }

    /// <summary>
    /// Écrit l'état courant dans les préférences. À appeler par l'appelant quand la boîte se ferme
    /// (sauvegarde commune avec la sélection du module affiché).
    /// </summary>
    public void ApplyTo(LauncherPreferences preferences)
    {
        // The tray options are independent of each other and of the launch options.
        preferences.MinimizeOnLaunch = MinimizeOnLaunch;
        preferences.CloseOnLaunch = CloseOnLaunch;
        preferences.MinimizeToTray = MinimizeToTray;
        preferences.CloseToTray = CloseToTray;
    }
}
