using System.IO;
using System.Security.Cryptography;
using System.Threading;

namespace GameLauncher.Core.Services;

/// <summary>
/// Hachage SHA256 des fichiers. Lecture en flux asynchrone avec un buffer de 1 Mio
/// pour ne pas saturer la mémoire vive sur les gros fichiers.
/// </summary>
public static class FileHasher
{
    private const int BufferSize = 1024 * 1024;

    /// <summary>
    /// Calcule l'empreinte SHA256 (hexadécimal minuscule) d'un fichier lu séquentiellement ;
    /// <paramref name="onBytesRead"/> reçoit le nombre d'octets lus à chaque bloc.
    /// </summary>
    public static async Task<string> ComputeSha256Async(string path, Action<long>? onBytesRead = null, CancellationToken ct = default)
    {
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
            FileShare.Read, BufferSize, FileOptions.SequentialScan | FileOptions.Asynchronous);
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        // The rented array may be larger than BufferSize; reads are capped at BufferSize and only
        // read bytes are hashed.
        byte[] buffer = System.Buffers.ArrayPool<byte>.Shared.Rent(BufferSize);
        try
        {
            int read;
            while ((read = await stream.ReadAsync(buffer.AsMemory(0, BufferSize), ct).ConfigureAwait(false)) > 0)
            {
                hash.AppendData(buffer, 0, read);
                // The callback receives the size of each block, not a running total.
                onBytesRead?.Invoke(read);
            }
        }
        finally
        {
            System.Buffers.ArrayPool<byte>.Shared.Return(buffer);
        }
        // Always 64 lowercase hex characters.
        return Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();
    }

    /// <summary>
    /// Case is ignored, so this also matches hashes written in uppercase hex.
    /// </summary>
    public static bool HashEquals(string a, string b) =>
        string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
}
