namespace GameLauncher.Contracts.Security;

/// <summary>
/// Base64 « URL » (RFC 4648 § 5) sans remplissage : nonces des requêtes signées et des défis de
/// demande d'aide, jetons.
/// </summary>
public static class Base64Url
{
    public static string Encode(ReadOnlySpan<byte> data)
        => Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>Décode un texte avec ou sans remplissage ; faux (et tableau vide) s'il est invalide.</summary>
    public static bool TryDecode(string? text, out byte[] bytes)
    {
        bytes = Array.Empty<byte>();
        if (text is null || text.IndexOfAny(['+', '/']) >= 0)
            return false;
        var unpadded = text.TrimEnd('=');
        // Le remplissage, s'il est présent, doit être exactement celui attendu.
        if (unpadded.Length % 4 == 1
            || (text.Length != unpadded.Length && (text.Length % 4 != 0 || text.Length - unpadded.Length > 2)))
            return false;
        var standard = unpadded.Replace('-', '+').Replace('_', '/');
        standard += new string('=', (4 - standard.Length % 4) % 4);
        var buffer = new byte[standard.Length / 4 * 3];
        if (!Convert.TryFromBase64String(standard, buffer, out int written))
            return false;
        bytes = buffer[..written];
        return true;
    }
}
