namespace GameLauncher.Contracts.Publishing;

/// <summary>
/// Résumé technique d'un manifeste vérifié.
/// </summary>
public sealed record ManifestSummary(
    string GameId, string Version,
    string Executable,
    string ArchiveName, long ArchiveSize, string ArchiveSha256,
    IReadOnlyDictionary<string, long> Objects,
    int FileCount, long TotalSize,
    string? NotesTitle);
