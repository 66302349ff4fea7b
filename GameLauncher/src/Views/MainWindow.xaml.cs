/*
 * Code-behind for the launcher's main window. It follows whichever LauncherViewModel is bound as
 * DataContext, and adds or removes a maintenance resource dictionary on Root as IsMaintenance
 * changes. It raises AdminRequested from either Ctrl+Alt+Shift+A or five logo clicks within three
 * seconds, and it raises HelpRequested with the clicked game. Changelogs open modally behind a
 * fading dim overlay. Run snapshots Root before a change and fades that old frame out over the new
 * layout. Closing is routed through the view model's tray and exit-confirmation rules.
 */
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using GameLauncher.ViewModels;
using GameLauncher.Contracts.Changelog;
using GameLauncher.Controls;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;

namespace GameLauncher.Views;

public partial class MainWindow : Window, IThemeTransition
{
    /// <summary>
    /// Sliding window for the logo gesture: any click older than this, measured from the newest
    /// click, is dropped before counting.
    /// </summary>
    private static readonly TimeSpan AdminLogoDelay = TimeSpan.FromSeconds(3);
    /// <summary>
    /// Number of clicks that must fall inside AdminLogoDelay before AdminRequested is raised.
    /// </summary>
    private const int AdminLogoClicks = 5;

    private static readonly Uri MaintenancePaletteUri =
        new("pack://application:,,,/GameLauncher;component/Themes/Maintenance.xaml");

    /// <summary>
    /// Created on first activation and then reused, so the same instance can later be found and
    /// removed from the merged dictionaries.
    /// </summary>
    private ResourceDictionary _maintenancePalette;

    /// <summary>
    /// The view model currently subscribed to, kept so its handler can be detached when DataContext
    /// changes.
    /// </summary>
    private LauncherViewModel _observed;

    public const double GameRailWidth = 88;

    public MainWindow()
    {
        InitializeComponent();

        PreviewKeyDown += OnPreviewKeyDown;
        // Every DataContext change rebinds the observer; a context that is not a LauncherViewModel
        // becomes null, which only detaches the previous one.
        DataContextChanged += (_, _) => ObserveLauncher(DataContext as LauncherViewModel);
    }

    private void ObserveLauncher(LauncherViewModel launcher)
    {
        // Detach first so a replaced view model no longer drives this window's palette.
        if (_observed is not null) _observed.PropertyChanged -= OnLauncherPropertyChanged;
        _observed = launcher;
        if (launcher is null) return;
        launcher.PropertyChanged += OnLauncherPropertyChanged;
        // PropertyChanged only reports later changes, so the current state is applied straight
        // away.
        ApplyMaintenancePalette(launcher.IsMaintenance);
    }

    private void OnLauncherPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(LauncherViewModel.IsMaintenance) &&
            sender is LauncherViewModel launcher)
            ApplyMaintenancePalette(launcher.IsMaintenance);
    }

    private void ApplyMaintenancePalette(bool active)
    {
        var dictionaries = Root.Resources.MergedDictionaries;
        if (active)
        {
            _maintenancePalette ??= new ResourceDictionary { Source = MaintenancePaletteUri };
            // The Contains check stops repeated true notifications from stacking duplicates; as
            // the last merged dictionary, its keys win over those of earlier ones.
            if (!dictionaries.Contains(_maintenancePalette)) dictionaries.Add(_maintenancePalette);
        }
        else if (_maintenancePalette is not null)
        {
            dictionaries.Remove(_maintenancePalette);
        }
    }

    public event Action AdminRequested;
    public event Action<GameViewModel> HelpRequested;

    private void OnHelpClick(object sender, RoutedEventArgs e)
    {
        // The game comes from the clicked element's DataContext, so clicks from elements bound to
        // anything else are ignored.
        if (sender is FrameworkElement { DataContext: GameViewModel game })
            HelpRequested?.Invoke(game);
    }

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // With Alt held, WPF reports Key.System and puts the real key in SystemKey, so both are
        // checked; the modifier test is exact, so adding the Windows key stops the chord from
        // firing.
        if ((e.Key == Key.System ? e.SystemKey : e.Key) is not Key.A ||
            Keyboard.Modifiers is not (ModifierKeys.Control | ModifierKeys.Alt | ModifierKeys.Shift))
            return;

        // Marked handled so the chord is not passed on to the focused control.
        e.Handled = true;
        AdminRequested?.Invoke();
    }

    /// <summary>
    /// Timestamps of recent logo clicks, oldest at the front.
    /// </summary>
    private readonly Queue<DateTime> _logoClicks = new();

    private void OnLogoMouseDown(object sender, MouseButtonEventArgs e)
    {
        var now = DateTime.UtcNow;
        // Example: for clicks at 0, 1, 2 and 2.5 s, a click at 3.5 s drops the 0 s entry (3.5 > 3)
        // and keeps the 1 s one, which leaves 4 entries, so nothing fires yet.
        while (_logoClicks.Count > 0 && now - _logoClicks.Peek() > AdminLogoDelay)
            _logoClicks.Dequeue();

        _logoClicks.Enqueue(now);
        if (_logoClicks.Count < AdminLogoClicks)
            return;

        // Clearing makes a sixth quick click start a new count instead of firing again.
        _logoClicks.Clear();
        e.Handled = true;
        AdminRequested?.Invoke();
    }

    private void OnTitleBarMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton == MouseButton.Left && e.ButtonState == MouseButtonState.Pressed)
            WindowModeAssist.DragMove(this);
    }

    private void OnMoreClick(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { ContextMenu: { } menu } button)
            return;

        // The menu gets the button's item explicitly, so its bindings see the same game as the
        // button.
        menu.DataContext = button.DataContext;
        menu.PlacementTarget = button;
        menu.Placement = PlacementMode.Top;
        // Offsets are zeroed here; OnMoreMenuOpened sets the real ones once the menu's ActualWidth
        // is known.
        menu.HorizontalOffset = 0;
        menu.VerticalOffset = 0;
        menu.IsOpen = true;
    }

    private void OnMoreMenuOpened(object sender, RoutedEventArgs e)
    {
        if (sender is not ContextMenu menu)
            return;

        // Keep the menu's right edge aligned with the dots button, leaving a small gap.
        menu.HorizontalOffset = MoreButton.ActualWidth - menu.ActualWidth + 14;
        // Example: a 32-wide button and a 180-wide menu give 32 - 180 + 14 = -134; the menu also
        // sits 6 units below its Top placement.
        menu.VerticalOffset = 6;
    }

    private void OnExpandChangelogClick(object sender, RoutedEventArgs e)
    {
        // Only games with at least one changelog entry open the window.
        if (sender is not FrameworkElement { DataContext: GameViewModel { Changelog.Count: > 0 } game })
            return;

        // ToList hands the dialog its own list of entries, and Owner ties the dialog to this
        // window.
        var window = new ChangelogWindow(game.GameName, game.Changelog.ToList()) { Owner = this };
        SetDimmed(true);
        // The finally block removes the overlay even if ShowDialog throws.
        try { window.ShowDialog(); }
        finally { SetDimmed(false); }
    }

    public void SetDimmed(bool dimmed)
    {
        if (dimmed)
        {
            // Starting at 0 means the fade always runs from fully transparent, even if the overlay
            // was already showing.
            DimOverlay.Opacity = 0;
            DimOverlay.Visibility = Visibility.Visible;
            DimOverlay.BeginAnimation(OpacityProperty,
                new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(150)));
            return;
        }

        // Passing null removes the running animation; otherwise its animated opacity would keep
        // holding the overlay's value.
        DimOverlay.BeginAnimation(OpacityProperty, null);
        DimOverlay.Visibility = Visibility.Collapsed;
    }

    public void Run(Action change)
    {
        // Only a shown window has a frame worth capturing: a minimised one would
        // overlay an empty bitmap.
        var shown = IsLoaded && IsVisible && WindowState != WindowState.Minimized;
        // Captured before change runs, so the bitmap holds the old frame.
        var snapshot = shown ? Snapshot(Root) : null;

        change();

        // The snapshot is also null when Root is under one unit in either dimension, and then the
        // change simply applies with no fade.
        if (snapshot is null) return;

        // A bitmap of the pre-change frame stays pinned over the new layout and fades.
        TransitionImage.BeginAnimation(OpacityProperty, null);
        TransitionImage.Source = snapshot;
        // Sizing in layout units to Root pins the bitmap one-to-one over the layout, whatever its
        // pixel size.
        TransitionImage.Width = Root.ActualWidth;
        TransitionImage.Height = Root.ActualHeight;
        TransitionImage.Opacity = 1;
        TransitionImage.Visibility = Visibility.Visible;

        var fade = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(380))
        {
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut }
        };
        // Once the fade ends, the image is collapsed so it no longer takes hit tests, and the
        // bitmap is released.
        fade.Completed += (_, _) =>
        {
            TransitionImage.Visibility = Visibility.Collapsed;
            TransitionImage.Source = null;
        };
        TransitionImage.BeginAnimation(OpacityProperty, fade);
    }

    private static BitmapSource Snapshot(FrameworkElement element)
    {
        var width = element.ActualWidth;
        var height = element.ActualHeight;
        // An element that is unmeasured or zero-sized yields null, and both Run and SaveElement
        // then skip their work.
        if (width < 1 || height < 1)
            return null;

        // The pixel size scales layout units by DPI. For example, 800×600 at 150% gives 1200×900,
        // and Ceiling rounds partial pixels up so the edges are not clipped.
        var dpi = VisualTreeHelper.GetDpi(element);
        var target = new RenderTargetBitmap(
            (int)Math.Ceiling(width * dpi.DpiScaleX),
            (int)Math.Ceiling(height * dpi.DpiScaleY),
            dpi.PixelsPerInchX, dpi.PixelsPerInchY, PixelFormats.Pbgra32);
        var drawing = new DrawingVisual();
        using (var context = drawing.RenderOpen())
        {
            // RenderTargetBitmap works from the visual's top-left origin.
            context.DrawRectangle(new VisualBrush(element)
            {
                Stretch = Stretch.None,
                AlignmentX = AlignmentX.Left,
                AlignmentY = AlignmentY.Top,
                ViewboxUnits = BrushMappingMode.Absolute,
                Viewbox = new Rect(0, 0, width, height)
            }, null, new Rect(0, 0, width, height));
        }
        target.Render(drawing);
        // Freezing makes the bitmap immutable before it is handed out.
        target.Freeze();
        return target;
    }

    public void SaveScreenshot(string path)
    {
        // Forces pending layout so ActualWidth and ActualHeight are current before the capture.
        UpdateLayout();
        SaveElement(Root, path);
    }

    // Captures the element straight from the visual tree and saves it as a PNG.
    public static void SaveElement(FrameworkElement element, string path)
    {
        // Nothing is written for a zero-sized element.
        if (Snapshot(element) is not { } bitmap) return;
        // Resolving the full path first yields a directory even for a bare file name, which then
        // lands in the current directory.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        // File.Create overwrites any existing file at the path.
        using var stream = File.Create(path);
        encoder.Save(stream);
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        if (DataContext is LauncherViewModel launcher && !launcher.IsExitConfirmed)
        {
            // The titlebar X follows the tray preference: with it on, close hides to
            // the tray; otherwise the launcher decides whether it may close. Confirmed
            // exits bypass both.
            if (launcher.CloseToTray)
            {
                e.Cancel = true;
                // Hiding is queued on the dispatcher and runs after this Closing handler has
                // returned.
                Dispatcher.BeginInvoke(launcher.HideToTray);
            }
            else if (!launcher.CanClose())
                e.Cancel = true;
        }

        // Base runs last, so Closing subscribers see the cancel decision made above.
        base.OnClosing(e);
    }
}
