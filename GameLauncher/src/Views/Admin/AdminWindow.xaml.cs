using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using GameLauncher.Modules.Admin;
using GameLauncher.Modules.Admin.ViewModels;

namespace GameLauncher.Views.Admin;

/// <summary>
/// Console d'administration : connexion, inscription d'un appareil, puis espace de travail.
/// Les mots de passe passent par le code (une PasswordBox ne se lie pas) et sont effacés après usage.
/// </summary>
public partial class AdminWindow : Window
{
    private readonly AdminShellViewModel _shell;
    private INotifyPropertyChanged? _panel;
    private ScrollViewer? _panelScroll;

    public AdminWindow(AdminShellViewModel shell)
    {
        InitializeComponent();
        _shell = shell;
        DataContext = shell;
        // AdminWindowService ne libère pas le shell : fermer la fenêtre termine la session.
        Closed += (_, _) => _ = shell.DisposeAsync();
    }

    /// <summary>Toute saisie repousse le verrouillage pour inactivité.</summary>
    private void OnActivity(object sender, InputEventArgs e) => _shell.NotifyActivity();

    private async void OnLoginClick(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: LoginViewModel vm, Tag: PasswordBox box })
            await LoginAsync(vm, box);
    }

    private async void OnLoginKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter || sender is not PasswordBox { DataContext: LoginViewModel vm } box || !vm.CanLogin)
            return;
        e.Handled = true;
        await LoginAsync(vm, box);
    }

    private static async Task LoginAsync(LoginViewModel vm, PasswordBox box)
    {
        var secret = box.Password;
        box.Clear();
        await vm.LoginAsync(secret);
    }

    private async void OnEnrollClick(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { DataContext: EnrollViewModel vm, Tag: PasswordBox secret, CommandParameter: PasswordBox confirmation })
            return;
        var (first, second) = (secret.Password, confirmation.Password);
        await vm.SubmitAsync(first, second);
        // Gardé tant que le formulaire reste affiché après un refus : l'utilisateur corrige les autres champs.
        if (vm.IsDone)
        {
            secret.Clear();
            confirmation.Clear();
        }
    }

    /// <summary>Un panneau demande à revenir en haut (ScrollToTopToken) : la zone de défilement suit.</summary>
    private void OnPanelChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (_panel is not null) _panel.PropertyChanged -= OnPanelPropertyChanged;
        _panelScroll = sender as ScrollViewer;
        _panel = e.NewValue as INotifyPropertyChanged;
        if (_panel is not null) _panel.PropertyChanged += OnPanelPropertyChanged;
        _panelScroll?.ScrollToTop();
    }

    private void OnPanelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(AdminPanelViewModel.ScrollToTopToken))
            Dispatcher.BeginInvoke(() => _panelScroll?.ScrollToTop());
    }
}
