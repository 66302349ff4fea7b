using System.Runtime.CompilerServices;
using GameLauncher.Contracts.Catalog;
using GameLauncher.Core.Models;
using GameLauncher.Core.Utils;

namespace GameLauncher.Core.Catalog;

/// <summary>
/// Met un catalogue à jour sur une interface : noms, textes, liens, thèmes, images, ordre et visibilité. Idempotent,
/// pour le rafraîchissement périodique : chaque passage repart des valeurs du <c>config.json</c> (posées
/// au premier passage, jamais écrasées ensuite), si bien qu'un élément retiré du catalogue reprend la
/// main restaurée plutôt que de rester figé sur la dernière valeur vue.
/// </summary>
public static class CatalogMerger
{
    /// <summary>
    /// Métadonnées posées par le fichier de l'hôte, gardées pour les restaurer en entier à chaque
    /// raffinement : le thème, l'icône et le fond comptent autant que le texte, faute de quoi un élément
    /// retiré du catalogue resterait bloqué sur son thème du catalogue le temps de l'exécution.
    /// </summary>
    private sealed record Baseline(string? Tagline, string? WebsiteUrl, string? Theme,
        string? Icon, string? Background, int UpdateCheckIntervalMinutes);

    /// <summary>
    /// Keyed weakly on each config object, so the first Restore captures the host values once and
    /// they go away with the config; later passes never overwrite them.
    /// </summary>
    private static readonly ConditionalWeakTable<LauncherConfig, Baseline> Baselines = new();

    /// <param name="builtInThemes">Thèmes connus de cette version du launcher : un thème plus récent
    /// que lui est ignoré, pour ne pas le faire tourner avec une palette fausse.</param>
    /// <param name="localImage">Résout une URL du catalogue en chemin d'image en cache, null si absente.</param>
    /// <param name="mustStayVisible">Vrai si le masquage par le catalogue ne doit pas cacher cet élément.</param>
    public static void Apply(LauncherCatalog launcher, CatalogDocument catalog,
        IReadOnlyCollection<string> builtInThemes, Func<string, string?> localImage,
        Func<LauncherConfig, bool> mustStayVisible)
    {
        var games = launcher.DeclaredGames;
        foreach (var game in games)
        {
            // Restore runs before the lookup, so a game the catalog no longer mentions falls back
            // to its host values instead of keeping the last catalog values.
            Restore(game);
            if (!catalog.Games.TryGetValue(game.GameId, out var info))
                continue;

            // A null field in the catalog leaves the restored value in place, so only the fields
            // the catalog sets are overridden.
            if (info.GameName is { } name)
                game.DisplayName = name;
            if (info.Tagline is { } tagline)
                game.Tagline = tagline;
            if (info.Description is { } description)
                game.Description = description;
            if (info.WebsiteUrl is { } website)
                game.WebsiteUrl = website;
            // An empty link list counts as absent and leaves the list empty after Restore; a
            // missing label takes the default label for its kind.
            if (info.Links is { Count: > 0 } links)
                game.Links = links.Select(l => new GameLink(l.Kind, l.Label ?? CatalogLinkKinds.DefaultLabel(l.Kind), l.Url))
                    .ToList();
            if (info.Theme is { } theme)
            {
                if (builtInThemes.Contains(theme, StringComparer.OrdinalIgnoreCase))
                    game.Theme = theme;
                else
                    Log.Warn($"Catalogue : thème « {theme} » inconnu de cette version du launcher ({game.GameId}), ignoré.");
            }
            // localImage is called even when the URL is null; only a path that is already in the
            // cache replaces the host icon or background.
            if (localImage(info.Icon) is { } icon)
                game.Icon = icon;
            if (localImage(info.Background) is { } background)
                game.Background = background;
            if (info.UpdateCheckIntervalMinutes is { } interval)
                game.UpdateCheckIntervalMinutes = interval;
        }

        // L'ordre donné par le catalogue d'abord : les identifiants inconnus de cette version sont
        // passés sous silence, ceux qu'il ne cite pas suivent dans leur ordre initial.
        var ordered = new List<LauncherConfig>();
        foreach (var id in catalog.Launcher?.GameOrder ?? new List<string>())
        {
            // The match ignores case, and the duplicate check keeps a repeated id in the catalog
            // order from adding a game twice.
            var game = games.FirstOrDefault(g => string.Equals(g.GameId, id, StringComparison.OrdinalIgnoreCase));
            if (game is not null && !ordered.Contains(game))
                ordered.Add(game);
        }
        // Games the order does not name keep their declared order after the listed ones. For
        // declared A,B,C and order [C,X], the result is C,A,B.
        ordered.AddRange(games.Where(g => !ordered.Contains(g)));

        // mustStayVisible wins over Hidden, so the host can keep a game on the page that the
        // catalog hides.
        var visible = ordered.Where(g =>
            !(catalog.Games.TryGetValue(g.GameId, out var info) && info.Hidden == true)
            || mustStayVisible(g)).ToList();
        // ordered[0] requires at least one declared game; with none, this line throws.
        if (visible.Count == 0)
            // Un catalogue qui masque tout ne vide jamais la page : le premier jeu reste affiché.
            visible.Add(ordered[0]);

        var displayName = catalog.Launcher?.LauncherName ?? launcher.DeclaredLauncherName;
        var requested = catalog.Launcher?.DefaultGame;
        // The requested default is used only if it is among the visible games, so a hidden or
        // unknown id falls back to the declared default.
        var defaultGameId = requested is not null
            && visible.Any(g => string.Equals(g.GameId, requested, StringComparison.OrdinalIgnoreCase))
            ? requested
            : launcher.DeclaredDefaultGameId;

        launcher.ApplyDisplay(displayName, defaultGameId, visible);
    }

    private static void Restore(LauncherConfig game)
    {
        // GetValue calls the factory only on the first pass for this config, which is when the
        // fields still hold the host values.
        var baseline = Baselines.GetValue(
            game, g => new Baseline(g.Tagline, g.WebsiteUrl, g.Theme, g.Icon, g.Background, g.UpdateCheckIntervalMinutes));
        // DisplayName, Description and Links have no stored baseline and are cleared outright each
        // pass.
        game.DisplayName = null;
        game.Description = null;
        game.Links = Array.Empty<GameLink>();
        game.Tagline = baseline.Tagline;
        game.WebsiteUrl = baseline.WebsiteUrl;
        game.Theme = baseline.Theme;
        game.Icon = baseline.Icon;
        game.Background = baseline.Background;
        game.UpdateCheckIntervalMinutes = baseline.UpdateCheckIntervalMinutes;
    }
}
