/*
 * Holds the size limits, content types, identifier formats and time spans that publication code
 * checks against; ManifestCheck uses the manifest, file, object and archive limits and the SHA-256
 * format.
 */
using System.Text.RegularExpressions;

namespace GameLauncher.Contracts.Publishing;

/// <summary>
/// Limites et formats partagés avec le gestionnaire de serveur.
/// </summary>
public static partial class PublishingLimits
{
    public const int ChunkBytes = 4_194_304;
    /// <summary>
    /// Two chunks plus 64 KiB of headroom: 2 × 4,194,304 + 65,536 = 8,454,144 bytes.
    /// </summary>
    public const long MaxUploadRequestBytes = ChunkBytes * 2L + 65_536;
    public const int BatchObjectMaxBytes = 2_097_152;
    public const int MaxObjectsPerBatch = 500;
    public const int MaxFiles = 10_000;
    public const long MaxManifestBytes = 64L * 1024 * 1024;
    public const long MaxObjectBytes = 32L * 1024 * 1024 * 1024;
    public const long MaxArchiveBytes = 128L * 1024 * 1024 * 1024;
    public const string ObjectBatchContentType = "application/vnd.gamelauncher.objects";
    public const string BinaryContentType = "application/octet-stream";

    /// <summary>
    /// Exactly 32 lowercase hexadecimal characters; uppercase is rejected here, unlike in hashes.
    /// </summary>
    [GeneratedRegex(@"\A[0-9a-f]{32}\z")]
    private static partial Regex PublicationIdRegex();

    /// <summary>
    /// Accepts either case; ManifestCheck lowercases hashes before testing them.
    /// </summary>
    [GeneratedRegex(@"\A[0-9a-fA-F]{64}\z")]
    private static partial Regex Sha256Regex();

    public static bool IsValidPublicationId(string? id) => id is not null && PublicationIdRegex().IsMatch(id);
    public static bool IsValidSha256(string? value) => value is not null && Sha256Regex().IsMatch(value);

    public static readonly TimeSpan IdleExpiry = TimeSpan.FromHours(48);
    public static readonly TimeSpan TakeoverAfter = TimeSpan.FromMinutes(30);
}
