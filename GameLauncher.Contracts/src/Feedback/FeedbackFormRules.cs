/*
 * Defines the limits, id pattern, defaults, JSON round-trip, content digest and validation for a
 * feedback-forms document. Validate checks the document header and the form count first, then
 * unique form kinds, then passes each form to ValidateForm. ValidateForm checks texts through
 * CheckLine and CheckHint, then the icon, fields, options, rating sizes and the single
 * list-preview field. Every check appends a French message to the caller's list, and the result
 * only reflects messages added during the call. Digest hashes a normalized copy of the document,
 * so empty strings and null values that mean the same thing produce the same hash.
 */
using System.Text.RegularExpressions;
using System.Text.Json;
using System.Text.Json.Serialization;
using GameLauncher.Contracts.Signing;

namespace GameLauncher.Contracts.Feedback;

public static partial class FeedbackFormRules
{
    public const int MaxBytes = 256 * 1024;
    public const int MaxRequestBytes = 264 * 1024;
    public const int MaxForms = 8;
    public const int MaxFields = 15;
    public const int MinOptions = 2, MaxOptions = 20;
    public const int MaxFormLabelLength = 40, MaxDescriptionLength = 120, MaxTitleHintLength = 80;
    public const int MaxFieldLabelLength = 80, MaxHintLength = 200, MaxHintLines = 4, MaxOptionLabelLength = 60;
    /// <summary>
    /// Text fields may allow at most MaxTextLength characters, while Multiline fields need at least
    /// MinMultilineLength. Every other kind is capped at 2000 in ValidateForm.
    /// </summary>
    public const int MaxTextLength = 200, DefaultTextLength = 120, MinMultilineLength = 20;
    /// <summary>
    /// These are the only values accepted as RatingMax for Rating fields.
    /// </summary>
    public static readonly IReadOnlyList<int> RatingSizes = [3, 5, 10];

    public static IReadOnlyList<string> Icons => FeedbackIcons.DefaultIcons;

    /// <summary>
    /// The pattern requires a lowercase letter followed by up to 31 lowercase letters, digits or
    /// underscores, giving 1 to 32 characters. \A and \z anchor the whole string, so a trailing
    /// newline fails where $ would let it pass.
    /// </summary>
    [GeneratedRegex(@"\A[a-z][a-z0-9_]{0,31}\z")]
    private static partial Regex IdRegex();

    public static bool IsValidId(string? id) => id is not null && IdRegex().IsMatch(id);

    /// <summary>
    /// Revision 0 is below the minimum of 1 that Validate requires. The forms are copied from
    /// FeedbackForms.All into a new list.
    /// </summary>
    public static FeedbackFormsDocument Defaults() => new()
    {
        Revision = 0,
        Forms = [.. FeedbackForms.All],
    };

    /// <summary>
    /// JsonSerializer returns null for a JSON null literal and throws JsonException on malformed
    /// input.
    /// </summary>
    public static FeedbackFormsDocument? Parse(ReadOnlySpan<byte> json) =>
        JsonSerializer.Deserialize<FeedbackFormsDocument>(json, ApiJson.Options);

    /// <summary>
    /// This copies ApiJson.Options with indentation added. It is used both for writing the file and
    /// for the byte-size check in Validate.
    /// </summary>
    private static readonly JsonSerializerOptions FileOptions = new(ApiJson.Options) { WriteIndented = true };

    public static string Serialize(FeedbackFormsDocument document) =>
        JsonSerializer.Serialize(document, FileOptions);

    /// <summary>
    /// These options are built independently of ApiJson.Options: camelCase, nulls omitted, compact.
    /// The digest therefore does not change when the API serializer settings change.
    /// </summary>
    private static readonly JsonSerializerOptions CanonicalOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        WriteIndented = false,
    };

    public static string Digest(FeedbackFormsDocument document)
    {
        // A null Format becomes "", null Forms becomes empty, and null forms and fields are
        // dropped. Empty CustomIcon, Hint and Options become null and are omitted, so a field with
        // Hint "" hashes the same as one with Hint null.
        var canonical = new CanonicalForms(
            document.Format ?? "",
            document.Version,
            document.Revision,
            [.. (document.Forms ?? []).Where(f => f is not null).Select(f => f with
            {
                CustomIcon = string.IsNullOrEmpty(f.CustomIcon) ? null : f.CustomIcon,
                Fields = [.. (f.Fields ?? []).Where(x => x is not null).Select(x =>
                    x with { Hint = string.IsNullOrEmpty(x.Hint) ? null : x.Hint, Options = x.Options is { Count: > 0 } o ? [.. o] : null })],
            })]);

        // The hash is computed over the UTF-8 JSON bytes of the canonical record.
        return ContentSigning.Sha256(JsonSerializer.SerializeToUtf8Bytes(canonical, CanonicalOptions));
    }

    public static bool Validate(FeedbackFormsDocument? document, List<string> errors)
    {
        // Errors already in the list before this call do not make validation fail.
        int before = errors.Count;
        if (document is null) { errors.Add("Formulaires absents."); return false; }

        if (document.Format != "gamelauncher-feedback-forms" || document.Version != 1)
            errors.Add($"Format de formulaires non pris en charge ({document.Format} v{document.Version}).");
        if (document.Revision < 1)
            errors.Add("Révision des formulaires invalide (1 au moins).");

        var forms = document.Forms ?? [];
        // Zero forms, more than MaxForms, or any null entry stops here, because the later loops
        // read members of every form.
        if (forms.Count is > MaxForms or 0 || forms.Any(f => f is null))
        {
            errors.Add($"Les formulaires doivent comprendre de 1 à {MaxForms} types de demande.");
            return false;
        }

        var seenKinds = new HashSet<string>(StringComparer.Ordinal);
        foreach (var form in forms)
        {
            // An invalid kind is never added to the set, so the duplicate check compares valid
            // kinds only.
            if (!IsValidId(form.Kind))
                errors.Add($"Type « {form.Label} » : identifiant invalide (minuscules, chiffres, « _ »).");
            else if (!seenKinds.Add(form.Kind))
                errors.Add($"Type « {form.Label} » : identifiant « {form.Kind} » en double.");
        }
        // The list is non-empty at this point, so All is true only when every form is hidden.
        if (forms.All(f => f.Hidden))
            errors.Add("Au moins un type de demande doit rester proposé aux joueurs.");
        foreach (var form in forms)
            ValidateForm(form, errors);

        // Size is measured only when no other error was added. It counts the UTF-8 bytes of the
        // indented file form, against 262144 bytes, reported as 256 Ko.
        if (errors.Count == before && System.Text.Encoding.UTF8.GetByteCount(Serialize(document)) > MaxBytes)
            errors.Add($"Formulaires trop volumineux (au plus {MaxBytes / 1024} Ko).");

        return errors.Count == before;
    }

    private static void ValidateForm(FeedbackForm form, List<string> errors)
    {
        var prefix = $"Type « {form.Label} »";
        CheckLine(form.Label, MaxFormLabelLength, required: true, $"{prefix} : nom", errors);
        CheckLine(form.Description, MaxDescriptionLength, required: true, $"{prefix} : description", errors);
        CheckLine(form.TitleHint, MaxTitleHintLength, required: false, $"{prefix} : exemple de titre", errors);

        if (!Icons.Contains(form.IconKey, StringComparer.Ordinal))
            errors.Add($"{prefix} : icône inconnue.");
        // A custom icon is checked in addition to IconKey, which must still name a default icon.
        if (form.CustomIcon is not null && FeedbackIcons.CheckCustom(form.CustomIcon) is { } iconDefect)
            errors.Add($"{prefix} : {iconDefect}");

        var fields = form.Fields ?? [];
        if (fields.Count > MaxFields)
            errors.Add($"{prefix} : {MaxFields} champs au plus.");
        // A null field ends this form's checks, because the loop below reads every field's
        // members.
        if (fields.Any(f => f is null)) { errors.Add($"{prefix} : champ vide."); return; }

        var seenIds = new HashSet<string>(StringComparer.Ordinal);
        foreach (var field in fields)
        {
            var fp = $"{prefix}, champ « {field.Label} »";
            if (!IsValidId(field.Id))
                errors.Add($"{fp} : identifiant invalide (minuscules, chiffres, « _ », 32 caractères au plus).");
            else if (!seenIds.Add(field.Id))
                errors.Add($"{fp} : identifiant « {field.Id} » en double.");
            CheckLine(field.Label, MaxFieldLabelLength, required: true, $"{fp} : libellé", errors);
            CheckHint(field.Hint, $"{fp} : aide", errors);

            if (!Enum.IsDefined(field.Kind))
                errors.Add($"{fp} : type de champ inconnu.");

            // Allowed MaxLength ranges are 20 to 2000 for Multiline, 1 to 200 for Text, and 1 to
            // 2000 otherwise. For example, a Text field with MaxLength 250 is rejected.
            int minLength = field.Kind == FeedbackFieldKind.Multiline ? MinMultilineLength : 1;
            int maxLength = field.Kind switch
            {
                FeedbackFieldKind.Text => MaxTextLength,
                _ => 2000,
            };
            if (field.MaxLength < minLength || field.MaxLength > maxLength)
                errors.Add($"{fp} : longueur maximale de {minLength} à {maxLength} caractères.");

            var options = field.Options ?? [];
            if (field.Kind is FeedbackFieldKind.Choice or FeedbackFieldKind.Checkboxes)
            {
                // The count error does not stop per-option checks, so a Checkboxes field with one
                // bad option reports both problems.
                if (options.Count is < MinOptions or > MaxOptions)
                    errors.Add($"{fp} : {MinOptions} à {MaxOptions} choix.");
                var seenOptions = new HashSet<string>(StringComparer.Ordinal);
                foreach (var o in options)
                {
                    // A null option, an invalid id or a duplicate id each adds one message, and
                    // the label is checked only for valid, unique options.
                    if (o is null || !IsValidId(o.Id) || !seenOptions.Add(o.Id))
                        errors.Add($"{fp} : identifiant de choix invalide ou en double.");
                    else
                        CheckLine(o.Label, MaxOptionLabelLength, required: true, $"{fp} : choix « {o.Label} »", errors);
                }
            }
            else if (options.Count > 0)
                errors.Add($"{fp} : seules les listes et les cases à cocher ont des choix.");

            // For example, RatingMax 4 is rejected because only 3, 5 or 10 are allowed.
            if (field.Kind == FeedbackFieldKind.Rating && !RatingSizes.Contains(field.RatingMax))
                errors.Add($"{fp} : nombre d'étoiles invalide ({string.Join(", ", RatingSizes)}).");

            if (field.ShowInList && field.Kind is not (FeedbackFieldKind.Choice or FeedbackFieldKind.Rating or FeedbackFieldKind.YesNo))
                errors.Add($"{fp} : seules une liste, une note ou une case oui/non peuvent être affichées en aperçu.");
        }
        // This is counted after the loop, so a form with two valid preview fields gets one extra
        // message here.
        if (fields.Count(f => f.ShowInList) > 1)
            errors.Add($"{prefix} : un seul champ peut être affiché en aperçu dans la liste.");
    }

    public static IReadOnlyList<string> PersonalDataWords { get; } =
    [
        "mot de passe", "password", "e-mail", "email", "courriel", "adresse", "téléphone",
        "telephone", "nom complet", "date de naissance", "carte", "iban", "identifiant de connexion",
        "pseudo steam", "compte",
    ];

    private static void CheckLine(string? value, int maxLength, bool required, string what, List<string> errors)
    {
        // An empty value is an error only when required, and no further checks run on it.
        if (string.IsNullOrEmpty(value)) { if (required) errors.Add($"{what} : obligatoire."); return; }
        // The value must already equal its cleaned form at maxLength, so anything CleanLine would
        // alter is rejected rather than corrected. The link check runs only after this passes.
        if (ApiText.CleanLine(value, maxLength) != value)
        {
            errors.Add($"{what} : {maxLength} caractères au plus, sur une ligne, sans espace en trop ni caractère spécial invisible.");
            return;
        }

        if (FeedbackLinks.Contains(value))
            errors.Add($"{what} : les liens et adresses ne sont pas autorisés.");
    }

    private static void CheckHint(string? value, string what, List<string> errors)
    {
        if (string.IsNullOrEmpty(value)) return;
        var cleaned = FeedbackRules.CleanMultiline(value, MaxHintLength, out var defect);
        // Lines are counted as newlines plus one, so "a\nb\nc\nd\ne" has 5 lines and exceeds
        // MaxHintLines.
        if (defect is not null || cleaned != value || value.Count(c => c == '\n') + 1 > MaxHintLines)
            errors.Add($"{what} : {MaxHintLength} caractères et {MaxHintLines} lignes au plus, sans caractère spécial invisible.");
        else if (FeedbackLinks.Contains(value))
            errors.Add($"{what} : les liens et adresses ne sont pas autorisés.");
    }

    /// <summary>
    /// This fixes which properties the digest covers and their order: format, version, revision,
    /// forms.
    /// </summary>
    private sealed record CanonicalForms(string Format, int Version, long Revision, List<FeedbackForm> Forms);
}
