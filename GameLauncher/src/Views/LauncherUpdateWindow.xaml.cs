using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using GameLauncher.ViewModels;

namespace GameLauncher.Views;

/// <summary>
/// Progression de la mise à jour du launcher. Seul le service la ferme : la croix de la fenêtre
/// vaut « Annuler » pendant le téléchargement et « Fermer » après un échec.
/// </summary>
public partial class LauncherUpdateWindow : Window
{
    private bool _closingFromService;

    public LauncherUpdateWindow()
    {
        InitializeComponent();
    }

    public void CloseFromService()
    {
        _closingFromService = true;
        Close();
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        if (!_closingFromService)
        {
            e.Cancel = true;
            if (DataContext is LauncherUpdateViewModel vm)
            {
                if (vm.CancelCommand.CanExecute(null)) vm.CancelCommand.Execute(null);
                else if (vm.CloseCommand.CanExecute(null)) vm.CloseCommand.Execute(null);
            }
        }
        base.OnClosing(e);
    }

    private void OnDragMove(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState == MouseButtonState.Pressed)
            DragMove();
    }
}
