// Stand-in for WPF-UI (not served by the package registry): a FluentWindow is a Window with the themed
// background; a TitleBar shows the title text (the native caption bar stays).
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Wpf.Ui.Appearance;

namespace Wpf.Ui.Controls;

public class FluentWindow : Window
{
    public static readonly DependencyProperty ExtendsContentIntoTitleBarProperty = DependencyProperty.Register(
        nameof(ExtendsContentIntoTitleBar), typeof(bool), typeof(FluentWindow), new PropertyMetadata(false));

    public FluentWindow()
    {
        ApplicationThemeManager.EnsureApplied();
        SetResourceReference(BackgroundProperty, "ApplicationBackgroundBrush");
        SetResourceReference(ForegroundProperty, "TextFillColorPrimaryBrush");
    }

    /// <summary>Kept for the XAML; the stand-in leaves the native caption bar in place.</summary>
    public bool ExtendsContentIntoTitleBar
    {
        get => (bool)GetValue(ExtendsContentIntoTitleBarProperty);
        set => SetValue(ExtendsContentIntoTitleBarProperty, value);
    }
}

public class TitleBar : Border
{
    public static readonly DependencyProperty TitleProperty = DependencyProperty.Register(
        nameof(Title), typeof(string), typeof(TitleBar), new PropertyMetadata(string.Empty));

    public TitleBar()
    {
        Padding = new Thickness(12, 6, 12, 6);
        var text = new System.Windows.Controls.TextBlock();
        text.SetBinding(System.Windows.Controls.TextBlock.TextProperty, new Binding(nameof(Title)) { Source = this });
        Child = text;
    }

    public string Title
    {
        get => (string)GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }
}
