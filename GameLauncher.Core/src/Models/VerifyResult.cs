/*
 * Outcome of checking files against a manifest; valid only when no file is missing or corrupted.
 */
namespace GameLauncher.Core.Models;

public sealed record VerifyResult(
    int TotalFiles,
    int ValidFiles,
    IReadOnlyList<ManifestFile> MissingFiles,
    IReadOnlyList<ManifestFile> CorruptedFiles)
{
    public bool IsValid => MissingFiles.Count == 0 && CorruptedFiles.Count == 0;

    public IReadOnlyList<ManifestFile> BadFiles =>
        MissingFiles.Concat(CorruptedFiles).ToList();

    /// <summary>
    /// Sums the manifest sizes of both lists.
    /// </summary>
    public long BadBytes => MissingFiles.Sum(f => f.Size) + CorruptedFiles.Sum(f => f.Size);
}
