using System.Windows;
using System.Windows.Input;
using GameLauncher.ViewModels;
using GameLauncher.Controls;

namespace GameLauncher.Views;

public partial class SettingsWindow : Window
{
    public SettingsWindow()
    {
        InitializeComponent();

        DataContextChanged += OnDataContextChanged;
        // The section list scrolls, so the window never outgrows a laptop.
        SourceInitialized += (_, _) => FitToScreen();
    }

    private void FitToScreen()
        => SectionsScroll.MaxHeight = Math.Max(240, WindowModeAssist.WorkArea(Owner ?? this).Height - 260);

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Moving the handler between view models keeps an old view model from closing this window.
        if (e.OldValue is SettingsViewModelBase oldVm)
            oldVm.CloseRequested -= OnCloseRequested;
        if (e.NewValue is SettingsViewModelBase newVm)
            newVm.CloseRequested += OnCloseRequested;
    }

    private void OnCloseRequested(bool save)
    {
        // Ignore the close signal while the window is hidden; a DialogResult set
        // then would otherwise surface when the settings window is later shown.
        if (IsVisible)
            DialogResult = save;
    }

    private void OnSave(object sender, RoutedEventArgs e) => DialogResult = true;

    private void OnCancel(object sender, RoutedEventArgs e) => DialogResult = false;

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape) return;
        // Assigning DialogResult closes the dialog; false tells the caller to discard.
        DialogResult = false;
        e.Handled = true;
    }

    private void OnDragMove(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState == MouseButtonState.Pressed)
            DragMove();
    }
}
