/*
 * Immutable record holding one listed file or folder with its size, file count and last change
 * time.
 */
namespace GameLauncher.Contracts.Files;

/// <summary>entrée d'un dossier sensible exposé par l'agent.</summary>
public sealed record ServerFileEntry
{
    public string Name { get; init; } = "";
    public bool IsDirectory { get; init; }
    public long Size { get; init; }
    public long FileCount { get; init; }
    public DateTimeOffset Modified { get; init; }
    /// <summary>
    /// Starts as unknown when no value is set.
    /// </summary>
    public string Status { get; init; } = "unknown";
    public string? Reason { get; init; }
}
