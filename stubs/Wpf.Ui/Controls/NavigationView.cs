// Stand-in for WPF-UI (not served by the package registry): a navigation pane (menu items on top,
// footer items at the bottom) beside a Frame that shows the page of the clicked item.
using System.Collections;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Navigation;
using Wpf.Ui.Abstractions;
using Wpf.Ui.Abstractions.Controls;

namespace Wpf.Ui.Controls;

public interface INavigationView
{
    IList MenuItems { get; }
    IList FooterMenuItems { get; }
    bool Navigate(Type pageType);
}

public interface INavigationViewItem
{
    Type? TargetPageType { get; }
    void Activate(INavigationView navigationView);
    void Deactivate(INavigationView navigationView);
}

public class NavigationViewItem : System.Windows.Controls.Button, INavigationViewItem
{
    public static readonly DependencyProperty IconProperty = DependencyProperty.Register(
        nameof(Icon), typeof(IconElement), typeof(NavigationViewItem), new PropertyMetadata(null));

    public static readonly DependencyProperty TargetPageTypeProperty = DependencyProperty.Register(
        nameof(TargetPageType), typeof(Type), typeof(NavigationViewItem), new PropertyMetadata(null));

    // Icon and caption side by side; the caption is the item's Content.
    private static readonly DataTemplate ItemTemplate = CreateItemTemplate();

    public NavigationViewItem()
    {
        ContentTemplate = ItemTemplate;
        HorizontalContentAlignment = HorizontalAlignment.Left;
        Padding = new Thickness(10, 8, 10, 8);
        Margin = new Thickness(4, 2, 4, 2);
        Background = Brushes.Transparent;
        SetResourceReference(ForegroundProperty, "TextFillColorPrimaryBrush");
        BorderThickness = new Thickness(0);
    }

    public IconElement? Icon
    {
        get => (IconElement?)GetValue(IconProperty);
        set => SetValue(IconProperty, value);
    }

    public Type? TargetPageType
    {
        get => (Type?)GetValue(TargetPageTypeProperty);
        set => SetValue(TargetPageTypeProperty, value);
    }

    public void Activate(INavigationView navigationView)
    {
        SetResourceReference(BackgroundProperty, "ControlFillColorDefaultBrush");
        FontWeight = FontWeights.SemiBold;
    }

    public void Deactivate(INavigationView navigationView)
    {
        Background = Brushes.Transparent;
        FontWeight = FontWeights.Normal;
    }

    private static DataTemplate CreateItemTemplate()
    {
        var row = new FrameworkElementFactory(typeof(StackPanel));
        row.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);

        var icon = new FrameworkElementFactory(typeof(ContentPresenter));
        icon.SetValue(WidthProperty, 24.0);
        icon.SetValue(MarginProperty, new Thickness(0, 0, 12, 0));
        icon.SetBinding(ContentPresenter.ContentProperty, new Binding(nameof(Icon))
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(NavigationViewItem), 1)
        });

        var label = new FrameworkElementFactory(typeof(ContentPresenter));
        label.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        label.SetBinding(ContentPresenter.ContentProperty, new Binding());

        row.AppendChild(icon);
        row.AppendChild(label);
        var template = new DataTemplate { VisualTree = row };
        template.Seal();
        return template;
    }
}

public class NavigationView : DockPanel, INavigationView
{
    public static readonly DependencyProperty MenuItemsSourceProperty = DependencyProperty.Register(
        nameof(MenuItemsSource), typeof(object), typeof(NavigationView),
        new PropertyMetadata(null, (d, e) => ((NavigationView)d)._menu.ItemsSource = e.NewValue as IEnumerable));

    public static readonly DependencyProperty FooterMenuItemsSourceProperty = DependencyProperty.Register(
        nameof(FooterMenuItemsSource), typeof(object), typeof(NavigationView),
        new PropertyMetadata(null, (d, e) => ((NavigationView)d)._footer.ItemsSource = e.NewValue as IEnumerable));

    private readonly ItemsControl _menu = new();
    private readonly ItemsControl _footer = new() { Margin = new Thickness(0, 0, 0, 8) };
    private readonly Frame _frame = new()
    {
        NavigationUIVisibility = NavigationUIVisibility.Hidden,
        JournalOwnership = JournalOwnership.OwnsJournal
    };
    private INavigationViewPageProvider? _pageProvider;
    private object? _currentPage;

    public NavigationView()
    {
        var pane = new DockPanel { Width = 220, LastChildFill = true };
        DockPanel.SetDock(_footer, Dock.Bottom);
        pane.Children.Add(_footer);
        pane.Children.Add(_menu);
        DockPanel.SetDock(pane, Dock.Left);
        Children.Add(pane);
        Children.Add(_frame);
        // Every navigation drops the previous journal entry, so this stub keeps no back history.
        // WPF-UI's NavigationView keeps a journal for GoBack and its back button.
        _frame.Navigated += (_, _) => _frame.RemoveBackEntry();
        // Clicks of the items bubble up here; items with a target page navigate to it.
        AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler(OnItemClick));
    }

    public object? MenuItemsSource
    {
        get => GetValue(MenuItemsSourceProperty);
        set => SetValue(MenuItemsSourceProperty, value);
    }

    public object? FooterMenuItemsSource
    {
        get => GetValue(FooterMenuItemsSourceProperty);
        set => SetValue(FooterMenuItemsSourceProperty, value);
    }

    public IList MenuItems => _menu.ItemsSource as IList ?? _menu.Items;

    public IList FooterMenuItems => _footer.ItemsSource as IList ?? _footer.Items;

    public void SetPageProviderService(INavigationViewPageProvider navigationViewPageProvider) =>
        _pageProvider = navigationViewPageProvider;

    public bool Navigate(Type pageType)
    {
        var page = _pageProvider?.GetPage(pageType);
        if (page == null)
            return false;

        if (!ReferenceEquals(page, _currentPage))
        {
            NotifyAware(_currentPage, to: false);
            _currentPage = page;
            _frame.Navigate(page);
            // A Frame stops inherited values: the page takes the theme text brush itself.
            (page as Page)?.SetResourceReference(Page.ForegroundProperty, "TextFillColorPrimaryBrush");
            NotifyAware(page, to: true);
        }

        foreach (var item in MenuItems.OfType<INavigationViewItem>().Concat(FooterMenuItems.OfType<INavigationViewItem>()))
        {
            if (item.TargetPageType == pageType)
                item.Activate(this);
            else
                item.Deactivate(this);
        }
        return true;
    }

    private void OnItemClick(object sender, RoutedEventArgs e)
    {
        if (e.OriginalSource is NavigationViewItem { TargetPageType: { } pageType })
            Navigate(pageType);
    }

    private static void NotifyAware(object? page, bool to)
    {
        // Only the page object itself is checked. WPF-UI also notifies a page's DataContext when
        // that DataContext implements INavigationAware.
        if (page is INavigationAware aware)
            _ = to ? aware.OnNavigatedToAsync() : aware.OnNavigatedFromAsync();
    }
}
