// Stand-in for WPF-UI (not served by the package registry): the WPF-UI controls used by the cabinet
// launcher, each on top of the plain WPF control that does the same job.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Wpf.Ui.Controls;

/// <summary>A button with an optional icon and a coloured appearance.</summary>
public class Button : System.Windows.Controls.Button
{
    public static readonly DependencyProperty IconProperty = DependencyProperty.Register(
        nameof(Icon), typeof(IconElement), typeof(Button), new PropertyMetadata(null, OnIconChanged));

    public static readonly DependencyProperty AppearanceProperty = DependencyProperty.Register(
        nameof(Appearance), typeof(ControlAppearance), typeof(Button),
        new PropertyMetadata(ControlAppearance.Secondary, (d, e) => ((Button)d).ApplyAppearance((ControlAppearance)e.NewValue)));

    public IconElement? Icon
    {
        get => (IconElement?)GetValue(IconProperty);
        set => SetValue(IconProperty, value);
    }

    public ControlAppearance Appearance
    {
        get => (ControlAppearance)GetValue(AppearanceProperty);
        set => SetValue(AppearanceProperty, value);
    }

    // An icon-only button shows its icon as content.
    private static void OnIconChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // When Content already holds text, this stub never shows the icon, whereas WPF-UI's Button
        // draws its Icon beside the Content in its own template.
        var button = (Button)d;
        if (button.Content is null or IconElement)
            button.Content = e.NewValue;
    }

    private void ApplyAppearance(ControlAppearance appearance)
    {
        // The colours are fixed here, with Info the same blue as Primary, and Secondary falls back
        // to the default look. WPF-UI instead takes its button colours from theme resources, so
        // they follow the theme and accent colour.
        Color? background = appearance switch
        {
            ControlAppearance.Primary or ControlAppearance.Info => Color.FromRgb(0x00, 0x5F, 0xB8),
            ControlAppearance.Danger => Color.FromRgb(0xC4, 0x2B, 0x1C),
            ControlAppearance.Success => Color.FromRgb(0x0F, 0x7B, 0x0F),
            _ => null
        };
        if (background is { } color)
        {
            Background = new SolidColorBrush(color);
            Foreground = Brushes.White;
        }
        else
        {
            ClearValue(BackgroundProperty);
            ClearValue(ForegroundProperty);
        }
    }
}

/// <summary>WPF's PasswordBox (sealed) wrapped so that Password is a bindable property, with a placeholder.</summary>
public class PasswordBox : Grid
{
    public static readonly DependencyProperty PasswordProperty = DependencyProperty.Register(
        nameof(Password), typeof(string), typeof(PasswordBox),
        new FrameworkPropertyMetadata(string.Empty, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnPasswordChanged));

    public static readonly DependencyProperty PlaceholderTextProperty = DependencyProperty.Register(
        nameof(PlaceholderText), typeof(string), typeof(PasswordBox),
        new PropertyMetadata(string.Empty, (d, e) => ((PasswordBox)d)._placeholder.Text = (string)e.NewValue));

    private readonly System.Windows.Controls.PasswordBox _box = new() { VerticalContentAlignment = VerticalAlignment.Center };
    private readonly System.Windows.Controls.TextBlock _placeholder = new()
    {
        IsHitTestVisible = false,
        Opacity = 0.6,
        Margin = new Thickness(4, 0, 4, 0),
        VerticalAlignment = VerticalAlignment.Center
    };
    private bool _syncing;

    public PasswordBox()
    {
        Focusable = true;
        Children.Add(_box);
        Children.Add(_placeholder);
        _box.PasswordChanged += (_, _) =>
        {
            if (_syncing)
                return;
            _syncing = true;
            Password = _box.Password;
            _syncing = false;
            UpdatePlaceholder();
        };
    }

    public string Password
    {
        get => (string)GetValue(PasswordProperty);
        set => SetValue(PasswordProperty, value);
    }

    public string PlaceholderText
    {
        get => (string)GetValue(PlaceholderTextProperty);
        set => SetValue(PlaceholderTextProperty, value);
    }

    // Focus() on the wrapper moves the keyboard focus into the inner box.
    protected override void OnGotKeyboardFocus(KeyboardFocusChangedEventArgs e)
    {
        base.OnGotKeyboardFocus(e);
        if (ReferenceEquals(e.NewFocus, this))
            _box.Focus();
    }

    private static void OnPasswordChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var box = (PasswordBox)d;
        if (!box._syncing)
        {
            box._syncing = true;
            box._box.Password = (string?)e.NewValue ?? string.Empty;
            box._syncing = false;
        }
        box.UpdatePlaceholder();
    }

    private void UpdatePlaceholder() =>
        _placeholder.Visibility = string.IsNullOrEmpty(Password) ? Visibility.Visible : Visibility.Collapsed;
}

public class ListView : System.Windows.Controls.ListView
{
}

/// <summary>An on/off switch; the stand-in is a check box.</summary>
public class ToggleSwitch : CheckBox
{
}

public class TextBlock : System.Windows.Controls.TextBlock
{
}

public class MenuItem : System.Windows.Controls.MenuItem
{
}
