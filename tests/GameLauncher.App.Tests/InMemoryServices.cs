/*
 * In-memory replacements for the registry, desktop shortcut, dialog and window services, so view
 * models run without Windows. State is a single registration and a shortcut flag. Dialog titles
 * and window actions are queued in Events, a ConcurrentQueue that jobs on other threads can append
 * to, and tests assert on that queue. Dialogs answer from values the test sets: Answer,
 * PickedFolder and OnSettings. LauncherUpdates forwards the update check to LauncherUpdateClient,
 * reports itself enabled and never installs.
 */
using System.Collections.Concurrent;
using GameLauncher.Core.SelfUpdate;
using GameLauncher.Services;
using GameLauncher.ViewModels;

namespace GameLauncher.App.Tests;

/// <summary>
/// Registre, raccourcis, dialogues et fenêtre en mémoire, à la place de ceux de Windows. Les dialogues
/// répondent ce que le test a prévu ; chaque appel est noté dans <see cref="Events"/>.
/// </summary>
public sealed class InMemoryServices(string launcherPath, string installDirectory)
    : IRegistryService, IShortcutService, IDialogService, IWindowService
{
    /// <summary>
    /// Only titles or action names are queued, never messages, so tests match on dialog titles.
    /// </summary>
    public ConcurrentQueue<string> Events { get; } = new();
    public GameRegistration? Registration { get; set; }
    public bool ShortcutExists { get; private set; }
    public bool Answer { get; set; } = true;
    public string? PickedFolder { get; set; }
    public Func<SettingsViewModelBase, bool> OnSettings { get; set; } = _ => false;

    public GameRegistration? Read() => Registration;
    /// <summary>
    /// The size estimate is ignored; only the registration is kept.
    /// </summary>
    public void Write(GameRegistration registration, long estimatedSizeBytes) => Registration = registration;
    public void RefreshLauncherPath() { }
    public void Delete() => Registration = null;
    public void DeleteGameUserSettings() { }

    public string LauncherPath => launcherPath;
    public string ShortcutName => "Mon Jeu";
    public bool CreateDesktopShortcut() => ShortcutExists = true;
    public void RefreshDesktopShortcut() { }
    public int RenameDesktopShortcuts() => 0;
    public IReadOnlyList<DesktopShortcut> FindDesktopShortcuts() =>
        ShortcutExists ? [new DesktopShortcut("/bureau/Mon Jeu.lnk", launcherPath, true, true)] : [];
    public bool RetargetDesktopShortcut(DesktopShortcut shortcut) => true;
    public void RemoveDesktopShortcut() => ShortcutExists = false;

    /// <summary>
    /// Show records its title just as Confirm does, so informational dialogs appear in Events too.
    /// </summary>
    public void Show(string title, string message, DialogKind kind = DialogKind.Info) => Events.Enqueue(title);
    public bool Confirm(string title, string message, string confirmText = "Confirmer", string cancelText = "Annuler",
        DialogKind kind = DialogKind.Question)
    {
        Events.Enqueue(title);
        return Answer;
    }
    public (bool Confirmed, bool OptionChecked) ConfirmWithOption(string title, string message, string optionText,
        string confirmText, string cancelText, DialogKind kind) => (Confirm(title, message), false);
    public string? PickFolder(string title, string? initialDirectory) => PickedFolder;
    /// <summary>
    /// The default directory and sizes are ignored: installs always go to the folder given to the
    /// constructor, with a shortcut.
    /// </summary>
    public InstallOptions? AskInstallOptions(string gameName, string defaultDirectory, long downloadBytes, long requiredBytes) =>
        new(installDirectory, CreateDesktopShortcut: true);
    /// <summary>
    /// ShowSettings queues nothing in Events; the test's OnSettings edits the pane and decides
    /// whether it is saved.
    /// </summary>
    public bool ShowSettings(SettingsViewModelBase settings) => OnSettings(settings);

    public void Minimize() => Events.Enqueue(nameof(Minimize));
    public void HideToTray() => Events.Enqueue(nameof(HideToTray));
    public void Restore() => Events.Enqueue(nameof(Restore));
    public void OpenFolder(string path) => Events.Enqueue(nameof(OpenFolder));
    public void OpenUrl(string url) => Events.Enqueue(nameof(OpenUrl));
    public void Shutdown() => Events.Enqueue(nameof(Shutdown));
}

/// <summary>
/// Mise à jour du launcher vue des écrans. LauncherUpdateService ne se construit pas hors de Windows (son
/// paramètre Func&lt;Window?&gt; charge WPF) : la recherche passe ici par le même client de Core.
/// </summary>
public sealed class LauncherUpdates(LauncherUpdateClient client) : ILauncherUpdateService
{
    public bool IsEnabled => true;
    public string? DisabledReason => null;
    public bool AutoUpdate { get; set; }
    public bool IsInstalling => false;
    /// <summary>
    /// Only the check reaches the real client; InstallAsync always reports false.
    /// </summary>
    public Task<LauncherUpdateCheck> CheckAsync(CancellationToken ct = default) => client.CheckAsync(ct);
    public Task<bool> InstallAsync(LauncherUpdateCheck update, bool automatic) => Task.FromResult(false);
}
