/*
 * Declares the dialogs that view models may request and implements them with WPF windows. Every
 * call except PickFolder runs through Dimmed. Dimmed reads the owner once, dims the main window
 * when it is visible, runs the dialog, and restores the window even if the dialog throws. Owner is
 * computed anew from the supplied delegate on each access. Place either parents a window to that
 * owner or centres it on screen.
 */
using System.Windows;
using GameLauncher.ViewModels;
using GameLauncher.Views;

namespace GameLauncher.Services;

/// <summary>Nature d'un message : couleur et icône du dialogue, du badge ou du bandeau.</summary>
public enum DialogKind
{
    Info,
    Success,
    Warning,
    Error,
    Question,
    Confirm,
    Danger
}

/// <summary>Choix de l'utilisateur avant une installation.</summary>
public sealed record InstallOptions(string Directory, bool CreateDesktopShortcut);

/// <summary>Dialogues demandés par les view models.</summary>
public interface IDialogService
{
    void Show(string title, string message, DialogKind kind = DialogKind.Info);

    bool Confirm(string title, string message, string confirmText = "Confirmer", string cancelText = "Annuler",
        DialogKind kind = DialogKind.Question);

    (bool Confirmed, bool OptionChecked) ConfirmWithOption(string title, string message, string optionText,
        string confirmText, string cancelText, DialogKind kind);

    string? PickFolder(string title, string? initialDirectory);

    /// <summary>Dossier et raccourci choisis, ou <c>null</c> si l'utilisateur annule.</summary>
    InstallOptions? AskInstallOptions(string gameName, string defaultDirectory, long downloadBytes, long requiredBytes);

    /// <summary>Vrai si l'utilisateur enregistre.</summary>
    bool ShowSettings(SettingsViewModelBase settings);
}

/// <summary>Dialogues WPF, posés sur la fenêtre principale quand elle est visible.</summary>
public sealed class WpfDialogService : IDialogService
{
    /// <summary>
    /// The delegate is called on every Owner access, so the main window can be created after this
    /// service is.
    /// </summary>
    private readonly Func<MainWindow?> _main;

    public WpfDialogService(Func<MainWindow?> main) => _main = main;

    /// <summary>
    /// A main window that exists but is hidden counts as no owner, so dialogs are not parented to a
    /// window the user cannot see.
    /// </summary>
    private MainWindow? Owner => _main() is { IsVisible: true } main ? main : null;

    public void Show(string title, string message, DialogKind kind = DialogKind.Info)
        => Dimmed(() => ModernDialog.ShowMessage(Owner, title, message, kind));

    public bool Confirm(string title, string message, string confirmText = "Confirmer", string cancelText = "Annuler",
        DialogKind kind = DialogKind.Question)
        => Dimmed(() => ModernDialog.ShowConfirm(Owner, title, message, confirmText, cancelText, kind).Confirmed);

    public (bool Confirmed, bool OptionChecked) ConfirmWithOption(string title, string message, string optionText,
        string confirmText, string cancelText, DialogKind kind)
        => Dimmed(() => ModernDialog.ShowConfirm(Owner, title, message, confirmText, cancelText, kind, optionText));

    public string? PickFolder(string title, string? initialDirectory)
    {
        var dialog = new Microsoft.Win32.OpenFolderDialog { Title = title, Multiselect = false };
        // A blank or nonexistent start folder is ignored, and the dialog keeps its own default.
        if (!string.IsNullOrWhiteSpace(initialDirectory) && Directory.Exists(initialDirectory))
            dialog.InitialDirectory = initialDirectory;
        var owner = Owner;
        var ok = owner is null ? dialog.ShowDialog() : dialog.ShowDialog(owner);
        // ShowDialog returns bool?, and only an explicit true counts, so cancelling or closing
        // gives null.
        return ok == true ? dialog.FolderName : null;
    }

    public InstallOptions? AskInstallOptions(string gameName, string defaultDirectory, long downloadBytes, long requiredBytes)
        => Dimmed(() =>
        {
            var window = new InstallOptionsWindow(gameName, defaultDirectory, downloadBytes, requiredBytes);
            Place(window);
            // Result is read only when the window closes with true; cancelling gives null.
            return window.ShowDialog() == true ? window.Result : null;
        });

    public bool ShowSettings(SettingsViewModelBase settings)
        => Dimmed(() =>
        {
            // The view model becomes the window's data context, and a true dialog result means the
            // settings were saved.
            var window = new Views.SettingsWindow { DataContext = settings };
            Place(window);
            return window.ShowDialog() == true;
        });

    private void Place(Window window)
    {
        if (Owner is { } owner)
            window.Owner = owner;
        else
            window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
    }

    /// <summary>Assombrit la fenêtre principale le temps d'un dialogue modal.</summary>
    private T Dimmed<T>(Func<T> show)
    {
        // The owner is captured once, so the same window is un-dimmed even if its visibility
        // changes while the dialog is open.
        var owner = Owner;
        owner?.SetDimmed(true);
        try { return show(); }
        finally { owner?.SetDimmed(false); }
    }

    /// <summary>
    /// Adapts a void dialog to the generic overload by returning a throwaway value.
    /// </summary>
    private void Dimmed(Action show) => Dimmed(() => { show(); return true; });
}
