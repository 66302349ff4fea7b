/*
 * Defines the messages exchanged while publishing a game version: the start request, the resumable
 * state, chunk and commit results, and a binary format for batches of content objects.
 * ObjectBatch.Write packs each (hex hash, content) pair into a single buffer. Read splits such a
 * buffer back into hash and content pairs, throwing on truncated entries, out-of-range sizes, or
 * more entries than the caller allows.
 */
using System.Buffers.Binary;

namespace GameLauncher.Contracts.Publishing;

/// <summary>Démarrage d'une publication (POST /publications).</summary>
public sealed record PublicationStartRequest
{
    public string Version { get; init; } = "";
    public string ManifestSha256 { get; init; } = "";
    public long ManifestSize { get; init; }
}

/// <summary>État d'une publication (GET /publications/{id}) — pour reprendre.</summary>
public sealed record PublicationState
{
    public string PublicationId { get; init; } = "";
    public string GameId { get; init; } = "";
    public string Version { get; init; } = "";
    public string PublishedVersion { get; init; } = "";
    public bool Resumed { get; init; }
    public long ManifestSize { get; init; }
    public long ManifestReceived { get; init; }
    public bool ManifestAccepted { get; init; }
    public int ObjectCount { get; init; }
    public int ObjectsOnServer { get; init; }
    public List<string> PendingObjects { get; init; } = new();
    public Dictionary<string, long> PartialObjects { get; init; } = new(); // hash → octets reçus
    public string ArchiveName { get; init; } = "";
    public long ArchiveSize { get; init; }
    public long ArchiveReceived { get; init; }
    public bool ArchiveComplete { get; init; }
    public DateTimeOffset ExpiresAt { get; init; }
}

/// <summary>Résultat d'un envoi de morceau.</summary>
public sealed record ChunkResult
{
    public long Received { get; init; }
    public bool Complete { get; init; }
}

/// <summary>Résultat final du commit (POST /publications/{id}/commit).</summary>
public sealed record PublicationResult
{
    public string GameId { get; init; } = "";
    public string Version { get; init; } = "";
    public string PreviousVersion { get; init; } = "";
    public string ManifestSha256 { get; init; } = "";
    public int ObjectsAdded { get; init; }
    public bool ArchiveAdded { get; init; }
}

/// <summary>
/// Format de lot d'objets (POST /objects/batch).
/// Répété : [sha256 du contenu (32 octets)][taille u64 big-endian][contenu].
/// </summary>
public static class ObjectBatch
{
    public const int HeaderBytes = 32 + 8;

    public static byte[] Write(IReadOnlyList<(string Hash, byte[] Content)> objects)
    {
        // Each entry takes 40 header bytes plus its content, summed as long; for example, objects
        // of 10 and 0 bytes give 50 + 40 = 90 bytes.
        var total = objects.Sum(o => HeaderBytes + (long)o.Content.Length);
        var body = new byte[total];
        var pos = 0;
        foreach (var (hash, content) in objects)
        {
            // The hash has to decode to 32 bytes, meaning 64 hex characters, to fill the slot that
            // comes before the size.
            Convert.FromHexString(hash).CopyTo(body, pos);
            // The length is written as a signed big-endian 64-bit value, which Read parses back
            // with the matching call.
            BinaryPrimitives.WriteInt64BigEndian(body.AsSpan(pos + 32, 8), content.Length);
            content.CopyTo(body, pos + HeaderBytes);
            pos += HeaderBytes + content.Length;
        }
        return body;
    }

    /// <param name="maxObjects">Borne les lots malveillants annoncés trop grands.</param>
    public static List<(string Hash, ReadOnlyMemory<byte> Content)> Read(ReadOnlyMemory<byte> body, int maxObjects)
    {
        var result = new List<(string, ReadOnlyMemory<byte>)>();
        var pos = 0;
        while (pos < body.Length)
        {
            // The limit is checked before each entry is parsed, so a body holding exactly
            // maxObjects entries is accepted and one more entry throws. A maxObjects of 0 rejects
            // any non-empty body.
            if (result.Count >= maxObjects)
            {
                throw new InvalidDataException($"Lot trop grand ({maxObjects} objets au plus).");
            }
            if (body.Length - pos < HeaderBytes)
            {
                throw new InvalidDataException("Lot d'objets tronqué.");
            }
            var span = body.Span;
            // Hashes always come back as lowercase hex, whatever case the writer used.
            var hash = Convert.ToHexString(span.Slice(pos, 32)).ToLowerInvariant();
            var size = BinaryPrimitives.ReadInt64BigEndian(span.Slice(pos + 32, 8));
            // Bounding size by the bytes left after the header keeps the int casts below in range.
            // For example, in a 100-byte body at pos 0, size may be at most 60.
            if (size < 0 || size > body.Length - pos - HeaderBytes)
            {
                throw new InvalidDataException("Lot d'objets tronqué.");
            }
            // Each content is a slice of the body, so it shares the body's memory.
            result.Add((hash, body.Slice(pos + HeaderBytes, (int)size)));
            pos += HeaderBytes + (int)size;
        }
        return result;
    }
}
