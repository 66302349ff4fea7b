/*
 * Cleans a catalog document field by field. Normalize checks the format, keeps games with valid,
 * non-duplicate ids, cleans the launcher section and passes each game to NormalizeGame. Line,
 * IsWebUrl and Image are the shared checks. Each rejected value becomes null or is dropped, and
 * adds one message to the caller's errors list.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using GameLauncher.Contracts.Feedback;

namespace GameLauncher.Contracts.Catalog;

/// <summary>
/// Règles du catalogue, appliquées par l'admin avant de signer, par le serveur à la réception et
/// par le launcher à l'affichage. Une valeur invalide est retirée (avec un message), jamais levée.
/// </summary>
public static partial class CatalogRules
{
    public const int MaxNameLength = 60;
    public const int MaxTaglineLength = 120;
    public const int MaxDescriptionLength = 2000;
    public const int MaxLinks = 8;
    public const int MaxLinkLabelLength = 40;
    public const int MaxUrlLength = 2048;
    /// <summary>Intervalle de vérification des mises à jour : 0 (désactivé) ou de 5 à 1440 minutes.</summary>
    public const int MinUpdateCheckIntervalMinutes = 5, MaxUpdateCheckIntervalMinutes = 1440;

    [GeneratedRegex(@"\A[A-Za-z0-9][A-Za-z0-9._-]{0,63}\z")]
    private static partial Regex GameIdRegex();

    [GeneratedRegex(@"\A#[0-9A-Fa-f]{6}\z")]
    private static partial Regex ColorRegex();

    /// <summary>Nom d'un thème ou d'un dessin intégré au launcher.</summary>
    [GeneratedRegex(@"\A[A-Za-z][A-Za-z0-9_-]{0,39}\z")]
    private static partial Regex BuiltInNameRegex();

    /// <summary>Identifiant simple, sans espaces : lettres, chiffres, « . », « _ », « - », 64 caractères au plus.</summary>
    public static bool IsValidGameId(string? gameId) => gameId is not null && GameIdRegex().IsMatch(gameId);

    /// <summary>
    /// Copie nettoyée du catalogue ; chaque valeur retirée ajoute un message à
    /// <paramref name="errors"/>. <paramref name="host"/> : hôte du catalogue publié, seul admis
    /// pour les images (null : non vérifié).
    /// </summary>
    public static CatalogDocument Normalize(CatalogDocument document, string? host, List<string> errors)
    {
        // A wrong format or version only adds a message. Normalization goes on, and the returned
        // copy keeps the original Format and Version.
        if (document.Format != CatalogDocument.FormatName || document.Version != CatalogDocument.CurrentVersion)
            errors.Add($"Format de catalogue non pris en charge ({document.Format} v{document.Version}).");

        // Keys are compared ignoring case, so "Game" and "game" count as the same game, and the
        // first one read is kept.
        var games = new Dictionary<string, CatalogGame>(StringComparer.OrdinalIgnoreCase);
        // A null Games map is read as empty, so the result carries an empty map. A null game entry
        // is dropped without a message.
        foreach (var (id, game) in document.Games ?? new Dictionary<string, CatalogGame>())
        {
            if (!IsValidGameId(id))
                errors.Add("Jeu : identifiant invalide (lettres, chiffres, « . », « _ », « - », 64 caractères au plus).");
            else if (games.ContainsKey(id))
                errors.Add($"Jeu « {id} » en double.");
            else if (game is not null)
                games[id] = NormalizeGame(id, game, host, errors);
        }

        var launcher = document.Launcher ?? new CatalogLauncher();
        var defaultGame = launcher.DefaultGame;
        // Only the form of the id is checked, not whether that game exists in the catalog.
        if (defaultGame is not null && !IsValidGameId(defaultGame))
        {
            errors.Add("Jeu affiché au démarrage : identifiant invalide.");
            defaultGame = null;
        }
        List<string>? order = null;
        if (launcher.GameOrder is { } gameOrder)
        {
            if (gameOrder.Any(id => !IsValidGameId(id)))
                errors.Add("Ordre des jeux : identifiant invalide.");
            // Invalid ids are dropped and duplicates are removed ignoring case, keeping first
            // occurrences: ["a", "B", "b", "x y"] gives ["a", "B"]. If nothing is left, the order
            // becomes null.
            order = gameOrder.Where(IsValidGameId).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            if (order.Count == 0) order = null;
        }

        return document with
        {
            Launcher = new CatalogLauncher
            {
                LauncherName = Line(launcher.LauncherName, MaxNameLength, "Nom du launcher", errors),
                DefaultGame = defaultGame,
                GameOrder = order,
            },
            Games = games,
        };
    }

    /// <summary>Taille en octets du catalogue tel qu'il est envoyé et publié (JSON de l'API, UTF-8).</summary>
    public static int PublishedSize(CatalogDocument document)
        => JsonSerializer.SerializeToUtf8Bytes(document, ApiJson.Options).Length;

    private static CatalogGame NormalizeGame(string id, CatalogGame game, string? host, List<string> errors)
    {
        var prefix = $"Jeu « {id} »";
        // The description is cleaned by FeedbackRules.CleanMultiline. A non-null problem becomes a
        // message, and the returned text is used as is.
        string? description = FeedbackRules.CleanMultiline(game.Description, MaxDescriptionLength, out var problem);
        if (problem is not null)
            errors.Add($"{prefix} : description : {problem}");

        List<CatalogLink>? links = null;
        if (game.Links is { Count: > 0 })
        {
            // Links beyond MaxLinks get a single message and are cut by Take, so with 10 links
            // only the first 8 are checked.
            if (game.Links.Count > MaxLinks)
                errors.Add($"{prefix} : {MaxLinks} liens au plus.");
            links = new List<CatalogLink>();
            foreach (var link in game.Links.Take(MaxLinks))
            {
                // Null links are skipped silently. A link with a bad address is dropped whole,
                // with a message.
                if (link is null) continue;
                if (!IsWebUrl(link.Url))
                {
                    errors.Add($"{prefix} : lien invalide (adresse http ou https complète attendue).");
                    continue;
                }
                // An unknown kind falls back to Other rather than dropping the link. A rejected
                // label becomes null while the link is kept.
                links.Add(new CatalogLink
                {
                    Kind = CatalogLinkKinds.All.Contains(link.Kind) ? link.Kind : CatalogLinkKinds.Other,
                    Label = Line(link.Label, MaxLinkLabelLength, $"{prefix} : libellé de lien", errors),
                    Url = link.Url,
                });
            }
            if (links.Count == 0) links = null;
        }

        string? website = game.WebsiteUrl;
        if (website is not null && !IsWebUrl(website))
        {
            errors.Add($"{prefix} : site web invalide (adresse http ou https complète attendue).");
            website = null;
        }

        string? theme = game.Theme;
        // A theme is either a "#RRGGBB" colour or a built-in name starting with a letter:
        // "#1a2B3c" passes and "#123" fails.
        if (theme is not null && !ColorRegex().IsMatch(theme) && !BuiltInNameRegex().IsMatch(theme))
        {
            errors.Add($"{prefix} : thème invalide.");
            theme = null;
        }

        int? interval = game.UpdateCheckIntervalMinutes;
        // 0 is kept as the off value. A value of 3 or -1 is out of range and becomes null with a
        // message, while 1440 is kept.
        if (interval is { } minutes && minutes != 0
            && minutes is < MinUpdateCheckIntervalMinutes or > MaxUpdateCheckIntervalMinutes)
        {
            errors.Add($"{prefix} : intervalle de mise à jour : 0 (désactivé) ou de {MinUpdateCheckIntervalMinutes} à {MaxUpdateCheckIntervalMinutes} minutes.");
            interval = null;
        }

        return game with
        {
            GameName = Line(game.GameName, MaxNameLength, $"{prefix} : nom affiché", errors),
            Tagline = Line(game.Tagline, MaxTaglineLength, $"{prefix} : accroche", errors),
            Description = description,
            WebsiteUrl = website,
            Links = links,
            Theme = theme,
            Icon = Image(game.Icon, host, $"{prefix} : icône", errors),
            Background = Image(game.Background, host, $"{prefix} : image de fond", errors),
            UpdateCheckIntervalMinutes = interval,
        };
    }

    private static string? Line(string? value, int maxLength, string what, List<string> errors)
    {
        // A blank value gives null with no message. Only text that CleanLine rejects, for length
        // or characters, is reported.
        if (string.IsNullOrWhiteSpace(value))
            return null;
        var cleaned = ApiText.CleanLine(value, maxLength);
        if (cleaned is null)
            errors.Add($"{what} : {maxLength} caractères au plus, sur une ligne, sans caractère spécial invisible.");
        return cleaned;
    }

    /// <summary>
    /// Comparing CleanLine's output with the input rejects outer spaces, tabs, control or invisible
    /// characters and anything longer than MaxUrlLength. Contains(' ') then catches the inner
    /// spaces CleanLine keeps.
    /// </summary>
    private static bool IsWebUrl(string? url)
        => url is not null && ApiText.CleanLine(url, MaxUrlLength) == url && !url.Contains(' ')
           && Uri.TryCreate(url, UriKind.Absolute, out var uri)
           && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp);

    /// <summary>
    /// Image : adresse https (http seulement en local) sur l'hôte du catalogue, ou nom d'un dessin
    /// intégré au launcher.
    /// </summary>
    private static string? Image(string? value, string? host, string what, List<string> errors)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;
        // Built-in names are accepted before any address check, so they need no host.
        if (BuiltInNameRegex().IsMatch(value))
            return value;
        // http passes only for a loopback address such as localhost. The host is compared ignoring
        // case and without the port, and a null host skips this comparison.
        if (IsWebUrl(value) && Uri.TryCreate(value, UriKind.Absolute, out var uri)
            && (uri.Scheme == Uri.UriSchemeHttps || uri.IsLoopback)
            && (host is null || string.Equals(uri.Host, host, StringComparison.OrdinalIgnoreCase)))
            return value;
        errors.Add($"{what} : adresse https du serveur du catalogue attendue.");
        return null;
    }
}
