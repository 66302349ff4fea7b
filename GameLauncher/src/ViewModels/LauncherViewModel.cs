using System.Collections.ObjectModel;
using System.Linq;
using System.Text.Json;
using GameLauncher.Core.Models;
using GameLauncher.Core.SelfUpdate;
using GameLauncher.Core.Utils;
using GameLauncher.Mvvm;
using GameLauncher.Services;

namespace GameLauncher.ViewModels
{
    /// <summary>État du launcher : les jeux, lequel est affiché, et les commandes communes.</summary>
    public sealed class LauncherViewModel : ObservableObject, IDisposable
    {
        private readonly LauncherCatalog _catalog;
        private readonly IWindowService _window;
        private readonly IDialogService _dialogs;
        private readonly string _statePath;
        private readonly LauncherPreferences _preferences;
        private readonly string _preferencesPath;
        private readonly ILauncherUpdateService? _launcherUpdates;
        private readonly string _launcherVersion;

        private IThemeTransition? _transition;
        private GameViewModel? _selectedGame;
        private Contracts.Maintenance.MaintenanceDocument? _maintenance;

        public ObservableCollection<GameViewModel> Games { get; } = new ObservableCollection<GameViewModel>();

        public LauncherViewModel(
            LauncherCatalog catalog, IWindowService window, IDialogService dialogs,
            LauncherPreferences preferences, string launcherVersion,
            ILauncherUpdateService? launcherUpdates = null)
        {
            _catalog = catalog;
            _window = window;
            _dialogs = dialogs;
            _statePath = Path.Combine(catalog.DataDirectory, "launcher-state.json");
            _preferences = preferences;
            _preferencesPath = LauncherPreferences.GetPath(catalog.DataDirectory);
            _launcherVersion = launcherVersion;
            _launcherUpdates = launcherUpdates;

            MinimizeCommand = new RelayCommand(_window.Minimize);
            CloseCommand = new RelayCommand(() =>
            {
                if (CloseToTray) HideToTray();
                else Quit();
            });
            OpenLauncherSettingsCommand = new RelayCommand(OpenLauncherSettings, () => !IsMaintenance);
        }

        /// <summary>Vrai s'il y a plusieurs jeux (bandeau avec sélecteur).</summary>
        public bool IsMultiGame => Games.Count > 1;

        public string LauncherName => _catalog.LauncherName;

        /// <summary>Titre de la fenêtre.</summary>
        public string WindowTitle => IsMultiGame && SelectedGame is not null
            ? SelectedGame.GameName + " — " + LauncherName
            : SelectedGame?.GameName ?? LauncherName;

        /// <summary>Vrai une fois la fermeture confirmée : les demandes suivantes passent sans redemander (sinon on reboucle sur les modales qui se ferment en cours d'arrêt).</summary>
        public bool IsExitConfirmed { get; set; }

        /// <summary>Vrai si un serveur d'aide est configuré : le bouton d'aide est alors proposé
        /// (hors maintenance).</summary>
        public bool IsHelpAvailable { get; set; }

        public bool ShowHelpButton => IsHelpAvailable && !IsMaintenance;

        public bool IsMaintenance => _maintenance?.Enabled == true;

        /// <summary>Titre fixe de l'écran de maintenance.</summary>
        public string MaintenanceTitle => "Maintenance en cours";

        public string MaintenanceSubtitle => "Merci de revenir plus tard.";

        /// <summary>Le message de l'API, sans la date.</summary>
        public string? MaintenanceMessage => IsMaintenance ? _maintenance!.Message : null;

        /// <summary>La date formatée côté client, en français : l'API n'envoie qu'un instant.</summary>
        public string? MaintenanceSinceText => IsMaintenance && _maintenance?.Since is DateTimeOffset since
            ? "Depuis le " + since.ToLocalTime().ToString("dddd d MMMM 'à' HH:mm",
                System.Globalization.CultureInfo.GetCultureInfo("fr-FR"))
            : null;

        /// <summary>Applique (ou lève) la maintenance, pour ce launcher comme pour chacun de
        /// ses jeux. Le fondu sert aussi bien à l'annonce qu'à la fin.</summary>
        public void ApplyMaintenance(Contracts.Maintenance.MaintenanceDocument? maintenance)
        {
            // A document with Enabled false is treated like null, so IsMaintenance only ever sees
            // an enabled document or nothing.
            var next = maintenance is { Enabled: true } ? maintenance : null;
            var wasActive = IsMaintenance;
            // The fade only runs when the maintenance state actually flips; a message-only update,
            // or no transition attached yet, applies at once.
            if (wasActive == (next is not null) || _transition is null)
            {
                Apply();
            }
            else
            {
                _transition.Run(Apply);
            }

            void Apply()
            {
                _maintenance = next;
                var active = IsMaintenance;
                foreach (var game in Games)
                {
                    // Each game mirrors the launcher state; games added later get it from AddGame.
                    game.IsMaintenance = active;
                }

                OnPropertyChanged(nameof(MaintenanceMessage));
                OnPropertyChanged(nameof(MaintenanceSinceText));

                // Compare with the state captured before Apply: IsMaintenance and the settings
                // command only need refreshing on a real flip, while the message and date are
                // raised every time.
                if (wasActive != active)
                {
                    OnPropertyChanged(nameof(IsMaintenance));
                    OnPropertyChanged(nameof(ShowHelpButton));
                    OpenLauncherSettingsCommand.RaiseCanExecuteChanged();
                }
            }
        }

        public RelayCommand MinimizeCommand { get; }
        public RelayCommand CloseCommand { get; }

        public bool CloseToTray => _preferences.CloseToTray;
        public string CloseToolTip => CloseToTray ? "Réduire dans la zone de notification" : "Fermer";

        /// <summary>Masque la fenêtre dans la zone de notification (sans fermer le launcher).</summary>
        public void HideToTray()
        {
            Log.Info("Launcher réduit dans la zone de notification.");
            _window.HideToTray();
        }

        /// <summary>Quitte le launcher demandé nommément (bouton de la zone de notification) :
        /// les opérations en cours sont confirmées comme à une fermeture, mais sans repasser par
        /// le tableau s'il n'y a rien à interrompre.</summary>
        public void Quit()
        {
            // A busy game may need a confirmation; the window is brought back first so the dialog
            // is visible, whereas an idle launcher quits without showing it.
            if (Games.Any(g => g.IsBusy))
            {
                _window.Restore();
            }

            if (!CanClose())
            {
                return;
            }

            // Set before Shutdown so the window's own close request passes CanClose without asking
            // again.
            IsExitConfirmed = true;
            _window.Shutdown();
        }

        public RelayCommand OpenLauncherSettingsCommand { get; }

        /// <summary>Sélection de l'écran affiché (identité visuelle propre au jeu).</summary>
        public GameViewModel? SelectedGame
        {
            get => _selectedGame;
            set
            {
                // Null is ignored, so once a game is shown the selection can never be cleared;
                // reselecting the same game does nothing and writes nothing.
                if (value is null || ReferenceEquals(value, _selectedGame))
                {
                    return;
                }

                void Apply()
                {
                    // The theme is applied before the field and notifications change, so bindings
                    // reacting to SelectedGame already see the new theme.
                    ThemeManager.Apply(value.ThemeName, value.Config.Background);
                    _selectedGame = value;
                    OnPropertyChanged(nameof(SelectedGame));
                    OnPropertyChanged(nameof(WindowTitle));
                }

                // The first selection has no previous screen to fade from, so it is applied
                // immediately.
                if (_selectedGame is null || _transition is null)
                {
                    Apply();
                }
                else
                {
                    _transition.Run(Apply);
                }

                // Saved before the fade ends: the choice is persisted even if Apply runs later
                // through the transition. With a single game nothing is written.
                if (IsMultiGame)
                {
                    SaveSelection(value.GameId);
                }
            }
        }

        /// <summary>Ajoute un jeu (initialisation multi-jeux).</summary>
        public void AddGame(GameViewModel game)
        {
            game.IsMaintenance = IsMaintenance;
            Games.Add(game);
            OnPropertyChanged(nameof(IsMultiGame));
        }

        public void AttachTransition(IThemeTransition transition) => _transition = transition;

        /// <summary>Jeu d'identifiant donné, ou null s'il est inconnu de ce launcher.</summary>
        public GameViewModel? Find(string gameId) => string.IsNullOrWhiteSpace(gameId)
            ? null
            : Games.FirstOrDefault(g => string.Equals(g.GameId, gameId, StringComparison.OrdinalIgnoreCase));

        /// <summary>Jeu initial : celui demandé par un raccourci, sinon dernier choix mémorisé,
        /// sinon jeu par défaut, sinon premier de la liste.</summary>
        public GameViewModel? ResolveInitialGame(string? requestedGameId) =>
            Find(requestedGameId) ?? Find(LoadSelection()) ?? Find(_catalog.DefaultGameId) ?? Games.FirstOrDefault();

        /// <summary>
        /// Initialise tous les jeux : un vérifieur chacun, en parallèle. Avec
        /// <paramref name="uninstall"/>, le jeu visé est désinstallé en premier (jeu nommé par
        /// <paramref name="uninstallGameId"/>, ou seul jeu de l'ensemble).
        /// </summary>
        public async Task InitializeAsync(bool uninstall, string? uninstallGameId, string? launchGameId = null)
        {
            var pending = Games.ToList();

            if (uninstall)
            {
                // With no id given, a launcher holding exactly one game uninstalls that one; with
                // several games the user is told to choose instead.
                var target = Find(uninstallGameId) ?? (Games.Count == 1 ? Games[0] : null);
                if (target is null)
                {
                    _dialogs.Show("Désinstallation",
                        string.IsNullOrWhiteSpace(uninstallGameId)
                            ? "Choisissez le jeu à désinstaller, puis « Désinstaller » dans le menu « … »."
                            : "Le jeu « " + uninstallGameId + " » est inconnu de ce launcher.",
                        DialogKind.Info);
                }
                else
                {
                    SelectedGame = target;
                    // The uninstall target is removed so the parallel pass below does not
                    // initialize it a second time.
                    pending.Remove(target);
                    await SafeInitializeAsync(target, uninstall: true);
                    // Uninstalling can end in a confirmed exit; the other games are then not
                    // initialized.
                    if (IsExitConfirmed)
                    {
                        return;
                    }
                }
            }

            // Un raccourci peut demander directement le lancement du jeu visé, sans passer par le bouton Jouer.
            var launchTarget = uninstall ? null : Find(launchGameId);
            if (!uninstall && launchGameId is not null && launchTarget is null)
            {
                Log.Warn("Raccourci vers un jeu inconnu de ce launcher : " + launchGameId);
            }

            // Each game runs through SafeInitializeAsync, so one failing game does not fault
            // WhenAll or stop the others.
            await Task.WhenAll(pending.Select(g => SafeInitializeAsync(g, uninstall: false, launchWhenDone: ReferenceEquals(g, launchTarget))));
        }

        private async Task SafeInitializeAsync(GameViewModel game, bool uninstall, bool launchWhenDone = false)
        {
            try
            {
                await game.InitializeAsync(uninstall);
                // Skip the shortcut launch when the launcher is already shutting down.
                if (launchWhenDone && !IsExitConfirmed)
                {
                    Log.Info("[" + game.GameId + "] Lancement demandé par le raccourci du Bureau.");
                    game.LaunchFromShortcut();
                }
            }
            catch (Exception ex)
            {
                Log.Error("[" + game.GameId + "] Erreur d'initialisation", ex);
            }
        }

        public void LaunchFromShortcut(string gameId)
        {
            _window.Restore();
            var target = Find(gameId);
            if (target is null)
            {
                SelectedGame?.ShowNotice("Jeu inconnu",
                    "Le raccourci demande le jeu « " + gameId + " », qui n'est pas proposé par ce launcher.",
                    DialogKind.Warning);
                return;
            }

            SelectedGame = target;
            target.LaunchFromShortcut();
        }

        /// <summary>Vrai si un autre jeu que celui donné a une opération en cours.</summary>
        public bool IsAnyOtherGameBusy(GameViewModel except) =>
            Games.Any(g => !ReferenceEquals(g, except) && g.IsBusy);

        /// <summary>
        /// Fermeture de la fenêtre : accordée sans question une fois la confirmation donnée.
        /// Avec plusieurs jeux, la confirmation porte sur l'ensemble.
        /// </summary>
        public bool CanClose()
        {
            if (IsExitConfirmed)
            {
                return true;
            }

            var busy = Games.Where(g => g.IsBusy).ToList();
            if (busy.Count == 0)
            {
                return true;
            }

            // A single busy game uses that game's own confirmation, after showing its screen.
            if (busy.Count == 1)
            {
                SelectedGame = busy[0];
                return busy[0].CanClose();
            }

            // If any busy game cannot be cancelled, the whole exit is refused rather than
            // interrupting only some of them.
            if (busy.Any(g => !g.CanCancelOperation))
            {
                _dialogs.Show("Opération en cours", "Veuillez patienter jusqu'à la fin des opérations en cours.");
                return false;
            }

            var names = string.Join(", ", busy.Select(g => g.GameName));
            if (!_dialogs.Confirm("Quitter le launcher ?",
                    "Des opérations sont en cours (" + names + ") et vont être interrompues. Les données déjà téléchargées sont conservées.",
                    confirmText: "Quitter", cancelText: "Rester", kind: DialogKind.Warning))
            {
                return false;
            }

            // Cancellation only happens after the user confirms; refusing leaves every operation
            // running.
            foreach (var game in busy)
            {
                game.CancelOperationForExit();
            }

            return true;
        }

        private void OpenLauncherSettings()
        {
            if (IsMaintenance)
            {
                return;
            }

            var settings = new LauncherSettingsViewModel(_preferences, LauncherName, _launcherVersion, _window, _launcherUpdates);
            if (!_dialogs.ShowSettings(settings))
            {
                return;
            }

            // Preferences change only when the dialog returns true; cancelling leaves them and the
            // file untouched.
            settings.ApplyTo(_preferences);
            _preferences.Save(_preferencesPath);
            OnPropertyChanged(nameof(CloseToTray));
            OnPropertyChanged(nameof(CloseToolTip));

            // Auto-update is only pushed to an enabled update service.
            if (_launcherUpdates is { IsEnabled: true })
            {
                _launcherUpdates.AutoUpdate = settings.LauncherAutoUpdate;
            }

            if (settings.PendingLauncherUpdate is { } update && _launcherUpdates is not null)
            {
                // Lancée sans boîte de dialogue ni demande : l'utilisateur a déjà fait son choix dans l'écran.
                _ = InstallLauncherUpdateAsync(update);
            }
        }

        private async Task InstallLauncherUpdateAsync(LauncherUpdateCheck update)
        {
            try
            {
                await _launcherUpdates!.InstallAsync(update, automatic: false);
            }
            catch (Exception ex)
            {
                Log.Error("Mise à jour du launcher", ex);
                _dialogs.Show("Erreur inattendue", ex.Message, DialogKind.Error);
            }
        }

        private string? LoadSelection()
        {
            try
            {
                if (!File.Exists(_statePath))
                {
                    return null;
                }

                // A missing file, a null document or an unreadable file all yield null, which
                // sends ResolveInitialGame on to the next fallback.
                return JsonSerializer.Deserialize<SavedSelection>(File.ReadAllText(_statePath), JsonDefaults.Options)?.SelectedGame;
            }
            catch (Exception ex)
            {
                Log.Warn("Lecture de " + _statePath + " impossible : " + ex.Message);
                return null;
            }
        }

        private void SaveSelection(string gameId)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_statePath)!);
                // Failures are only logged: losing the remembered game must not interrupt
                // selecting it.
                FileUtil.WriteAllTextAtomic(_statePath, JsonSerializer.Serialize(new SavedSelection(gameId), JsonDefaults.Options));
            }
            catch (Exception ex)
            {
                Log.Warn("Écriture de " + _statePath + " impossible : " + ex.Message);
            }
        }

        public void Dispose()
        {
            // The launcher owns its games and disposes them with itself.
            foreach (var game in Games)
            {
                game.Dispose();
            }
        }

        private sealed record SavedSelection(string? SelectedGame);
    }
}
