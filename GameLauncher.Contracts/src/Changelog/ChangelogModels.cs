using System.Text.Json.Serialization;

namespace GameLauncher.Contracts.Changelog;

/// <summary>Une entrée de changelog (un jour). Tout champ absent est optionnel.</summary>
public sealed class ChangelogEntry
{
    /// <summary>
    /// Fixed to fr-FR so month names stay French whatever the machine's culture is.
    /// </summary>
    private static readonly System.Globalization.CultureInfo French =
        System.Globalization.CultureInfo.GetCultureInfo("fr-FR");

    /// <summary>Date ISO (ex. 2026-07-18). Optionnelle, mais requise pour l’affichage.</summary>
    public DateTimeOffset Date { get; set; }

    /// <summary>N° de version du jour (vide si absent).</summary>
    public string Version { get; set; } = "";
    /// <summary>En-tête du jour (ex. « Préparation du lancement officiel »).</summary>
    public string? Title { get; set; }
    /// <summary>Sous‑en‑tête sous le titre (en gris), optionnel.</summary>
    public string? Subtitle { get; set; }

    /// <summary>Paragraphes d’introduction, affichés avant la liste.</summary>
    public List<string> Introduction { get; set; } = new();

    /// <summary>Sections avec liste numérotée (1, 2, 3…).</summary>
    public List<ChangelogSection> Sections { get; set; } = new();

    /// <summary>Ancienne forme (compatible) : une liste à puces SANS titre, les lignes
    /// débutant par « — » étant affichées comme des sous‑titres.</summary>
    public List<string> Changes { get; set; } = new();

    /// <summary>Date déjà locale, « 18 juillet 2026 » (vide si absente/illisible).</summary>
    [JsonIgnore]
    public string DateText => Date == default ? "" : Date.ToLocalTime().ToString("d MMMM yyyy", French);

    /// <summary>Vrai si le jour a un sous‑en‑tête.</summary>
    [JsonIgnore]
    public bool HasSubtitle => !string.IsNullOrWhiteSpace(Subtitle);

    /// <summary>Vrai s’il a un paragraphe d’introduction.</summary>
    [JsonIgnore]
    public bool HasIntroduction => Introduction.Count > 0;

    /// <summary>Les sections à afficher. Si le jour n’a pas de Sections, l’ancienne
    /// liste Changes devient une seule section sans titre.</summary>
    [JsonIgnore]
    public IReadOnlyList<ChangelogSection> DisplaySections
    {
        // A new section list is built on every read when falling back to Changes, so changes to
        // the returned items are not kept.
        get
        {
            // Any Sections at all take priority, and Changes is then ignored for display.
            if (Sections.Count > 0)
                return Sections;
            if (Changes.Count == 0)
                return Array.Empty<ChangelogSection>();
            // Each legacy line becomes an untyped, untagged item in a single untitled section.
            return new[] { new ChangelogSection { Items = Changes.Select(c => new ChangelogItem { Text = c }).ToList() } };
        }
    }

    /// <summary>Vrai si l’entrée ne contient rien à afficher.</summary>
    [JsonIgnore]
    public bool IsEmpty => string.IsNullOrWhiteSpace(Title) && !HasSubtitle && !HasIntroduction
        && Sections.All(s => s.Items.Count == 0 && string.IsNullOrWhiteSpace(s.Title)) && Changes.Count == 0;

    /// <summary>Aplati les sections en lignes de texte, pour la fenêtre de mise à
    /// jour (qui montre le changelog de la version installée sous forme de liste).</summary>
    public List<string> ToFlatChanges()
    {
        // Produces lines in order: section title, then for each item its text, its details, then
        // its note.
        var flat = new List<string>();
        foreach (var section in Sections)
        {
            // A titled section gets a framed header, e.g. "— Nouveautés —"; untitled sections add
            // no line.
            if (!string.IsNullOrWhiteSpace(section.Title))
                flat.Add("— " + section.Title + " —");
            // Comment items are dropped entirely, including their details and note.
            foreach (var item in section.Items.Where(i => !i.IsComment))
            {
                // A tag is joined with " : ", e.g. Tag "Voyageur" and Text "Carte" give "Voyageur
                // : Carte".
                flat.Add(string.IsNullOrWhiteSpace(item.Tag) ? item.Text : item.Tag + " : " + item.Text);
                // Details get a three-space indent plus a middle dot, and the note gets only the
                // indent, so the two stay visually distinct.
                flat.AddRange(item.Details.Select(d => "   · " + d));
                if (!string.IsNullOrWhiteSpace(item.Note))
                    flat.Add("   " + item.Note);
            }
        }
        // An entry with no Sections yields an empty list.
        return flat;
    }
}

/// <summary>Une section numérotée du changelog (sans titre = simple liste).</summary>
public sealed class ChangelogSection
{
    /// <summary>Vide = pas de titre, juste la liste (pas de numéro affiché).</summary>
    public string? Title { get; set; }
    /// <summary>Éléments de la section.</summary>
    public List<ChangelogItem> Items { get; set; } = new();

    /// <summary>Vrai si la section a un titre.</summary>
    [JsonIgnore]
    public bool HasTitle => !string.IsNullOrWhiteSpace(Title);
}

/// <summary>Un bloc du changelog.</summary>
public sealed class ChangelogItem
{
    /// <summary>Type du bloc : "change" (lien ouvert, par défaut) ou "comment" —
    /// un commentaire/astuce affiché en retrait, sans lien.</summary>
    public string? Type { get; set; }
    /// <summary>Marqueur optionnel affiché en sombre devant le texte (ex. « Voyageur : »).</summary>
    public string? Tag { get; set; }
    /// <summary>Le texte lui-même, mis en avant.</summary>
    public string Text { get; set; } = "";
    /// <summary>Lignes supplémentaires sous le texte (détail, temps d’impact…).</summary>
    public List<string> Details { get; set; } = new();
    /// <summary>Note facultative affichée en retrait sous les lignes.</summary>
    public string? Note { get; set; }

    /// <summary>Le "type" reconnu désignant un changement (lien ouvert).</summary>
    public const string ChangeType = "change";

    /// <summary>Le "type" reconnu désignant un commentaire.</summary>
    public const string CommentType = "comment";

    /// <summary>Vrai si c'est un commentaire (pas de lien ouvert).</summary>
    [JsonIgnore]
    public bool IsComment => string.Equals(Type, CommentType, StringComparison.OrdinalIgnoreCase);

    /// <summary>Vrai si l'élément a un marqueur (ex. « Voyageur »).</summary>
    [JsonIgnore]
    public bool HasTag => !string.IsNullOrWhiteSpace(Tag);

    /// <summary>Vrai s'il y a des lignes de détail.</summary>
    [JsonIgnore]
    public bool HasDetails => Details.Count > 0;

    /// <summary>Vrai s'il y a une note.</summary>
    [JsonIgnore]
    public bool HasNote => !string.IsNullOrWhiteSpace(Note);
}
