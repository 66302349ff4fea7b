using System.Text;
using System.Text.RegularExpressions;

namespace GameLauncher.Contracts.Feedback;

/// <summary>
/// Détection des liens dans du texte libre : partout où l'aide saisit du texte (titre,
/// description, étapes, champs à choix), aucune adresse exploitable n'est acceptée. Le but
/// est double : donner à l'administrateur une version inerte à ouvrir, et rendre une
/// demande malveillante inutilisable telle quelle dans le dépôt.
///
/// Les motifs couvrent aussi les formes déguisées : points entre crochets,
/// « example [dot] com », « h**ps://… », « steam://… », chemins UNC et schémas sans « // ».
/// Les caractères de confusion les plus courants sont ramenés à leur forme normale avant
/// la recherche, qui se fait sur cette forme normale.
/// </summary>
public static partial class FeedbackLinks
{
    /// <summary>Nombre maximal d'occurrences rapportées dans une demande refusée.</summary>
    public const int MaxReported = 10;

    /// <summary>
    /// Covers a plain dot and the disguised separators "[.]", "(.)", "{.}", "[dot]", "(dot)" and a
    /// space-separated "dot". Every host pattern below splices this in, so a form added here is
    /// detected everywhere at once.
    /// </summary>
    private const string Dot = @"(?:\.|\s*(?:\[\.\]|\(\.\)|\{\.\}|\[dot\]|\(dot\))\s*|\s+dot\s+)";

    /// <summary>
    /// Only hosts ending in one of these labels count as bare addresses. A TLD left off this list
    /// goes unseen unless a scheme, "www" or "@" also matches.
    /// </summary>
    private const string Tlds =
        "com|net|org|info|biz|xyz|top|site|online|app|dev|io|gg|co|me|tv|cc|ly|to|ai|gl|link|click|live|" +
        "shop|store|page|zip|mov|pw|tk|ml|ga|cf|gq|su|ru|cn|fr|be|ch|ca|de|uk|eu|us|es|it|nl|pl|pt|br|in|" +
        "jp|kr|au|io|lu|re|tech|space|website|club|fun|icu|win|bid|work|ink|lol|zone|cloud|download|stream|" +
        "games|game|social|chat|email";

    // Schéma + séparateur réel (« // », « \\ ») après un « : » réel ou déguisé (« [:] »).
    // Couvre aussi les schémas à « :// » mais sans « www. » ni domaine, comme file://.
    [GeneratedRegex(@"\b[a-z][a-z0-9+.\-]{0,20}\s*(?::|\[:\])\s*(?:/|\\){2}\S+",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex SchemeUrl();

    // Schémas dangereux ou d'application locale sans séparateur « // » : javascript:, data:,
    // steam:, discord:, ms-settings:… Ils ne sont jamais légitimes dans une demande.
    [GeneratedRegex(@"\b(?:javascript|vbscript|data|file|mailto|steam|discord|tel|sms|skype|magnet|ms-[a-z\-]+|search-ms|shell)\s*:\s*\S+",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex DangerousScheme();

    /// <summary>
    /// Catches only the disguised word itself ("hxxp", "h**ps"). Its address is picked up by the
    /// other patterns, and this runs last so it never takes a span they already hold.
    /// </summary>
    [GeneratedRegex(@"\bh(?:xx|\*\*|XX)ps?\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex DisguisedHttp();

    /// <summary>
    /// "www", "www2" and so on, followed by a real or disguised dot and a label. The match runs to
    /// the next whitespace, so a path or query stays attached.
    /// </summary>
    [GeneratedRegex(@"\bwww\d{0,3}\s*" + Dot + @"\s*[a-z0-9\-]+\S*",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex Www();

    // Forme nue : un hôte terminé par un TLD connu, éventuellement suivi d'un chemin. Le
    // littéral pointé reste seul : « steam », « youtube » ou « Celeste.exe » ne sont pas
    // des adresses.
    [GeneratedRegex(@"\b[a-z0-9](?:[a-z0-9\-]{0,61}[a-z0-9])?" +
        @"(?:" + Dot + @"[a-z0-9](?:[a-z0-9\-]{0,61}[a-z0-9])?)*" +
        Dot + @"(?:" + Tlds + @")\b(?:[/:?#]\S*)?",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex BareDomain();

    [GeneratedRegex(@"\b(?:25[0-5]|2[0-4]\d|1?\d?\d)" + Dot +
        @"(?:25[0-5]|2[0-4]\d|1?\d?\d)" + Dot +
        @"(?:25[0-5]|2[0-4]\d|1?\d?\d)" + Dot +
        @"(?:25[0-5]|2[0-4]\d|1?\d?\d)\b(?::\d{1,5})?(?:/\S*)?",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex IpAddress();

    /// <summary>
    /// Two leading backslashes, a server name and at least one further backslash segment, for
    /// example "\\host\share". A bare "\\host" does not match.
    /// </summary>
    [GeneratedRegex(@"\\\\[a-z0-9.\-_$]+\\\S+",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex UncPath();

    /// <summary>
    /// Also accepts "[at]" and "(at)" in place of "@", and a disguised dot in the domain. At least
    /// one dot after the domain label is required.
    /// </summary>
    [GeneratedRegex(@"\b[a-z0-9._%+\-]+\s*(?:@|\[at\]|\(at\))\s*[a-z0-9\-]+" +
        @"(?:" + Dot + @"[a-z0-9\-]+)+\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex Email();

    /// <summary>Vrai si le texte contient au moins un lien ou une adresse exploitables.</summary>
    public static bool Contains(string? text) => Find(text).Count > 0;

    /// <summary>Premières occurrences, sous leur forme normalisée ; la ponctuation finale est retirée.</summary>
    public static IReadOnlyList<string> Find(string? text) => Find(text, out _);

    /// <summary>
    /// Premières occurrences, plus le nombre total d'occurrences distinctes : un texte long
    /// et chargé de liens est refusé, les suivantes sont seulement décomptées.
    /// </summary>
    public static IReadOnlyList<string> Find(string? text, out int total)
    {
        // Callers read total even when the text is empty, so it is set before the early return.
        total = 0;
        if (string.IsNullOrWhiteSpace(text))
            return [];

        // Les recherches et ce qui est rapporté portent sur la forme normale.
        string normalized = Normalize(text);
        // Spans are positions in the normalized text. Because normalization keeps the length, they
        // also line up with the original text.
        var found = new List<(int, int, string)>(); // début, fin, texte retenu

        // A match is dropped if it overlaps any span already kept, even partly. Only the first
        // pattern to claim a region is reported.
        void Collect(Regex regex)
        {
            foreach (Match match in regex.Matches(normalized))
            {
                // Trailing punctuation is removed before the end position is computed. A full stop
                // after a link therefore does not block a later match that starts at that
                // position.
                string trimmed = TrimEnd(match.Value);
                // A match made only of trailing punctuation leaves nothing to report.
                if (trimmed.Length == 0) continue;
                int end = match.Index + trimmed.Length;
                // Le premier motif à prendre un passage garde la main, dans l'ordre des
                // motifs : un schéma dangereux l'emporte sur l'hôte qu'il contient.
                if (!found.Any(f => match.Index < f.Item2 && end > f.Item1))
                    found.Add((match.Index, end, trimmed));
            }
        }

        // The order matters. A full scheme URL or a dangerous scheme must claim its span before
        // Email, Www or BareDomain can take the host inside it.
        Collect(SchemeUrl());
        Collect(DangerousScheme());
        Collect(UncPath());
        Collect(Email());
        Collect(Www());
        Collect(IpAddress());
        Collect(BareDomain());
        // Runs last so "hxxp" inside an already captured URL is not reported a second time.
        Collect(DisguisedHttp());

        // Sorting by position gives text order. Distinct is case-insensitive, so "Example.com" and
        // "example.com" count once toward total.
        var distinct = found.OrderBy(f => f.Item1).Select(f => f.Item3)
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        total = distinct.Count;
        // Total counts every distinct match, but only the first MaxReported (10) are returned.
        return distinct.Take(MaxReported).ToList();
    }

    /// <summary>
    /// Version à lire sans lien actif : sur GitHub et sur le site, un « http », « www. » ou
    /// une adresse nue redevient cliquable. Les liens trop longs sont tronqués.
    /// </summary>
    public static string Defang(string link)
    {
        // The limit is 120 characters including the ellipsis: 117 characters plus "…". A
        // 200-character link becomes 118 characters before the substitutions lengthen it again.
        string value = link.Length > 120 ? link[..117] + "…" : link;
        // "http" is rewritten before "://" is bracketed. The result is "hxxps[://]host[.]com", so
        // neither the scheme nor the host stays clickable.
        return Regex.Replace(Regex.Replace(value, @"(?i)\bhttp", "hxxp"), @"(?i)\bftp", "fxp")
            .Replace("://", "[://]")
            .Replace(".", "[.]")
            .Replace("@", "[@]");
    }

    /// <summary>
    /// Ramène les points et barres de confusion (« ․ ． ⁄ ∕ ｜ » et encadrements de schéma
    /// en pleine chasse) à leur forme ASCII, caractère pour caractère : les longueurs sont
    /// inchangées, si bien que les positions de la version normalisée restent valides sur
    /// le texte d'origine. The zero-width characters are deliberately NOT stripped: they
    /// are themselves refused, and removing them would hide the attempt.
    /// </summary>
    private static string Normalize(string text)
    {
        // Each input char produces exactly one output char. Only UTF-16 code units in the mapped
        // ranges change, so the length always matches the input.
        var sb = new StringBuilder(text.Length);
        // "．" (U+FF0E) is already handled by the first arm. The fullwidth range arm maps the other
        // fullwidth ASCII forms; for example "＠" (U+FF20) minus 0xFEE0 gives "@".
        foreach (char c in text)
            sb.Append(c switch
            {
                '․' or '．' or '。' or '｡' => '.',
                '／' or '⁄' or '∕' => '/',
                _ when c is >= '！' and <= '～' => (char)(c - 0xFEE0),
                _ => c
            });
        return sb.ToString();
    }

    /// <summary>
    /// Trailing ")", "]" or "}" is removed only when it has no opening partner inside the match.
    /// "…/Foo_(bar)" keeps its parenthesis, while "(see x.com)" loses the closing one.
    /// </summary>
    private static string TrimEnd(string value)
    {
        // The loop repeats, so stacked punctuation such as "x.com)." is removed one character at a
        // time. A value made only of punctuation ends up empty.
        while (value.Length > 0)
        {
            char end = value[^1];
            bool unbalanced = end switch
            {
                ')' => value.Count(c => c == '(') < value.Count(c => c == ')'),
                ']' => value.Count(c => c == '[') < value.Count(c => c == ']'),
                '}' => value.Count(c => c == '{') < value.Count(c => c == '}'),
                '.' or ',' or '!' or '?' or ';' or ':' or '"' or '\'' or '>' or '»' or '…' => true,
                _ => false
            };
            if (!unbalanced) break;
            value = value[..^1];
        }
        return value;
    }
}
