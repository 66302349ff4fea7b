using System.Windows;
using System.Windows.Input;
using GameLauncher.Controls;
using GameLauncher.Modules.Feedback;

namespace GameLauncher.Views;

/// <summary>Formulaire d'aide du joueur : type de demande, saisie, confirmation.</summary>
public partial class FeedbackWindow : Window
{
    private readonly FeedbackFormViewModel _viewModel;

    public FeedbackWindow(FeedbackFormViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        DataContext = viewModel;
        viewModel.CloseRequested += Close;
        // Fermer annule un envoi encore en cours.
        Closed += (_, _) =>
        {
            viewModel.CloseRequested -= Close;
            viewModel.Dispose();
        };
        SourceInitialized += (_, _) => FormScroll.MaxHeight =
            Math.Max(240, WindowModeAssist.WorkArea(Owner ?? this).Height - 260);
    }

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Ctrl+V avec une image dans le presse-papiers la joint ; un texte se colle toujours dans le champ.
        if (e.Key == Key.V && Keyboard.Modifiers == ModifierKeys.Control && _viewModel.IsFilling
            && Clipboard.ContainsImage() && _viewModel.PasteCommand.CanExecute(null))
        {
            _viewModel.PasteCommand.Execute(null);
            e.Handled = true;
        }
        else if (e.Key == Key.Escape && !_viewModel.IsSending)
        {
            Close();
            e.Handled = true;
        }
    }

    private void OnDragMove(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState == MouseButtonState.Pressed)
            DragMove();
    }
}
