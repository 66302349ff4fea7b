using System.Text.Json.Serialization;

namespace GameLauncher.Contracts.Feedback;

/// <summary>Synthèse des retours.</summary>
public sealed record FeedbackOverview
{
    public bool Enabled { get; init; }
    public bool StorageFull { get; init; }
    public IReadOnlyList<FeedbackGameCounts> Games { get; init; } = Array.Empty<FeedbackGameCounts>();
    /// <summary>
    /// Retention is counted in months; the two limits are kept separate as shown.
    /// </summary>
    public int RetentionClosedMonths { get; init; }
    public int RetentionMaxMonths { get; init; }
}

/// <summary>Option d'un champ à choix ou case à cocher.</summary>
public sealed record FeedbackOption(string Id, string Label);

/// <summary>Un champ d'un formulaire.</summary>
public sealed record FeedbackField(
    string Id,
    string Label,
    FeedbackFieldKind Kind,
    bool Required,
    string? Hint = null,
    int MaxLength = 2000,
    IReadOnlyList<FeedbackOption>? Options = null,
    int RatingMax = 5,
    bool ShowInList = false)
{
    /// <summary>
    /// Null Options reads as an empty list, so Choice and Checkboxes values with no matching option
    /// fall back to showing the raw id.
    /// </summary>
    [JsonIgnore] public IReadOnlyList<FeedbackOption> Choices => Options ?? Array.Empty<FeedbackOption>();
    /// <summary>
    /// Only Text and Multiline count as free text; every other kind holds a coded value.
    /// </summary>
    [JsonIgnore] public bool IsText => Kind is FeedbackFieldKind.Text or FeedbackFieldKind.Multiline;

    /// <summary>Valeur affichable : un option-id montre son libellé, pas son code
    /// interne.</summary>
    public string DisplayValue(string value)
    {
        // An empty or null answer renders as an empty string, so an unanswered field shows nothing
        // rather than "Non" or "/5".
        if (string.IsNullOrEmpty(value)) return "";
        return Kind switch
        {
            FeedbackFieldKind.Choice =>
                Choices.FirstOrDefault(o => o.Id == value)?.Label ?? value,
            FeedbackFieldKind.Checkboxes =>
                string.Join(", ", value.Split(',').Select(id => Choices.FirstOrDefault(o => o.Id == id)?.Label ?? id)),
            FeedbackFieldKind.Rating => $"{value}/{RatingMax}",
            FeedbackFieldKind.YesNo => value == "yes" ? "Oui" : "Non",
            _ => value,
        };
    }
}

/// <summary>Un formulaire entier.</summary>
public sealed record FeedbackForm(
    string Kind,
    string Label,
    string Description,
    string IconKey,
    string TitleHint,
    bool TechByDefault,
    IReadOnlyList<FeedbackField> Fields,
    bool Hidden = false,
    bool AllowAttachments = true,
    string? CustomIcon = null)
{
    public byte[] CustomIconBytes() => FeedbackIcons.Decode(CustomIcon);

    /// <summary>
    /// A form with null Fields, as can come from deserialization, yields null instead of throwing.
    /// </summary>
    public FeedbackField? Field(string id) => (Fields ?? Array.Empty<FeedbackField>()).FirstOrDefault(f => f.Id == id);

    /// <summary>Valeur affichée dans l'en-tête d'une carte-dossier : celle du premier
    /// champ marqué ShowInList, s'il a reçu une réponse. Null sinon.</summary>
    public string? Badge(IReadOnlyDictionary<string, string>? values)
    {
        // Only the first field with ShowInList counts; later flagged fields never reach the badge.
        var f = (Fields ?? Array.Empty<FeedbackField>()).FirstOrDefault(f => f.ShowInList);
        if (f is null || values is null || !values.TryGetValue(f.Id, out var v) || string.IsNullOrEmpty(v))
            return null;
        return f.DisplayValue(v);
    }
}
