using System.Security.Cryptography;
using System.Text;

namespace GameLauncher.Contracts.Security;

/// <summary>
/// Codes d'invitation à usage unique, remis hors connexion par le gestionnaire de serveur.
/// 160 bits sur l'alphabet Base32 : chaque code peut créer un compte Administrateur.
/// </summary>
public static class InvitationCodes
{
    /// <summary>Alphabet Base32 (RFC 4648).</summary>
    private const string Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";

    /// <summary>
    /// 160 random bits split into 5-bit groups give exactly 32 characters (20 bytes × 8 / 5), so no
    /// padding is ever needed.
    /// </summary>
    private const int Length = 32;

    /// <summary>
    /// Nouveau code : 20 octets aléatoires écrits bit à bit en Base32, par groupes de quatre
    /// caractères séparés par « - ».
    /// </summary>
    public static string Generate()
    {
        byte[] bytes   = RandomNumberGenerator.GetBytes(20);
        var    chars   = new char[Length];
        int    buffer  = 0, bits = 0, index = 0;

        foreach (byte value in bytes)
        {
            // The buffer keeps only a few unused bits between bytes (at most 4 before each shift
            // by 8), so the int never overflows even though old high bits stay in it; the mask on
            // the next line discards them.
            buffer = (buffer << 8) | value;
            bits  += 8;
            while (bits >= 5)
            {
                chars[index++] = Alphabet[(buffer >> (bits - 5)) & 31];
                bits -= 5;
            }
        }

        // 32 characters in groups of four give eight groups and seven dashes, 39 characters in
        // all.
        var grouped = new StringBuilder();
        for (int i = 0; i < Length; i++)
        {
            if (i > 0 && i % 4 == 0) grouped.Append('-');
            grouped.Append(chars[i]);
        }
        return grouped.ToString();
    }

    /// <summary>
    /// Ce que l'administrateur a saisi, ramené à sa forme canonique : majuscules, sans espaces ni
    /// tirets — <c>«ab3d-…»</c> est le même code que <c>«AB3D…»</c>. <c>null</c> s'il contient un
    /// caractère hors alphabet ou n'a pas les 32 caractères attendus. Le résultat est la chaîne qui
    /// est ensuite passée à <see cref="SignedMessages.HashInvitationCode"/>.
    /// </summary>
    public static string? Normalize(string typed)
    {
        // The 80-character cap leaves room for a generous number of spaces and dashes around the
        // 32 significant characters while refusing oversized input early.
        if (string.IsNullOrWhiteSpace(typed) || typed.Length > 80) return null;
        var sb = new StringBuilder(Length);
        foreach (char c in typed)
        {
            if (c is ' ' or '-') continue;
            // Lower-case letters map onto the alphabet here; digits 0, 1, 8 and 9 stay invalid and
            // make the whole code rejected.
            char upper = char.ToUpperInvariant(c);
            if (Alphabet.IndexOf(upper) < 0) return null;
            sb.Append(upper);
        }
        // Both too short and too long are refused, so a code with an extra or missing character
        // never reaches the hash.
        return sb.Length == Length ? sb.ToString() : null;
    }
}
