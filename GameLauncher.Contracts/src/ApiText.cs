using System.Globalization;
using System.Text;

namespace GameLauncher.Contracts;

/// <summary>
/// Texte d'une ligne saisi par une personne et affiché à d'autres : même règle côté client et
/// côté serveur.
/// </summary>
public static class ApiText
{
    /// <summary>
    /// Ligne propre : espaces de tête et de fin retirés, suites d'espaces et de tabulations
    /// ramenées à une espace. Null si le texte est vide, contient un retour à la ligne, un
    /// caractère de contrôle ou invisible (mise en forme, sens d'écriture, usage privé,
    /// surrogate isolé, U+FFFE/U+FFFF), ou dépasse <paramref name="maxLength"/> une fois nettoyé.
    /// </summary>
    public static string? CleanLine(string? value, int maxLength)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;
        var sb = new StringBuilder(value.Length);
        bool pendingSpace = false;
        for (int i = 0; i < value.Length; i++)
        {
            char c = value[i];
            if (c is ' ' or '\t')
            {
                pendingSpace = sb.Length > 0;
                continue;
            }
            int width = 1;
            UnicodeCategory category;
            if (char.IsHighSurrogate(c))
            {
                if (i + 1 >= value.Length || !char.IsLowSurrogate(value[i + 1]))
                    return null;
                category = CharUnicodeInfo.GetUnicodeCategory(value, i);
                width = 2;
            }
            else if (char.IsLowSurrogate(c) || c is '\uFFFE' or '\uFFFF')
                return null;
            else
                category = CharUnicodeInfo.GetUnicodeCategory(c);

            if (category is UnicodeCategory.Control or UnicodeCategory.Format or UnicodeCategory.PrivateUse
                or UnicodeCategory.LineSeparator or UnicodeCategory.ParagraphSeparator)
                return null;
            if (pendingSpace)
            {
                sb.Append(' ');
                pendingSpace = false;
            }
            sb.Append(value, i, width);
            i += width - 1;
        }
        return sb.Length == 0 || sb.Length > maxLength ? null : sb.ToString();
    }
}
