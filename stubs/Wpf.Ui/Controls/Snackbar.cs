// Stand-in for WPF-UI (not served by the package registry): a snackbar shows a title and a message at
// its presenter for the given time.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;

namespace Wpf.Ui.Controls
{
    /// <summary>The place a page gives for snackbars; it shows one message at a time.</summary>
    public class SnackbarPresenter : ContentControl
    {
        private readonly DispatcherTimer _timer = new();

        public SnackbarPresenter()
        {
            Margin = new Thickness(16);
            _timer.Tick += (_, _) =>
            {
                _timer.Stop();
                Content = null;
            };
        }

        public void Show(string title, string message, ControlAppearance appearance, IconElement? icon, TimeSpan timeout)
        {
            var text = new StackPanel();
            text.Children.Add(new System.Windows.Controls.TextBlock { Text = title, FontWeight = FontWeights.SemiBold });
            text.Children.Add(new System.Windows.Controls.TextBlock { Text = message, TextWrapping = TextWrapping.Wrap });

            var row = new DockPanel();
            if (icon != null)
            {
                icon.Margin = new Thickness(0, 0, 12, 0);
                DockPanel.SetDock(icon, Dock.Left);
                row.Children.Add(icon);
            }
            row.Children.Add(text);

            var card = new Border
            {
                Padding = new Thickness(16, 10, 16, 10),
                CornerRadius = new CornerRadius(6),
                Background = new SolidColorBrush(appearance switch
                {
                    ControlAppearance.Danger => Color.FromRgb(0xC4, 0x2B, 0x1C),
                    ControlAppearance.Success => Color.FromRgb(0x0F, 0x7B, 0x0F),
                    _ => Color.FromRgb(0x00, 0x5F, 0xB8)
                }),
                Child = row
            };
            TextElement.SetForeground(card, Brushes.White);
            // A new message here replaces the one on show and restarts the timer. WPF-UI's
            // SnackbarPresenter queues snackbars and shows them in turn.
            Content = card;

            _timer.Stop();
            _timer.Interval = timeout > TimeSpan.Zero ? timeout : TimeSpan.FromSeconds(2);
            _timer.Start();
        }
    }
}

namespace Wpf.Ui
{
    using Wpf.Ui.Controls;

    public interface ISnackbarService
    {
        void SetSnackbarPresenter(SnackbarPresenter contentPresenter);
        void Show(string title, string message, ControlAppearance appearance, IconElement? icon, TimeSpan timeout);
    }

    /// <summary>Shows snackbars at the presenter last set; without one, nothing is shown.</summary>
    public class SnackbarService : ISnackbarService
    {
        private SnackbarPresenter? _presenter;

        public void SetSnackbarPresenter(SnackbarPresenter contentPresenter) => _presenter = contentPresenter;

        public void Show(string title, string message, ControlAppearance appearance, IconElement? icon, TimeSpan timeout)
        {
            var presenter = _presenter;
            if (presenter == null)
                return;
            if (presenter.Dispatcher.CheckAccess())
                presenter.Show(title, message, appearance, icon, timeout);
            else
                presenter.Dispatcher.BeginInvoke(() => presenter.Show(title, message, appearance, icon, timeout));
        }
    }
}
