using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace GameLauncher.Contracts.Changelog;

/// <summary>
/// Historique des versions d'un jeu et manifeste dont il provient.
/// </summary>
public sealed record ChangelogState
{
    /// <summary>
    /// Empty by default, so a record built without initializers still has non-null strings.
    /// </summary>
    public string GameId { get; init; } = "";

    /// <summary>Version et SHA-256 du manifeste d'où provient l'historique.</summary>
    public string ManifestVersion { get; init; } = "";
    public string ManifestSha256 { get; init; } = "";

    /// <summary>
    /// Initialized empty so readers can enumerate without a null check.
    /// </summary>
    public List<ChangelogEntry> Entries { get; init; } = new();
}

/// <summary>Contenu éditable d'une version, tel que le serveur peut le publier dans le
/// manifeste.</summary>
public sealed record ChangelogUpdateRequest
{
    /// <summary>SHA-256 du manifeste sur lequel l'édition se base.</summary>
    public string BaseSha256 { get; init; } = "";

    /// <summary>Le billet retenu pour la version.</summary>
    public ChangelogEntry Entry { get; init; } = new();
}

/// <summary>Bornes de taille du billet.</summary>
public static class ChangelogLimits
{
    /// <summary>Nombre maximal de versions conservées.</summary>
    public const int MaxEntries = 30;
    /// <summary>
    /// These bounds are shared by Check, which reports overruns, and Normalize, which truncates to
    /// the same numbers.
    /// </summary>
    public const int MaxSectionsPerEntry = 40;
    public const int MaxItemsPerSection = 200;
    /// <summary>Nombre maximal d'éléments par version, toutes sections confondues.</summary>
    public const int MaxItemsPerEntry = 600;
    /// <summary>
    /// Budget across all versions of a single Normalize call, on top of the per-version cap.
    /// </summary>
    public const int MaxTotalItems = 3000;
    public const int MaxIntroductionParagraphs = 20;
    public const int MaxDetailsPerItem = 40;
    /// <summary>
    /// Applies only to a version with no sections; Check and Normalize both ignore flat changes
    /// otherwise.
    /// </summary>
    public const int MaxFlatChanges = 1000;
    public const int MaxTitleLength = 200;
    public const int MaxTagLength = 24;
    /// <summary>Longueur maximale d'un texte.</summary>
    public const int MaxTextLength = 2000;
    public const int MaxVersionLength = 64;
    /// <summary>Identifiant de version : lettres et chiffres ASCII, point, tiret et
    /// soulignement, sans caractère de contrôle/bidi.</summary>
    static readonly Regex VersionRegex = new(
        @"\A[A-Za-z0-9._\-]{1,64}\z", RegexOptions.CultureInvariant);

    /// <summary>
    /// A null, empty or longer-than-64-character value fails, since the pattern needs 1 to 64
    /// allowed characters anchored at both ends.
    /// </summary>
    public static bool IsEditableVersion(string? version)
        => version is not null && VersionRegex.IsMatch(version);

    /// <summary>Limite globale d'une requête d'édition.</summary>
    public const int MaxEditRequestBytes = 61440; // 60 KiB

    /// <summary>Contrôle les bornes d'une version éditée et retourne la liste des
    /// erreurs trouvées.</summary>
    public static List<string> Check(ChangelogEntry entry)
    {
        var errors = new List<string>();

        static void To(string? value, int max, string what, ref List<string> errors)
        {
            // Length is measured after trimming, so surrounding whitespace never counts against
            // the limit.
            if (value is not null && value.Trim().Length > max)
                errors.Add($"{what} : {max} caractères au plus.");
        }

        To(entry.Title, MaxTitleLength, "Titre", ref errors);
        To(entry.Subtitle, 400, "Sous-titre", ref errors);

        // Null paragraphs are dropped before counting, so they count neither toward the paragraph
        // limit nor the length check.
        var introduction = (entry.Introduction ?? []).OfType<string>().ToList();
        if (introduction.Count > MaxIntroductionParagraphs)
            errors.Add($"Introduction : {MaxIntroductionParagraphs} paragraphes au plus.");
        foreach (var paragraph in introduction)
            To(paragraph, MaxTextLength, "Introduction (paragraphe)", ref errors);

        var sections = (entry.Sections ?? []).OfType<ChangelogSection>().ToList();
        if (sections.Count > MaxSectionsPerEntry)
            errors.Add($"{MaxSectionsPerEntry} sections au plus.");
        int itemCount = 0;
        for (var s = 0; s < sections.Count; s++)
        {
            var section = sections[s];
            // Labels are 1-based for the person editing the entry.
            var label = $"Section {s + 1}";
            To(section.Title, MaxTitleLength, label + " (titre)", ref errors);
            var items = (section.Items ?? []).OfType<ChangelogItem>().ToList();
            if (items.Count > MaxItemsPerSection)
                errors.Add($"{label} : {MaxItemsPerSection} éléments au plus.");
            // Items are summed across sections even when one section already exceeds its own
            // limit, so both errors can be reported.
            itemCount += items.Count;
            for (var i = 0; i < items.Count; i++)
            {
                var item = items[i];
                var itemLabel = $"{label}, élément {i + 1}";
                To(item.Text, MaxTextLength, itemLabel, ref errors);
                To(item.Tag, MaxTagLength, itemLabel + " (étiquette)", ref errors);
                To(item.Note, MaxTextLength, itemLabel + " (note)", ref errors);
                var details = (item.Details ?? []).OfType<string>().ToList();
                if (details.Count > MaxDetailsPerItem)
                    errors.Add($"{itemLabel} : {MaxDetailsPerItem} sous-points au plus.");
                foreach (var detail in details)
                    To(detail, MaxTextLength, itemLabel + " (sous-point)", ref errors);
            }
        }
        if (itemCount > MaxItemsPerEntry)
            errors.Add($"{MaxItemsPerEntry} éléments au plus par version ({itemCount} actuellement).");
        // Flat changes matter only when there are no sections, matching what Normalize keeps.
        if (sections.Count == 0 && (entry.Changes?.Count ?? 0) > MaxFlatChanges)
            errors.Add($"{MaxFlatChanges} modifications au plus.");
        // Distinct collapses identical messages, e.g. several overlong introduction paragraphs
        // that share one label.
        return errors.Distinct().ToList();
    }

    /// <summary>Nombre d'éléments réellement affichés.</summary>
    public static int DisplayedItems(ChangelogEntry entry)
        => entry.DisplaySections.Sum(s => s.Items.Count);

    /// <summary>Normalise une saisie du formulaire : retire les vides, borne le nombre de
    /// versions et d'éléments, écarte les versions sans rien à montrer.</summary>
    public static List<ChangelogEntry> Normalize(IEnumerable<ChangelogEntry>? entries)
    {
        var output = new List<ChangelogEntry>();
        if (entries is null) return output;
        // Budget global, partagé entre les versions d'une requête.
        int used = 0;
        foreach (var entry in entries)
        {
            if (entry is null) continue;
            var clean = new ChangelogEntry
            {
                Version = Clean(entry.Version, MaxVersionLength) ?? "",
                Date = entry.Date,
                Title = Clean(entry.Title, MaxTitleLength),
                Subtitle = Clean(entry.Subtitle, 400, keepNewLines: true),
                Introduction = CleanList(entry.Introduction, MaxIntroductionParagraphs, MaxTextLength),
                Changes = CleanList(entry.Changes, MaxFlatChanges, MaxTextLength),
                Sections = (entry.Sections ?? [])
                    .Where(s => s is not null).Take(MaxSectionsPerEntry)
                    .Select(s => new ChangelogSection
                    {
                        Title = Clean(s.Title, MaxTitleLength),
                        Items = (s.Items ?? [])
                            .Where(i => i is not null).Select(i => new ChangelogItem
                            {
                                Type = i.IsComment ? "comment" : null,
                                Text = Clean(i.Text, MaxTextLength) ?? "",
                                Tag = Clean(i.Tag, MaxTagLength),
                                Details = CleanList(i.Details, MaxDetailsPerItem, MaxTextLength),
                                Note = Clean(i.Note, MaxTextLength),
                            })
                            .Where(i => i.Text.Length > 0 || i.Details.Count > 0)
                            .Take(MaxItemsPerSection)
                            .ToList(),
                    })
                    .Where(s => s.Items.Count > 0 || s.Title is not null)
                    .ToList(),
            };
            // Le budget s'applique aussi aux modifications à plat quand la version n'a
            // aucune section.
            var budget = Math.Min(MaxItemsPerEntry, MaxTotalItems - used);
            // Sections take the budget in order; once it reaches zero, later sections are cut to
            // no items.
            foreach (var section in clean.Sections)
            {
                if (section.Items.Count > budget) section.Items.RemoveRange(budget, section.Items.Count - budget);
                budget -= section.Items.Count;
                used += section.Items.Count;
            }
            // A section with a title but no items survives only while budget remains; untitled
            // empty sections always go.
            clean.Sections.RemoveAll(s => s.Items.Count == 0 && (s.Title is null || budget <= 0));
            if (clean.Sections.Count == 0)
            {
                // Budget can already be zero here, and RemoveRange needs a non-negative start
                // index.
                int flatBudget = Math.Max(0, budget);
                if (clean.Changes.Count > flatBudget) clean.Changes.RemoveRange(flatBudget, clean.Changes.Count - flatBudget);
                used += clean.Changes.Count;
            }
            // Entries with nothing to show are dropped and do not count toward MaxEntries.
            if (!clean.IsEmpty)
            {
                output.Add(clean);
            }
            // Stops early once either limit is reached, so the remaining input is never read.
            if (output.Count >= MaxEntries) break;
            if (used >= MaxTotalItems) break;
        }
        return output;
    }

    /// <summary>
    /// Values that clean to null are removed before Take, so maxCount counts only kept values.
    /// </summary>
    static List<string> CleanList(IEnumerable<string>? values, int maxCount, int maxLength)
        => (values ?? Enumerable.Empty<string>())
            .Select(v => Clean(v, maxLength)).OfType<string>().Take(maxCount).ToList();

    /// <summary>Normalise un texte : retire le bidi/contrôles invisibles (ils changeraient
    /// le sens d'affichage du billet sans changer ses octets) et borne la longueur.</summary>
    public static string? Clean(string? value, int maxLength, bool keepNewLines = false)
    {
        // Null, empty and whitespace-only input all become null, which callers use to mean absent.
        if (string.IsNullOrWhiteSpace(value)) return null;
        // Initial capacity only; the builder can still grow past it.
        var sb = new StringBuilder(Math.Min(value.Length, maxLength + 1));
        foreach (var c in value)
        {
            // With keepNewLines, a CRLF pair becomes a space followed by a newline, because CR
            // still maps to a space.
            if (c == '\n' && keepNewLines) sb.Append(c);
            else if (c is '\t' or '\r' or '\n') sb.Append(' ');
            else if (IsBidiControl(c)) continue;
            else if (char.IsControl(c)) continue;
            else sb.Append(c);
        }
        // Trimming happens after removal, so text made only of control characters becomes null.
        var result = sb.ToString().Trim();
        if (result.Length == 0) return null;
        // The result never exceeds maxLength: with max 5, "abcdefg" becomes "abcd…" (4 characters
        // plus the ellipsis).
        if (result.Length > maxLength) result = result[..Math.Max(0, maxLength - 1)].TrimEnd() + "…";
        return result;
    }

    /// <summary>LRM/RLM, LRE/RLE/PDF/LRO/RLO, LRI/RLI/FSI/PDI – ils changent l'ordre
    /// d'affichage du texte rendu.</summary>
    static bool IsBidiControl(char c) => c is (>= '\u200E' and <= '\u200F') or (>= '\u202A' and <= '\u202E') or (>= '\u2066' and <= '\u2069');
}
