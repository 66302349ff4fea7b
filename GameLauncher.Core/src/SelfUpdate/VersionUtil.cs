namespace GameLauncher.Core.SelfUpdate;

/// <summary>
/// Lecture des versions publiées pour les mises à jour : elles apparaissent soit au format
/// <c>3.6.27</c> (descripteurs), soit au format <c>v3.6.28.1</c> (zips du site), parfois avec un
/// suffixe non numérique, rien à la suite ou moins de composantes.
/// </summary>
public static class VersionUtil
{
    /// <summary>Lit une version ; les composantes absentes valent 0.</summary>
    public static bool TryParse(string? text, out Version version)
    {
        // On failure, version is 0.0.0.
        version = new Version(0, 0, 0);
        if (string.IsNullOrWhiteSpace(text))
            return false;

        var s = text.Trim().TrimStart('v', 'V');
        // A pre-release or build suffix is cut off: "3.6.28-beta" reads as 3.6.28.
        var cut = s.IndexOfAny(new[] { '-', '+', ' ' });
        if (cut >= 0)
            s = s[..cut];

        if (!Version.TryParse(s, out var parsed))
            return false;

        version = new Version(parsed.Major, parsed.Minor, Math.Max(0, parsed.Build), Math.Max(0, parsed.Revision));
        return true;
    }

    /// <inheritdoc cref="TryParse(string?, out Version)"/>
    public static Version Parse(string? text)
        => TryParse(text, out var v) ? v : throw new FormatException($"Version illisible : « {text} »");

    /// <summary>Forme d'affichage : <c>3.6.27</c>, ou <c>3.6.28.1</c> s'il y a une révision.</summary>
    public static string Display(Version v)
        => v.Revision > 0 ? v.ToString(4) : v.ToString(3);
}
