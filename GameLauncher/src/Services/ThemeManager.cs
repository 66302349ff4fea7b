using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using GameLauncher.Core.Utils;

namespace GameLauncher.Services;

/// <summary>
/// Palette du jeu affiché (<c>Themes/&lt;thème&gt;.xaml</c>) et son image de fond, posées dans les
/// ressources de l'application.
/// </summary>
public static class ThemeManager
{
    /// <summary>Thèmes livrés avec cette version ; un thème inconnu retombe sur « default ».</summary>
    public static IReadOnlyList<string> BuiltInThemes { get; } = ["default"];

    /// <summary>Clé de la brosse d'image de fond lue par la fenêtre principale.</summary>
    public const string BackgroundImageKey = "BackgroundImageBrush";

    private const string DefaultTheme = "default";
    private static string? _current;

    public static void Apply(string themeName, string? background)
    {
        var resources = Application.Current.Resources;
        var name = BuiltInThemes.FirstOrDefault(t => string.Equals(t, themeName, StringComparison.OrdinalIgnoreCase))
                   ?? DefaultTheme;
        if (!string.Equals(name, _current, StringComparison.Ordinal))
        {
            var dictionaries = resources.MergedDictionaries;
            var previous = dictionaries.FirstOrDefault(IsTheme);
            var next = new ResourceDictionary { Source = ThemeUri(name) };
            if (previous is null) dictionaries.Insert(0, next);
            else dictionaries[dictionaries.IndexOf(previous)] = next;
            _current = name;
        }

        resources[BackgroundImageKey] = LoadBackground(background) is { } image
            ? new ImageBrush(image) { Stretch = Stretch.UniformToFill }
            : Brushes.Transparent;
    }

    private static Uri ThemeUri(string name) => new($"pack://application:,,,/GameLauncher;component/Themes/{name}.xaml");

    private static bool IsTheme(ResourceDictionary dictionary) =>
        dictionary.Source is { } source && BuiltInThemes.Any(t =>
            source.OriginalString.EndsWith("/Themes/" + t + ".xaml", StringComparison.OrdinalIgnoreCase));

    /// <summary>Image locale (chemin relatif au launcher ou cache du catalogue), <c>null</c> si absente ou illisible.</summary>
    public static BitmapSource? LoadImage(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return null;
        try
        {
            var full = Path.GetFullPath(path, AppContext.BaseDirectory);
            if (!File.Exists(full)) return null;
            var image = new BitmapImage();
            image.BeginInit();
            // OnLoad lit tout le fichier tout de suite : le fichier du cache ne reste pas ouvert.
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.UriSource = new Uri(full, UriKind.Absolute);
            image.EndInit();
            image.Freeze();
            return image;
        }
        catch (Exception ex)
        {
            Log.Warn($"Image illisible ({path}) : {ex.Message}");
            return null;
        }
    }

    private static string? _backgroundPath;
    private static BitmapSource? _backgroundImage;

    private static BitmapSource? LoadBackground(string? path)
    {
        if (!string.Equals(path, _backgroundPath, StringComparison.OrdinalIgnoreCase))
        {
            _backgroundPath = path;
            _backgroundImage = LoadImage(path);
        }
        return _backgroundImage;
    }
}
