/*
 * Opens the launcher's secondary windows and wraps the per-game dialog and window services.
 * AdminWindowService keeps at most one modeless administration window and reuses one API client
 * across openings. FeedbackWindowService shows the help form as a modal dialog, dimming its owner
 * until the form closes. GameDialogService runs an activation callback before every dialog it
 * forwards. GameWindowService turns a shutdown into a minimize while another game is busy, and
 * otherwise confirms the exit before shutting down.
 */
using System.Windows;
using GameLauncher.ApiClient;
using GameLauncher.Contracts.Feedback;
using GameLauncher.Core.Utils;
using GameLauncher.Modules;
using GameLauncher.Modules.Admin;
using GameLauncher.Modules.Admin.Services;
using GameLauncher.Modules.Admin.ViewModels;
using GameLauncher.Modules.Feedback;
using GameLauncher.Platform;
using GameLauncher.ViewModels;
using GameLauncher.Views;
using UiWindow = System.Windows.Window;

namespace GameLauncher.Services
{
    /// <summary>
    /// Menu d'administration propre au launcher : une seule fenêtre ouverte à la fois.
    /// </summary>
    public sealed class AdminWindowService : IDisposable
    {
        private readonly UiWindow _owner;
        private readonly ModuleCatalog _modules;
        private readonly Core.Models.LauncherCatalog _declared;
        private readonly IReadOnlyList<string> _themes;
        private readonly string _settingsPath;
        private readonly string _launcherVersion;
        private readonly Uri? _apiUrl;
        private readonly string? _apiUrlError;
        private readonly PlayerSigningCheck? _playerSigning;
        /// <summary>Appelé après un changement de maintenance.</summary>
        private readonly Action? _maintenanceChanged;
        private LauncherApiClient? _client;
        private GameLauncher.Views.Admin.AdminWindow? _window;

        public AdminWindowService(
            UiWindow owner,
            ModuleCatalog modules,
            Core.Models.LauncherCatalog catalog,
            Core.Models.LauncherCatalog declared,
            string? apiUrl,
            string? apiUrlError,
            string launcherVersion,
            IReadOnlyList<string> themes,
            PlayerSigningCheck? playerSigning = null,
            Action? maintenanceChanged = null)
        {
            _owner = owner;
            _modules = modules;
            _declared = declared;
            _themes = themes;
            // Settings live next to the catalog's data: a DataDirectory of "D:\Launcher" gives
            // "D:\Launcher\admin.json".
            _settingsPath = Path.Combine(catalog.DataDirectory, "admin.json");
            _launcherVersion = launcherVersion;
            // Unlike the feedback service, the address is parsed with new Uri, so a relative or
            // malformed apiUrl makes this constructor throw. A null apiUrl leaves the menu
            // unavailable.
            _apiUrl = apiUrl is null ? null : new Uri(apiUrl, UriKind.Absolute);
            _apiUrlError = apiUrlError;
            _playerSigning = playerSigning;
            _maintenanceChanged = maintenanceChanged;
        }

        /// <summary>Vrai s'il y a un serveur à interroger : sans lui le menu n'ouvre pas.</summary>
        public bool IsAvailable => _apiUrl is not null;

        public void Open()
        {
            // A window is already open, so it is brought back from minimized and activated instead
            // of building a second one.
            if (_window is not null)
            {
                Controls.WindowModeAssist.RestoreFromMinimized(_window);
                _window.Activate();
                return;
            }

            if (_apiUrl is null)
            {
                // Trace tout de même : l'utilisateur a appuyé, le raccourci n'est pas sans effet.
                Log.Info("Administration demandée, mais aucune adresse d'API (apiUrl) dans launcher.json.");
                // The launcher is only used as the owner while it is visible. With an error text
                // the message is shown as an error, otherwise as information.
                ModernDialog.ShowMessage(_owner.IsVisible ? _owner : null, "Administration indisponible",
                    _apiUrlError
                        ?? "Ce launcher n'est relié à aucun serveur d'administration (« apiUrl » absent de launcher.json).",
                    _apiUrlError is null ? DialogKind.Info : DialogKind.Error);
                return;
            }

            try
            {
                // The client is built on the first successful opening and kept for later ones. Its
                // user agent is "GameLauncher/" plus the version, such as "GameLauncher/2.1.0".
                _client ??= new LauncherApiClient(_apiUrl, "GameLauncher/" + _launcherVersion);

                // Declared before the shell so the ModuleDialogs lambda captures this variable.
                // Module dialogs opened later see the window assigned below, not null.
                GameLauncher.Views.Admin.AdminWindow? window = null;
                var shell = new AdminShellViewModel(new AdminEnvironment
                {
                    Client = _client,
                    Modules = _modules,
                    Games = _declared.DeclaredGames,
                    LauncherName = _declared.DeclaredLauncherName,
                    DefaultGameId = _declared.DeclaredDefaultGameId,
                    Themes = _themes,
                    Dialogs = new ModuleDialogs(() => window),
                    Ui = new WpfUiDispatcher(_owner.Dispatcher),
                    Tpm = new TpmKeyStore(),
                    SettingsPath = _settingsPath,
                    LauncherVersion = _launcherVersion,
                    RootKeys = LauncherUpdateService.LoadRootKeys(),
                    PlayerSigning = _playerSigning,
                    MaintenanceChanged = _maintenanceChanged,
                });
                window = new GameLauncher.Views.Admin.AdminWindow(shell);
                // A hidden owner, for example after hiding to the tray, would not fit as the
                // owner, so the window centers on screen instead.
                if (_owner.IsVisible)
                {
                    window.Owner = _owner;
                }
                else
                {
                    window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                }

                // Clearing the field when the window closes lets the next Open build a fresh
                // window rather than activate a closed one.
                window.Closed += (_, _) => _window = null;
                // The field is set before Show, so a second Open that happens during Show finds
                // this window.
                _window = window;
                Log.Info("Ouverture du menu d'administration.");
                window.Show();
                window.Activate();
            }
            catch (Exception ex)
            {
                // If Show or the shell construction throws, the field is reset so the next Open
                // does not try to reuse a broken window.
                _window = null;
                Log.Error("Ouverture du menu d'administration", ex);
                ModernDialog.ShowMessage(_owner.IsVisible ? _owner : null, "Administration indisponible",
                    ex.Message, DialogKind.Error);
            }
        }

        public void Close()
        {
            _window?.Close();
        }

        /// <summary>
        /// Disposing closes any open admin window. With none open, nothing happens.
        /// </summary>
        public void Dispose() => Close();
    }

    /// <summary>
    /// Formulaire d'aide ouvert par le joueur depuis l'écran d'accueil d'un jeu.
    /// </summary>
    public sealed class FeedbackWindowService
    {
        private readonly MainWindow _owner;
        private readonly Uri? _apiUrl;
        private readonly string _launcherVersion;
        private readonly IFeedbackFormsSource? _forms;
        private LauncherApiClient? _client;
        private GameLauncher.Views.FeedbackWindow? _window;

        public FeedbackWindowService(MainWindow owner, string? apiUrl, string launcherVersion,
            IFeedbackFormsSource? forms = null)
        {
            _owner = owner;
            _forms = forms;
            // TryCreate is used here, so an invalid address does not throw; it just leaves the
            // help button unavailable.
            _apiUrl = apiUrl is not null && Uri.TryCreate(apiUrl, UriKind.Absolute, out var url) ? url : null;
            _launcherVersion = launcherVersion;
        }

        /// <summary>Vrai s'il y a un serveur auquel écrire : sans lui le bouton n'a pas de raison d'être.</summary>
        public bool IsAvailable => _apiUrl is not null;

        public void Open(string gameId, string gameName, string installedVersion)
        {
            // Without a server, opening does nothing and shows no message.
            if (_apiUrl is null)
            {
                return;
            }

            // Only activates here, with no restore from minimized, because the open form is modal.
            if (_window is not null)
            {
                _window.Activate();
                return;
            }

            try
            {
                _client ??= new LauncherApiClient(_apiUrl, "GameLauncher/" + _launcherVersion);
                var viewModel = new FeedbackFormViewModel(
                    new FeedbackTarget(gameId, gameName, installedVersion, _launcherVersion),
                    new ApiFeedbackSender(_client),
                    screenshots: new ScreenshotSource(() => _window),
                    forms: _forms);

                var window = new GameLauncher.Views.FeedbackWindow(viewModel);
                if (_owner.IsVisible)
                {
                    window.Owner = _owner;
                }
                else
                {
                    window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                }

                // The field is assigned before ShowDialog so screenshots and repeat calls see the
                // open form.
                _window = window;
                Log.Info("[" + gameId + "] Ouverture de l'aide (demande).");
                // The owner is dimmed only while the modal form is up. The finally block restores
                // it and clears the field even if ShowDialog throws, before the catch reports the
                // error.
                _owner.SetDimmed(true);
                try
                {
                    // ShowDialog blocks until the form closes, so Open returns only after the
                    // player is done.
                    window.ShowDialog();
                }
                finally
                {
                    _owner.SetDimmed(false);
                    _window = null;
                }
            }
            catch (Exception ex)
            {
                // La fenêtre d'aide ne doit jamais planter le launcher : on le dit, on n'explose pas
                _window = null;
                Log.Error("Ouverture de l'aide", ex);
                ModernDialog.ShowMessage(_owner.IsVisible ? _owner : null, "Aide indisponible", ex.Message, DialogKind.Error);
            }
        }
    }
    /// <summary>
    /// Dialogues vus d'un jeu : le jeu est d'abord affiché, puis le dialogue est ouvert.
    /// </summary>
    public sealed class GameDialogService : IDialogService
    {
        private readonly IDialogService _inner;
        private readonly Action _activate;

        public GameDialogService(IDialogService inner, Action activate)
        {
            _inner = inner;
            _activate = activate;
        }

        public void Show(string title, string message, DialogKind kind = DialogKind.Info)
        {
            // The game is activated first so each dialog appears over its own game. All five other
            // methods follow the same order, then forward their arguments unchanged.
            _activate();
            _inner.Show(title, message, kind);
        }

        public bool Confirm(string title, string message, string confirmText = "Confirmer", string cancelText = "Annuler",
            DialogKind kind = DialogKind.Question)
        {
            _activate();
            return _inner.Confirm(title, message, confirmText, cancelText, kind);
        }

        public (bool Confirmed, bool OptionChecked) ConfirmWithOption(string title, string message, string optionText,
            string confirmText, string cancelText, DialogKind kind)
        {
            _activate();
            return _inner.ConfirmWithOption(title, message, optionText, confirmText, cancelText, kind);
        }

        public string? PickFolder(string title, string? initialDirectory)
        {
            _activate();
            return _inner.PickFolder(title, initialDirectory);
        }

        public InstallOptions? AskInstallOptions(string gameName, string defaultDirectory, long downloadBytes, long requiredBytes)
        {
            _activate();
            return _inner.AskInstallOptions(gameName, defaultDirectory, downloadBytes, requiredBytes);
        }

        public bool ShowSettings(ViewModels.SettingsViewModelBase settings)
        {
            _activate();
            return _inner.ShowSettings(settings);
        }
    }
    /// <summary>
    /// Fenêtre vue d'un jeu : la fermeture est différée tant qu'un autre jeu a une opération en cours.
    /// </summary>
    public sealed class GameWindowService : IWindowService
    {
        private readonly IWindowService _inner;
        private readonly Func<bool> _otherGameBusy;
        private readonly Action _confirmExit;

        public GameWindowService(IWindowService inner, Func<bool> otherGameBusy, Action confirmExit)
        {
            _inner = inner;
            _otherGameBusy = otherGameBusy;
            _confirmExit = confirmExit;
        }

        /// <summary>
        /// These calls pass straight through; only Shutdown is intercepted.
        /// </summary>
        public void Minimize() => _inner.Minimize();
        public void HideToTray() => _inner.HideToTray();
        public void Restore() => _inner.Restore();
        public void OpenFolder(string path) => _inner.OpenFolder(path);
        public void OpenUrl(string url) => _inner.OpenUrl(url);

        public void Shutdown()
        {
            // Un autre jeu est occupé : la fenêtre est réduite au lieu de quitter.
            if (_otherGameBusy())
            {
                Log.Info("Fermeture différée : une opération est en cours sur un autre jeu.");
                _inner.Minimize();
                return;
            }

            // The exit confirmation callback runs before the inner shutdown, which is reached only
            // when no other game is busy.
            _confirmExit();
            _inner.Shutdown();
        }
    }
}
