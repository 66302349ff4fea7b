using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using GameLauncher.Core.Utils;
using GameLauncher.Services;

namespace GameLauncher.Views;

/// <summary>
/// Avant une installation : dossier, place nécessaire et raccourci du Bureau. Le dossier doit être
/// accessible en écriture et son lecteur assez grand : l'installateur ne le vérifie pas.
/// </summary>
public partial class InstallOptionsWindow : Window
{
    private readonly long _requiredBytes;

    public InstallOptionsWindow(string gameName, string defaultDirectory, long downloadBytes, long requiredBytes)
    {
        InitializeComponent();
        _requiredBytes = requiredBytes;
        Title = "Installer " + gameName;
        TitleText.Text = Title;
        DownloadText.Text = Format.Bytes(downloadBytes);
        RequiredText.Text = Format.Bytes(requiredBytes);
        DirectoryBox.Text = defaultDirectory;
    }

    /// <summary>Les choix confirmés, <c>null</c> tant que l'utilisateur n'a pas cliqué sur Installer.</summary>
    public InstallOptions? Result { get; private set; }

    private string ChosenDirectory => DirectoryBox.Text.Trim();

    private void OnDirectoryChanged(object sender, TextChangedEventArgs e)
    {
        ErrorText.Visibility = Visibility.Collapsed;
        long free = Path.IsPathFullyQualified(ChosenDirectory) ? PathHelper.GetAvailableFreeSpace(ChosenDirectory) : -1;
        FreeText.Text = free >= 0 ? Format.Bytes(free) : "—";
    }

    private void OnBrowse(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFolderDialog { Title = "Dossier d'installation" };
        if (Path.IsPathFullyQualified(ChosenDirectory))
        {
            // Le parent existant le plus proche s'ouvre : le dossier par défaut n'existe souvent pas encore.
            string? existing = ChosenDirectory;
            while (existing is not null && !System.IO.Directory.Exists(existing))
                existing = Path.GetDirectoryName(existing);
            if (existing is not null) dialog.InitialDirectory = existing;
        }
        if (dialog.ShowDialog(this) == true)
            DirectoryBox.Text = dialog.FolderName;
    }

    private void OnInstall(object sender, RoutedEventArgs e)
    {
        var directory = ChosenDirectory;
        if (!Path.IsPathFullyQualified(directory))
        {
            ShowError("Indiquez un dossier complet, par exemple « C:\\Jeux\\Mon jeu ».");
            return;
        }
        if (!PathHelper.TryEnsureWritable(directory, out string? error))
        {
            ShowError(error);
            return;
        }
        long available = PathHelper.GetAvailableFreeSpace(directory);
        // Une valeur négative signifie inconnue : l'installation continue, comme pour une réparation.
        if (available >= 0 && available < _requiredBytes)
        {
            ShowError($"Espace disque insuffisant : {Format.Bytes(_requiredBytes)} sont nécessaires, mais seulement " +
                      $"{Format.Bytes(available)} sont disponibles sur ce lecteur.");
            return;
        }

        Result = new InstallOptions(Path.GetFullPath(directory), ShortcutToggle.IsChecked == true);
        DialogResult = true;
    }

    private void ShowError(string? message)
    {
        ErrorText.Text = message;
        ErrorText.Visibility = Visibility.Visible;
    }

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape) return;
        DialogResult = false;
        e.Handled = true;
    }

    private void OnDragMove(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState == MouseButtonState.Pressed)
            DragMove();
    }
}
