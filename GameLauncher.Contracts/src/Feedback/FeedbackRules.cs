/*
 * Validates help requests against their configured form and returns a cleaned copy, and also draws
 * public references and bounds the technical details a client declares. Validate checks game, form
 * version, kind, attachments and title, then passes each field of the form through CheckField,
 * which chooses a rule by field kind and sends free text to CleanMultiline. CleanMultiline is
 * reused for admin notes, and the regexes below serve both CheckTech and the Safe helpers. Errors
 * accumulate in the caller's collection, and Validate returns null whenever that collection is
 * non-empty, including errors the caller added before the call.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using GameLauncher.Contracts.Catalog;

namespace GameLauncher.Contracts.Feedback;

/// <summary>
/// Formulaires des demandes d'aide et règles qui s'y appliquent : limites de longueur,
/// champs acceptés, informations techniques. Le client valide avant d'envoyer, le serveur
/// valide à nouveau : un client modifié ne doit pas affaiblir les limites.
///
/// Les informations techniques (version du launcher, version du jeu, système, langue)
/// sont déclarées par le client mais bornées par des motifs stricts : elles ne peuvent
/// ni injecter de ligne ni dépasser un format raisonnable.
/// </summary>
public static partial class FeedbackRules
{
    public const int MinTitleLength = 5;
    public const int MaxTitleLength = 120;
    public const int MaxMultilineLength = 2000;
    /// <summary>
    /// Counted after cleaning, as newlines plus one, in CleanMultiline.
    /// </summary>
    public const int MaxLines = 40;
    /// <summary>
    /// Sum of the cleaned title length and every kept field value, checked once in Validate.
    /// </summary>
    public const int MaxTotalLength = 8000;
    public const int MaxRequestBytes = 16 * 1024;
    public const int MaxAdminNoteLength = 500;

    // Valeurs des cases à cocher.
    public const string Yes = "yes";
    public const string No = "no";

    /// <summary>
    /// Exactly 32 symbols, so each character encodes one 5-bit group; the letters I, L, O and U are
    /// absent.
    /// </summary>
    public const string ReferenceAlphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";

    /// <summary>
    /// \A and \z anchor the whole string, so a trailing newline is refused, which $ would accept.
    /// </summary>
    [GeneratedRegex(@"\A[0-9a-f]{32}\z")]
    private static partial Regex IdRegex();

    /// <summary>
    /// Same shape as NewReference output; with no IgnoreCase option, a lowercase reference is
    /// refused.
    /// </summary>
    [GeneratedRegex(@"\AFB-[" + ReferenceAlphabet + @"]{4}-[" + ReferenceAlphabet + @"]{4}\z")]
    private static partial Regex ReferenceRegex();

    /// <summary>
    /// First character alphanumeric, then up to 31 more, so at most 32 characters with no space or
    /// newline.
    /// </summary>
    [GeneratedRegex(@"\A[0-9A-Za-z][0-9A-Za-z.+\-]{0,31}\z")]
    private static partial Regex VersionRegex();

    /// <summary>
    /// At most 80 characters; spaces are allowed, but line breaks are not.
    /// </summary>
    [GeneratedRegex(@"\A[A-Za-z0-9][A-Za-z0-9 .,()+\-]{0,79}\z")]
    private static partial Regex OsRegex();

    /// <summary>
    /// A lowercase 2–3 letter code plus up to two subtags of 2–8 characters, such as fr or en-US.
    /// </summary>
    [GeneratedRegex(@"\A[a-z]{2,3}(-[A-Za-z0-9]{2,8}){0,2}\z")]
    private static partial Regex LanguageRegex();

    public static bool IsValidId(string? id) => id is not null && IdRegex().IsMatch(id);

    public static bool IsValidReference(string? reference) =>
        reference is not null && ReferenceRegex().IsMatch(reference);

    /// <summary>
    /// Référence publique proposée à l'utilisateur, tirée au hasard : elle n'est pas
    /// dérivée de l'identifiant unique du stockage.
    /// </summary>
    public static string NewReference()
    {
        // Five random bytes give 40 bits, exactly the eight 5-bit characters needed.
        ulong value = 0;
        foreach (byte b in RandomNumberGenerator.GetBytes(5))
            value = (value << 8) | b;

        char[] chars = new char[8];
        // Filling from the end puts the most significant bits first; if the lowest five bits are
        // 00011, chars[7] is '3'.
        for (int i = 7; i >= 0; i--)
        {
            chars[i] = ReferenceAlphabet[(int)(value & 0x1F)];
            value >>= 5;
        }
        // Yields FB-XXXX-XXXX, which IsValidReference accepts.
        return "FB-" + new string(chars, 0, 4) + "-" + new string(chars, 4, 4);
    }

    /// <summary>
    /// Looks the form up from the submission's Kind, which may be null when the submission is.
    /// </summary>
    public static FeedbackSubmission? Validate(FeedbackSubmission? submission,
        ICollection<string> errors) =>
        Validate(submission, FeedbackForms.Find(submission?.Kind), errors);

    /// <param name="form">
    /// Formulaire configuré pour le <see cref="FeedbackSubmission.Kind"/> (voir
    /// <see cref="FeedbackForms.Find"/>) ; <see langword="null"/> renvoie l'erreur de
    /// type inconnu.
    /// </param>
    public static FeedbackSubmission? Validate(FeedbackSubmission? submission, FeedbackForm? form,
        ICollection<string> errors)
    {
        // Without a submission there is nothing else to check, so validation stops here.
        if (submission is null)
        {
            errors.Add("Demande vide.");
            return null;
        }

        // These checks add an error and continue, so one response can list several problems.
        if (!CatalogRules.IsValidGameId(submission.GameId))
            errors.Add("Jeu inconnu.");
        if (submission.FormVersion != 1)
            errors.Add("Formulaire d'une autre version du launcher : mettez le launcher à jour.");
        if (submission.FormRevision < 0)
            errors.Add("Révision des formulaires invalide.");

        // Also catches a form passed in by the caller that belongs to another kind; without a
        // matching form no field can be checked.
        if (form is null || !string.Equals(form.Kind, submission.Kind, StringComparison.Ordinal))
        {
            errors.Add("Type de demande inconnu.");
            return null;
        }
        if (!form.AllowAttachments && submission.AttachmentCount > 0)
            errors.Add("Les captures d'écran ne sont pas acceptées pour ce type de demande.");

        // CleanLine yields null on rejection; a cleaned title shorter than MinTitleLength is
        // refused as well.
        string? title = ApiText.CleanLine(submission.Title, MaxTitleLength);
        if (title is null || title.Length < MinTitleLength)
            errors.Add($"Titre : {MinTitleLength} à {MaxTitleLength} caractères sur une ligne, sans caractère spécial invisible.");

        var fields = new Dictionary<string, string>(StringComparer.Ordinal);
        var suppliedFields = submission.Fields ?? new Dictionary<string, string>();
        // Only the first unknown key is reported, then the loop stops.
        foreach (string supplied in suppliedFields.Keys)
        {
            if (form.Field(supplied) is null)
            {
                errors.Add("Champ inconnu dans la demande.");
                break;
            }
        }
        // A rejected title counts as zero length.
        int totalLength = title?.Length ?? 0;
        foreach (FeedbackField field in form.Fields)
        {
            // An absent key leaves raw null, which CheckField handles like an empty value.
            suppliedFields.TryGetValue(field.Id, out string? raw);
            string? value = CheckField(field, raw, errors);
            if (value is not null)
            {
                // Only non-null values are kept, so output keys are always field ids of the form
                // and absent optional fields are dropped.
                fields[field.Id] = value;
                totalLength += value.Length;
            }
        }

        if (totalLength > MaxTotalLength)
            errors.Add($"Demande trop longue ({totalLength} caractères, {MaxTotalLength} au plus).");

        int attachmentCount = submission.AttachmentCount;
        // Checked even when the form already refused attachments, so both errors may appear.
        if (attachmentCount is < 0 or > 3)
            errors.Add("Captures d'écran : 3 au plus.");

        var tech = CheckTech(submission.Tech, errors);

        // Only Title, Fields and Tech are replaced; the other properties are copied as they are.
        // Title is non-null here because a null title already added an error.
        return errors.Count > 0 ? null : submission with
        {
            Title = title!, Fields = fields, Tech = tech
        };
    }

    /// <summary>
    /// Returns the normalized value or null; null means either an empty optional field or a
    /// rejection, and only the errors collection tells which.
    /// </summary>
    public static string? CheckField(FeedbackField field, string? raw, ICollection<string> errors)
    {
        switch (field.Kind)
        {
            case FeedbackFieldKind.Choice:
            case FeedbackFieldKind.Rating:
            {
                if (string.IsNullOrEmpty(raw))
                {
                    if (field.Required)
                        errors.Add(field.Label + " : choix obligatoire.");
                    return null;
                }
                // Rating takes one or two digits with no leading zero and at most RatingMax, so
                // "05" and "0" fail; short-circuiting makes int.Parse run only on at most two
                // digits.
                bool valid = field.Kind == FeedbackFieldKind.Rating
                    ? raw.Length <= 2 && raw.All(char.IsAsciiDigit) && raw[0] != '0'
                        && int.Parse(raw, CultureInfo.InvariantCulture) <= field.RatingMax
                    : field.Choices.Any(o => string.Equals(o.Id, raw, StringComparison.Ordinal));
                if (!valid)
                {
                    errors.Add(field.Label + " : valeur invalide.");
                    return null;
                }
                return raw;
            }
            case FeedbackFieldKind.Checkboxes:
            {
                if (string.IsNullOrEmpty(raw))
                {
                    if (field.Required)
                        errors.Add(field.Label + " : cochez au moins un choix.");
                    return null;
                }
                // Ids are split on commas without trimming, so "a, b" fails on " b"; duplicates
                // and more ids than choices are refused.
                string[] chosen = raw.Split(',');
                if (chosen.Length > field.Choices.Count
                    || chosen.Distinct(StringComparer.Ordinal).Count() != chosen.Length
                    || chosen.Any(id => !field.Choices.Any(o => string.Equals(o.Id, id, StringComparison.Ordinal))))
                {
                    errors.Add(field.Label + " : valeur invalide.");
                    return null;
                }
                // Ordre de la liste pour que la valeur soit identique quel que soit
                // l'ordre des cases cochées au moment de l'envoi.
                return string.Join(',',
                    field.Choices.Select(o => o.Id).Where(id => chosen.Contains(id, StringComparer.Ordinal)));
            }
            case FeedbackFieldKind.YesNo:
            {
                // An empty box is read as No, so a required box left empty gets the mandatory
                // message rather than an invalid-value one.
                if (string.IsNullOrEmpty(raw))
                    raw = No;
                if (raw != Yes && raw != No)
                {
                    errors.Add(field.Label + " : valeur invalide.");
                    return null;
                }
                // The value is still returned after this error; Validate drops the result because
                // errors is non-empty.
                if (field.Required && raw != Yes)
                    errors.Add(field.Label + " : case à cocher obligatoire.");
                return raw;
            }
            case FeedbackFieldKind.Text:
            {
                if (string.IsNullOrWhiteSpace(raw))
                {
                    if (field.Required)
                        errors.Add(field.Label + " : champ obligatoire.");
                    return null;
                }
                string? text = ApiText.CleanLine(raw, field.MaxLength);
                if (text is null)
                {
                    errors.Add($"{field.Label} : {field.MaxLength} caractères au plus, sur une ligne, sans caractère spécial invisible.");
                    return null;
                }
                return text;
            }
            default:
            {
                // Every other kind is handled as multiline text; a null result with no problem
                // means the text was empty.
                string? text = CleanMultiline(raw, field.MaxLength, out var problem);
                if (problem is not null)
                {
                    errors.Add(field.Label + " : " + problem);
                    return null;
                }
                if (text is null && field.Required)
                    errors.Add(field.Label + " : champ obligatoire.");
                return text;
            }
        }
    }

    /// <summary>
    /// Texte multiligne intermédiaire. Les retours à la ligne sont ramenés à <c>\n</c>,
    /// les espaces en fin de ligne et les lignes vides au-delà de deux à la suite retirés,
    /// et la longueur bornée.
    /// Null si le texte est vide ou refusé (motif dans <paramref name="problem"/>).
    /// </summary>
    public static string? CleanMultiline(string? value, int maxLength, out string? problem)
    {
        problem = null;
        if (string.IsNullOrWhiteSpace(value))
            return null;
        // Cheap early refusal before scanning; with maxLength 2000, 4001 raw characters fail at
        // once, while 3000 may still pass if cleaning brings them to 2000 or fewer.
        if (value.Length > maxLength * 2)
        {
            problem = $"{maxLength} caractères au plus.";
            return null;
        }

        var sb = new StringBuilder(value.Length);
        for (int i = 0; i < value.Length; i++)
        {
            char c = value[i];
            // A CRLF pair and a lone CR both become a single \n.
            if (c is '\r')
            {
                sb.Append('\n');
                if (i + 1 < value.Length && value[i + 1] == '\n')
                    i++;
                continue;
            }
            if (c == '\n')
            {
                sb.Append('\n');
                continue;
            }
            // Handled before the control check below, which would otherwise refuse a tab.
            if (c == '\t')
            {
                sb.Append(' ');
                continue;
            }
            // A pair is judged as one code point, so emoji pass, while format and private-use code
            // points and a lone high surrogate are refused.
            if (char.IsHighSurrogate(c))
            {
                if (i + 1 < value.Length && char.IsLowSurrogate(value[i + 1]))
                {
                    UnicodeCategory paired = CharUnicodeInfo.GetUnicodeCategory(value, i);
                    if (paired is not (UnicodeCategory.Format or UnicodeCategory.PrivateUse))
                    {
                        sb.Append(c).Append(value[i + 1]);
                        i++;
                        continue;
                    }
                }
                problem = "caractère non autorisé.";
                return null;
            }
            // A lone low surrogate, any control character, and the two noncharacters U+FFFE and
            // U+FFFF are refused.
            if (char.IsLowSurrogate(c) || char.IsControl(c) || c is '\uFFFE' or '\uFFFF')
            {
                problem = "caractère invisible ou spécial non autorisé.";
                return null;
            }

            UnicodeCategory category = CharUnicodeInfo.GetUnicodeCategory(c);
            // Line and paragraph separators and invisible format characters make the whole text
            // fail instead of being removed.
            if (category is UnicodeCategory.LineSeparator
                or UnicodeCategory.ParagraphSeparator or UnicodeCategory.Format
                or UnicodeCategory.PrivateUse)
            {
                problem = "caractère invisible ou spécial non autorisé.";
                return null;
            }
            sb.Append(c);
        }
        var lines = sb.ToString().Split('\n').Select(l => l.TrimEnd()).ToList();
        var kept = new List<string>(lines.Count);
        int blanks = 0;
        foreach (string line in lines)
        {
            // Up to two empty lines in a row are kept; "a\n\n\n\nb" becomes "a\n\n\nb".
            blanks = line.Length == 0 ? blanks + 1 : 0;
            if (blanks <= 2)
                kept.Add(line);
        }
        // Also strips leading spaces of the first line, so the length checks below see the final
        // text.
        string result = string.Join('\n', kept).Trim('\n', ' ');

        if (result.Length == 0)
            return null;
        if (result.Length > maxLength)
        {
            problem = $"{maxLength} caractères au plus ({result.Length} saisis).";
            return null;
        }
        // Example: 39 newlines means 40 lines, the most allowed.
        if (result.Count(c => c == '\n') + 1 > MaxLines)
        {
            problem = $"{MaxLines} lignes au plus.";
            return null;
        }
        return result;
    }

    /// <summary>
    /// One invalid value discards all technical details with a single error, and absent values are
    /// accepted.
    /// </summary>
    public static FeedbackTechInfo? CheckTech(FeedbackTechInfo? tech, ICollection<string> errors)
    {
        if (tech is null)
            return null;

        if (!IsAbsentOrMatch(tech.LauncherVersion, VersionRegex()) || !IsAbsentOrMatch(tech.GameVersion, VersionRegex())
            || !IsAbsentOrMatch(tech.Os, OsRegex()) || !IsAbsentOrMatch(tech.Language, LanguageRegex()))
        {
            errors.Add("Informations techniques invalides.");
            return null;
        }
        // Details with every value absent are returned as null rather than as an empty object.
        return tech.LauncherVersion is null && tech.GameVersion is null && tech.Os is null && tech.Language is null
            ? null
            : tech;
    }

    /// <summary>
    /// Only null counts as absent; an empty string goes to the regex and fails.
    /// </summary>
    internal static bool IsAbsentOrMatch(string? value, Regex regex) => value is null || regex.IsMatch(value);

    /// <summary>
    /// Note d'administration jointe à une demande. Mêmes bornes qu'un texte multiligne :
    /// un caractère spécial est refusé, pas retiré. <see langword="null"/> signifie une
    /// note vide ou refusée ; <paramref name="valid"/> dit si la forme est acceptable.
    /// </summary>
    public static string? CleanAdminNote(string? note, out bool valid)
    {
        // Unlike Validate, a refusal is reported through valid, with no message.
        string? cleaned = CleanMultiline(note, MaxAdminNoteLength, out string? problem);
        valid = problem is null;
        return valid ? cleaned : null;
    }

    /// <summary>
    /// These helpers filter a value silently, returning null rather than adding an error.
    /// </summary>
    public static string? SafeVersion(string? value) =>
        value is not null && VersionRegex().IsMatch(value) ? value : null;

    public static string? SafeOs(string? value) =>
        value is not null && OsRegex().IsMatch(value) ? value : null;

    public static string? SafeLanguage(string? value) =>
        value is not null && LanguageRegex().IsMatch(value) ? value : null;
}
