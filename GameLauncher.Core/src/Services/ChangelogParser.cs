using System.Text.RegularExpressions;
using GameLauncher.Contracts.Changelog;

namespace GameLauncher.Core.Services;

/// <summary>
/// Convertit le texte libre d'un changelog de jeu en <see cref="ChangelogEntry"/>
/// structuré. Deux formats sont reconnus :
///
/// • Format riche : titres, blocs séparés par une ligne vide, puces à deux
///   niveaux, tags en tête de puce ([TAG] ou MAJUSCULES:), commentaires
///   (indentés sous une puce, ou paragraphes hors puce).
/// • Format historique du launcher : texte simple, une puce par ligne, le premier
///   titre markdown devient le titre de l'entrée. Produit une seule section
///   sans titre.
/// </summary>
public static class ChangelogParser
{
    private static readonly Regex BulletRegex = new(
        @"^(?<indent>[ \t]*)(?<marker>[-*•])(?<gap>[ \t]+)(?<text>\S.*)$",
        RegexOptions.Compiled);
    private static readonly Regex UpperTagRegex = new(
        @"^(?<tag>[A-ZÀ-ÖØ-Þ][A-ZÀ-ÖØ-Þ'’ -]{1,22}[A-ZÀ-ÖØ-Þ])[ \t]*:[ \t]+(?<text>\S.*)$",
        RegexOptions.Compiled);
    private static readonly Regex BracketTagRegex = new(
        @"^\[(?<tag>[^\[\]]{1,24})\][ \t]*(?<text>\S.*)$",
        RegexOptions.Compiled);
    private static readonly Regex HeadingRegex = new(
        @"^(?<level>#{1,3})[ \t]+(?<text>\S.*?)[ \t#]*$",
        RegexOptions.Compiled);

    /// <summary>Remplit l'entrée donnée à partir des lignes du changelog.</summary>
    public static void Parse(IEnumerable<string> lines, ChangelogEntry entry)
    {
        // The BOM is removed anywhere in a line, not only at the start, and trailing spaces are
        // trimmed so indentation stays intact.
        var clean = lines.Select(l => l.Replace("\uFEFF", "").TrimEnd()).ToList();
        if (!IsRichFormat(clean))
        {
            ParseLegacy(clean, entry);
            return;
        }
        new RichParser(clean, entry).Run();
        // Liste à plat dérivée de l'arbre riche.
        entry.Changes = entry.ToFlatChanges();
    }

    /// <summary>Commodité de test : une entrée neuve contenant le résultat du parsing.</summary>
    public static ChangelogEntry Parse(IEnumerable<string> lines)
    {
        var entry = new ChangelogEntry();
        Parse(lines, entry);
        return entry;
    }

    /// <summary>
    /// A single bullet, rule or "##" heading anywhere switches the whole text to the rich format.
    /// </summary>
    private static bool IsRichFormat(IReadOnlyList<string> lines) =>
        lines.Any(l => BulletRegex.IsMatch(l) || IsRule(l) || l.TrimStart().StartsWith("##", StringComparison.Ordinal));

    /// <summary>Format historique — une puce par ligne non vide, premier titre = titre de l'entrée.</summary>
    private static void ParseLegacy(IEnumerable<string> lines, ChangelogEntry entry)
    {
        var section = new ChangelogSection();
        foreach (var raw in lines)
        {
            var line = raw.Trim();
            if (line.Length == 0) continue;
            // Only the first '#' line becomes the title; later heading lines are kept as ordinary
            // changes.
            if (line.StartsWith('#') && entry.Title is null) { entry.Title = line.TrimStart('#').Trim(); continue; }
            entry.Changes.Add(line);
            section.Items.Add(new ChangelogItem { Text = line });
        }
        if (section.Items.Count > 0) entry.Sections.Add(section);
    }

    private static bool IsRule(string line)
    {
        var t = line.Trim();
        // Every character must equal the first; for example "---" or "====" is a rule but "-=-" is
        // not.
        return t.Length >= 3 && t.All(c => c == t[0]) && t[0] is '-' or '=' or '_' or '~';
    }

    private static bool IsDoubleRule(string line) => IsRule(line) && line.Trim()[0] == '=';

    /// <summary>Indentation en colonnes : une tabulation compte pour 4.</summary>
    private static int IndentOf(string line)
    {
        // Example: "\t  " has width 6.
        int width = 0;
        foreach (var c in line)
        {
            if (c == ' ') width++;
            else if (c == '\t') width += 4;
            else break;
        }
        return width;
    }

    private static (string? Tag, string Text) SplitTag(string text)
    {
        var m = BracketTagRegex.Match(text);
        // The bracket form is tried first, so "[FIX] NEW: x" keeps FIX as the tag and "NEW: x" as
        // the text.
        if (!m.Success) m = UpperTagRegex.Match(text);
        if (!m.Success) return (null, text);
        return (m.Groups["tag"].Value.Trim(), Capitalize(m.Groups["text"].Value.Trim()));
    }

    private static string Capitalize(string text) =>
        text.Length > 0 && char.IsLower(text[0])
            ? char.ToUpper(text[0], Utils.Format.Culture) + text[1..]
            : text;

    /// <summary>
    /// Analyse ligne à ligne du format riche. État : la section en cours, l'item en cours
    /// (et son indentation de référence pour les détails), le paragraphe en cours
    /// d'accumulation, l'indentation du texte du dernier détail (pour les lignes de suite).
    /// </summary>
    private sealed class RichParser
    {
        private readonly IReadOnlyList<string> _lines;
        private readonly ChangelogEntry _entry;
        private ChangelogSection? _section;
        private ChangelogItem? _item;
        private int _itemIndent;
        private bool _inItemBlock;
        private readonly List<string> _paragraph = [];
        private int _detailTextIndent = -1;

        public RichParser(IReadOnlyList<string> lines, ChangelogEntry entry) { _lines = lines; _entry = entry; }

        public void Run()
        {
            for (int i = 0; i < _lines.Count; i++)
            {
                var raw = _lines[i];
                var line = raw.Trim();
                if (line.Length == 0)
                {
                    FlushParagraph();
                    _inItemBlock = false;
                    continue;
                }

                if (HeadingRegex.Match(line) is { Success: true } heading)
                {
                    FlushParagraph();
                    var text = heading.Groups["text"].Value;
                    if (heading.Groups["level"].Value.Length == 1 && _entry.Title is null && _section is null && _item is null)
                        _entry.Title = text;
                    else StartSection(text);
                }
                else if (IsRule(raw))
                {
                    // Pattern: a single rule, a non-empty text line that is not a bullet, then
                    // another rule. All three lines are consumed, hence i += 2.
                    if (!IsDoubleRule(raw) && i + 2 < _lines.Count && IsRule(_lines[i + 2])
                        && _lines[i + 1].Trim().Length > 0 && !IsRule(_lines[i + 1]) && !BulletRegex.IsMatch(_lines[i + 1]))
                    {
                        // Tirade / ligne de texte / tirade : titre de section.
                        FlushParagraph();
                        StartSection(_lines[i + 1].Trim());
                        i += 2;
                    }
                    else if (IsDoubleRule(raw) && _paragraph.Count > 0)
                    {
                        // Texte souligné d'une double tirade : en-tête de l'entrée.
                        SetHeader(_paragraph.ToList());
                        _paragraph.Clear();
                    }
                    else if (_paragraph.Count > 0)
                    {
                        // Tirade seule sous une ligne de texte : ce texte est le titre.
                        var title = _paragraph[^1];
                        _paragraph.RemoveAt(_paragraph.Count - 1);
                        FlushParagraph();
                        StartSection(title);
                    }
                    else
                    {
                        FlushParagraph();
                        _inItemBlock = false;
                    }
                }
                else if (BulletRegex.Match(raw) is { Success: true } bullet)
                {
                    FlushParagraph();
                    int indent = IndentOf(bullet.Groups["indent"].Value);
                    var text = bullet.Groups["text"].Value.Trim();
                    // Texte après la puce + espace = colonne du texte ; les lignes de suite
                    // à au moins cette indentation continuent le détail.
                    int gapIndent = indent + 1 + IndentOf(bullet.Groups["gap"].Value);
                    // A deeper bullet under an existing item becomes a detail; details only ever
                    // go one level deep.
                    if (_item is not null && indent > _itemIndent)
                    {
                        _item.Details.Add(text);
                        _detailTextIndent = gapIndent;
                    }
                    else
                    {
                        var (tag, rest) = SplitTag(text);
                        _item = new ChangelogItem { Text = rest, Tag = tag };
                        CurrentSection().Items.Add(_item);
                        _itemIndent = indent;
                        _detailTextIndent = -1;
                    }
                    _inItemBlock = true;
                }
                else if (_item is not null && _inItemBlock && _paragraph.Count == 0)
                {
                    int indent = IndentOf(raw);
                    if (_detailTextIndent >= 0 && indent >= _detailTextIndent)
                        _item.Details[^1] = Join(_item.Details[^1], line); // texte d'un détail sur plusieurs lignes
                    else if (_item.Details.Count > 0 && indent > _itemIndent)
                        _item.Note = Join(_item.Note, line);               // commentaire indenté sous un détail
                    else if (_item.Details.Count == 0)
                        _item.Text = Join(_item.Text, line);               // texte de l'item sur plusieurs lignes
                    else
                    {
                        _inItemBlock = false;
                        _paragraph.Add(line);
                    }
                }
                else
                {
                    _inItemBlock = false;
                    _paragraph.Add(line);
                }
            }
            FlushParagraph();
            // Empty untitled sections, such as the one CurrentSection may create, are dropped.
            _entry.Sections.RemoveAll(s => s.Items.Count == 0 && string.IsNullOrWhiteSpace(s.Title));
        }

        private ChangelogSection CurrentSection() { _section ??= NewSection(); return _section; }

        private ChangelogSection NewSection()
        {
            var s = new ChangelogSection();
            _entry.Sections.Add(s);
            return s;
        }

        private void StartSection(string title)
        {
            _section = new ChangelogSection { Title = title.Trim() };
            _entry.Sections.Add(_section);
            _item = null;
            _inItemBlock = false;
            _detailTextIndent = -1;
        }

        private void SetHeader(List<string> lines)
        {
            // Once a section or item exists, double-underlined text becomes a section title
            // instead of the header.
            if (_section is not null || _item is not null) { StartSection(string.Join(" ", lines)); return; }
            // With a single line and no title yet, that line becomes the subtitle and the title
            // stays null.
            if (_entry.Title is null && lines.Count > 1) { _entry.Title = lines[0]; lines.RemoveAt(0); }
            var intro = string.Join("\n", lines);
            _entry.Subtitle = string.IsNullOrWhiteSpace(_entry.Subtitle) ? intro : _entry.Subtitle + "\n" + intro;
        }

        private void FlushParagraph()
        {
            if (_paragraph.Count == 0) return;
            var text = string.Join(" ", _paragraph);
            _paragraph.Clear();
            // A paragraph before any section or item is introduction text; after one, it becomes a
            // comment item that ends the current item.
            if (_section is null && _item is null)
                _entry.Introduction.Add(text);
            else
            {
                CurrentSection().Items.Add(new ChangelogItem { Type = "comment", Text = text });
                _item = null;
                _detailTextIndent = -1;
            }
        }

        private static string Join(string a, string b) => string.IsNullOrEmpty(a) ? b : a + " " + b;
    }
}
