using System.Buffers.Binary;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace GameLauncher.Contracts.Feedback;

/// <summary>
/// Preuve de travail demandée avant l'envoi d'une demande d'aide.
///
/// Un défi frais est délivré avant chaque soumission ; le launcher cherche une solution
/// numérique qui atteint au moins la difficulté demandée en bits nuls de tête. Ce
/// mécanisme n'a pas vocation à résister à un attaquant motivé : il évite qu'un script
/// interroge l'API en boucle.
/// </summary>
public static partial class FeedbackProof
{
    /// <summary>
    /// Verify itself does not enforce MinDifficulty. A difficulty at or below zero accepts any
    /// well-formed number.
    /// </summary>
    public const int MinDifficulty = 8;
    public const int MaxDifficulty = 26;
    /// <summary>
    /// ulong.MaxValue has 20 digits, so this length check rejects oversized input before parsing is
    /// attempted.
    /// </summary>
    public const int MaxSolutionLength = 20;

    private static readonly byte[] Domain =
        Encoding.ASCII.GetBytes("GameLauncher/Feedback/Proof/v1\n");

    /// <summary>Vrai si la solution satisfait le défi ; la forme de la solution est d'abord bornée.</summary>
    public static bool Verify(ReadOnlySpan<byte> nonce, int difficulty, string? solution)
    {
        // Null, empty and over-long solutions are rejected before any parsing or hashing.
        if (solution is null || solution.Length == 0 || solution.Length > MaxSolutionLength)
            return false;
        // Allows only ASCII digits. Signs, spaces, and non-ASCII digits that char.IsDigit would
        // accept are all refused. Leading zeros pass, so "007" and "7" check the same value.
        if (!solution.All(char.IsAsciiDigit))
            return false;
        // Twenty digits can still exceed ulong.MaxValue, for example "99999999999999999999".
        // TryParse rejects that overflow.
        if (!ulong.TryParse(solution, NumberStyles.None, CultureInfo.InvariantCulture, out var value))
            return false;
        return LeadingZeroBits(nonce, value) >= difficulty;
    }

    /// <summary>
    /// Solution d'un défi. Le point de départ est aléatoire sur l'entier positif, puis les
    /// valeurs se suivent : sans cela, chaque envoi retomberait sur « 0 ».
    /// </summary>
    public static string Solve(ReadOnlySpan<byte> nonce, int difficulty, CancellationToken ct = default)
    {
        // The upper bound limits the expected search to about 2^26 hashes. Below MinDifficulty
        // only negatives are refused, so 0 returns the first candidate.
        if (difficulty is < 0 or > MaxDifficulty)
            throw new ArgumentOutOfRangeException(nameof(difficulty));

        // Shifting right by one leaves a 63-bit start. Adding offsets then cannot wrap past
        // ulong.MaxValue within any feasible search.
        ulong start = BinaryPrimitives.ReadUInt64BigEndian(RandomNumberGenerator.GetBytes(8)) >> 1;
        for (ulong offset = 0; ; offset++)
        {
            // The token is checked once every 65 536 candidates, which keeps the check off the hot
            // path.
            if ((offset & 0xFFFF) == 0) ct.ThrowIfCancellationRequested();
            ulong candidate = start + offset;
            if (LeadingZeroBits(nonce, candidate) >= difficulty)
                return candidate.ToString(CultureInfo.InvariantCulture);
        }
    }
}
