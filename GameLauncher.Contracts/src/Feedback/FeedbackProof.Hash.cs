/*
 * Counts the leading zero bits of a SHA-256 hash over Domain, the nonce and an 8-byte big-endian
 * solution.
 */
using System.Buffers.Binary;
using System.Numerics;
using System.Security.Cryptography;

namespace GameLauncher.Contracts.Feedback;

public static partial class FeedbackProof
{
    /// <summary>
    /// Bits nuls de tête de SHA-256(Domain ‖ nonce ‖ solution), la solution étant écrite sur
    /// 8 octets gros-boutistes.
    /// </summary>
    private static int LeadingZeroBits(ReadOnlySpan<byte> nonce, ulong solution)
    {
        int length = Domain.Length + nonce.Length + sizeof(ulong);
        // Inputs up to 512 bytes go on the stack, and longer ones on the heap.
        Span<byte> input = length <= 512 ? stackalloc byte[length] : new byte[length];
        Domain.CopyTo(input);
        nonce.CopyTo(input[Domain.Length..]);
        BinaryPrimitives.WriteUInt64BigEndian(input[(Domain.Length + nonce.Length)..], solution);

        Span<byte> hash = stackalloc byte[32];
        SHA256.HashData(input, hash);
        int bits = 0;
        foreach (byte b in hash)
        {
            if (b != 0)
                return bits + BitOperations.LeadingZeroCount((uint)b) - 24;
            bits += 8;
        }
        return bits;
    }
}
