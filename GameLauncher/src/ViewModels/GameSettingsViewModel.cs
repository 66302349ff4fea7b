/*
 * Backs a per-game settings page: the constructor copies three launcher settings into editable
 * fields and snapshots the game's install, version and folder details as read-only text. Commands
 * open the install, log and data folders only while they exist, step the download count within 1
 * to 16, and create or refresh the desktop shortcut through the optional shortcut actions.
 * RefreshShortcutStatus recomputes the shortcut fields, and CreateShortcut runs it before
 * overwriting the status text with the action's own result. ToSettings hands the three edited
 * values back as a new settings object.
 */
using System;
using System.IO;
using GameLauncher.Core.Models;
using GameLauncher.Core.Utils;
using GameLauncher.Mvvm;
using GameLauncher.Services;

namespace GameLauncher.ViewModels;

/// <summary>
/// Per-game settings: auto-update, integrity check, maximum parallel
/// downloads, the installation folder, the log and data folders and the
/// game's desktop shortcut.
/// </summary>
public sealed class GameSettingsViewModel : SettingsViewModelBase
{
    private readonly IWindowService _window;
    /// <summary>
    /// When null, the shortcut pane is inert: HasShortcutActions is false, the command stays
    /// disabled and the status text stays empty.
    /// </summary>
    private readonly GameShortcutActions? _shortcut;
    private bool _autoUpdate;
    private bool _verifyAfterInstall;
    private int _maxParallelDownloads;
    // The level the shortcut status line is shaped by.
    private DialogKind _shortcutStatusKind;
    private bool _shortcutExists;
    private string _shortcutStatus = "";

    public GameSettingsViewModel(
        LauncherSettings settings, GameSettingsInfo info, IWindowService window, GameShortcutActions? shortcut = null)
    {
        _window = window;
        _shortcut = shortcut;
        _autoUpdate = settings.AutoUpdate;
        _verifyAfterInstall = settings.VerifyAfterInstall;
        // A stored value outside the range is stored at its bound, so 0 becomes 1 and 40 becomes
        // 16.
        _maxParallelDownloads = Math.Clamp(settings.MaxParallelDownloads, 1, 16);

        GameName = info.GameName;
        // A blank or whitespace-only path counts as not installed, so placeholder text fills the
        // install fields and the install-folder and shortcut commands stay disabled.
        IsInstalled = !string.IsNullOrWhiteSpace(info.InstallPath);
        InstallPath = IsInstalled ? info.InstallPath : "Jeu non installé";
        InstalledVersion = IsInstalled ? info.InstalledVersion : "—";
        LatestVersion = info.LatestVersion;
        InstallSize = IsInstalled ? info.InstallSize : "—";
        Subtitle = $"{info.GameName} · réglages propres à ce jeu.";

        // These bounds match the clamp in the setter, which raises CanExecuteChanged on both
        // commands so, for example, stepping down from 16 re-enables Increase.
        IncreaseParallelCommand = new RelayCommand(
            () => MaxParallelDownloads += 1,
            () => MaxParallelDownloads < 16);
        DecreaseParallelCommand = new RelayCommand(
            () => MaxParallelDownloads -= 1,
            () => MaxParallelDownloads > 1);
        // The action repeats the guard, so a folder removed after the button was enabled is not
        // opened; it opens info.InstallPath, never the placeholder text.
        OpenInstallFolderCommand = new RelayCommand(
            () =>
            {
                if (CanOpenInstallFolder)
                {
                    _window.OpenFolder(info.InstallPath);
                }
            },
            () => CanOpenInstallFolder);

        LogsDirectory = info.LogsDirectory;
        DataDirectory = info.DataDirectory;
        // The existence check runs on each query, so a folder created later by the game becomes
        // openable once can-execute is re-evaluated.
        OpenLogsCommand = new RelayCommand(
            () =>
            {
                if (Directory.Exists(LogsDirectory))
                {
                    _window.OpenFolder(LogsDirectory);
                }
            },
            () => Directory.Exists(LogsDirectory));
        OpenDataCommand = new RelayCommand(
            () =>
            {
                if (Directory.Exists(DataDirectory))
                {
                    _window.OpenFolder(DataDirectory);
                }
            },
            () => Directory.Exists(DataDirectory));

        CreateShortcutCommand = new RelayCommand(
            CreateShortcut, () => IsInstalled && _shortcut is not null);
        // Runs last because it reads IsInstalled and _shortcut, which are assigned above.
        RefreshShortcutStatus();
    }

    public override string Title => "Paramètres du jeu";
    public override string Subtitle { get; }
    public override string IconKey => "Tune";

    public bool AutoUpdate
    {
        get => _autoUpdate;
        set => SetProperty(ref _autoUpdate, value);
    }

    public bool VerifyAfterInstall
    {
        get => _verifyAfterInstall;
        set => SetProperty(ref _verifyAfterInstall, value);
    }

    public int MaxParallelDownloads
    {
        get => _maxParallelDownloads;
        set
        {
            // Clamping before SetProperty means 17 is stored as 16, and if 16 was already held
            // SetProperty reports no change and neither command is notified.
            var clamped = Math.Clamp(value, 1, 16);
            if (SetProperty(ref _maxParallelDownloads, clamped))
            {
                IncreaseParallelCommand.RaiseCanExecuteChanged();
                DecreaseParallelCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public RelayCommand IncreaseParallelCommand { get; }
    public RelayCommand DecreaseParallelCommand { get; }

    // Shortcut pane – this game's own. The button's text follows whether
    // a shortcut was found on the desktop.
    public bool HasShortcutActions => _shortcut is not null;

    public string ShortcutStatus
    {
        get => _shortcutStatus;
        private set => SetProperty(ref _shortcutStatus, value);
    }

    /// <summary>
    /// The level the pane's status line is shaped by: success after a
    /// successful creation, warning after a failed one.
    /// </summary>
    public DialogKind ShortcutStatusKind
    {
        get => _shortcutStatusKind;
        private set => SetProperty(ref _shortcutStatusKind, value);
    }

    public string ShortcutButtonText =>
        _shortcutExists ? "Mettre à jour" : "Créer le raccourci";

    public RelayCommand CreateShortcutCommand { get; }

    /// <summary>
    /// When the game is not installed, only the message is set and _shortcutExists keeps its value,
    /// so the button text is unchanged. A failed lookup is logged and treated as no shortcut found.
    /// </summary>
    private void RefreshShortcutStatus()
    {
        if (_shortcut is null)
        {
            return;
        }

        if (!IsInstalled)
        {
            ShortcutStatus = "Installez le jeu pour créer son raccourci.";
            return;
        }

        string? existing = null;
        try
        {
            existing = _shortcut.FindExisting();
        }
        catch (Exception ex)
        {
            Log.Warn("Recherche du raccourci du Bureau : " + ex.Message);
        }

        _shortcutExists = existing is not null;
        // ShortcutButtonText is computed from a field, so its change must be announced by hand.
        OnPropertyChanged(nameof(ShortcutButtonText));
        ShortcutStatus = _shortcutExists
            ? $"Raccourci présent sur le Bureau (« {existing} »). « Mettre à jour » lui redonne l'icône du jeu et l'emplacement actuel du launcher."
            : "Ouvre le launcher sur ce jeu, vérifie les mises à jour puis lance la partie. Avec l'icône du jeu.";
    }

    /// <summary>
    /// Any exception becomes a failed result whose message points to the logs. The refresh updates
    /// the button text first, then the result message replaces the status line the refresh wrote;
    /// ShortcutStatusKind is only set here, so it keeps its default until the first attempt.
    /// </summary>
    private void CreateShortcut()
    {
        if (_shortcut is null)
        {
            return;
        }

        ShortcutActionResult result;
        try
        {
            result = _shortcut.CreateOrUpdate();
        }
        catch (Exception ex)
        {
            Log.Error("Raccourci du Bureau", ex);
            result = new ShortcutActionResult(false, "Le raccourci n'a pas pu être créé. Consultez le dossier des journaux.");
        }

        RefreshShortcutStatus();
        ShortcutStatus = result.Message;
        ShortcutStatusKind = result.Success ? DialogKind.Success : DialogKind.Warning;
    }

    public string GameName { get; }
    public bool IsInstalled { get; }
    public string InstallPath { get; }
    public string InstalledVersion { get; }
    public string LatestVersion { get; }
    public string InstallSize { get; }
    /// <summary>
    /// IsInstalled is tested first, so the placeholder text in InstallPath is never probed as a
    /// folder.
    /// </summary>
    private bool CanOpenInstallFolder => IsInstalled && Directory.Exists(InstallPath);
    public RelayCommand OpenInstallFolderCommand { get; }

    public string LogsDirectory { get; }
    public string DataDirectory { get; }
    // Each tooltip says whether its folder exists yet.
    public string LogsToolTip => Directory.Exists(LogsDirectory)
        ? $"Journaux du jeu (Player.log) :\n{LogsDirectory}"
        : $"Créé au premier lancement du jeu :\n{LogsDirectory}";

    public string DataToolTip => Directory.Exists(DataDirectory)
        ? $"Sauvegardes et réglages du jeu :\n{DataDirectory}"
        : $"Créé au premier lancement du jeu :\n{DataDirectory}";
    public RelayCommand OpenLogsCommand { get; }
    public RelayCommand OpenDataCommand { get; }

    /// <summary>
    /// Only these three values are copied; every other LauncherSettings member keeps the default of
    /// a new instance.
    /// </summary>
    public LauncherSettings ToSettings() => new()
    {
        AutoUpdate = AutoUpdate,
        VerifyAfterInstall = VerifyAfterInstall,
        MaxParallelDownloads = MaxParallelDownloads
    };
}
