/*
 * A themed modal message and confirmation box that can only be built through its static helpers.
 * Create fills in the title, the message, the icon and colour for the DialogKind, and the buttons.
 * ShowMessage and ShowConfirm then show it modally. Confirm sets DialogResult to true, while
 * Cancel and Escape set it to false. The message area's maximum height comes from the work area
 * once the window handle exists.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using GameLauncher.Converters;
using GameLauncher.Services;
using GameLauncher.Controls;

namespace GameLauncher.Views;

public partial class ModernDialog : Window
{
    private ModernDialog()
    {
        InitializeComponent();
        // Example: a work area 1040 tall gives 760; one 380 tall gives 100, which is raised to the
        // 120 floor.
        SourceInitialized += (_, _) => MessageScroll.MaxHeight =
            Math.Max(120, WindowModeAssist.WorkArea(Owner ?? this).Height - 280);
    }

    public static void ShowMessage(Window owner, string title, string message, DialogKind kind)
        => Create(owner, title, message, kind, "OK", null, null).ShowDialog();

    /// <summary>True if confirmed, plus the state of the optional toggle.</summary>
    public static (bool Confirmed, bool OptionChecked) ShowConfirm(
        Window owner, string title, string message, string confirmText, string cancelText,
        DialogKind kind, string optionText = null)
    {
        var dialog = Create(owner, title, message, kind, confirmText, cancelText, optionText);
        var confirmed = dialog.ShowDialog() == true;
        // The toggle only counts on confirmation, so cancelling returns (false, false) whatever
        // its state.
        return (confirmed, confirmed && dialog.OptionToggle.IsChecked == true);
    }

    private static ModernDialog Create(Window owner, string title, string message, DialogKind kind,
        string confirmText, string cancelText, string optionText)
    {
        var dialog = new ModernDialog();
        // If the owner is null or hidden, the dialog is centred on the screen instead.
        if (owner?.IsVisible == true)
            dialog.Owner = owner;
        else
            dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        dialog.Title = title;
        dialog.TitleText.Text = title;
        dialog.MessageText.Text = message;

        if (dialog.TryFindResource(KindToResourceConverter.GetBrushKey(kind)) is SolidColorBrush brush)
        {
            dialog.IconPath.Fill = brush;
            // The badge uses a new brush in the kind's colour at 16% opacity, so the shared
            // resource brush is left unchanged.
            dialog.IconBadge.Background = new SolidColorBrush(brush.Color) { Opacity = 0.16 };
        }
        // If the icon resource is missing, Data becomes null and no shape is drawn.
        dialog.IconPath.Data = dialog.TryFindResource(KindToResourceConverter.GetIconKey(kind)) as Geometry;

        dialog.ConfirmButton.Content = confirmText;
        if (kind == DialogKind.Danger && dialog.TryFindResource("DangerButtonStyle") is Style danger)
            dialog.ConfirmButton.Style = danger;

        // A null cancelText gives a one-button dialog, which is how ShowMessage uses it.
        if (cancelText is null)
            dialog.CancelButton.Visibility = Visibility.Collapsed;
        else
            dialog.CancelButton.Content = cancelText;

        if (optionText is not null)
        {
            dialog.OptionText.Text = optionText;
            dialog.OptionPanel.Visibility = Visibility.Visible;
        }

        return dialog;
    }

    private void OnConfirm(object sender, RoutedEventArgs e) => DialogResult = true;

    private void OnCancel(object sender, RoutedEventArgs e) => DialogResult = false;

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Escape = the non-confirming action (Cancel or OK).
        if (e.Key == Key.Escape)
        {
            // In ShowConfirm this reports the dialog as not confirmed.
            DialogResult = false;
            e.Handled = true;
        }
    }

    private void OnDragMove(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState == MouseButtonState.Pressed)
            DragMove();
    }
}
