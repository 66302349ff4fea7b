namespace GameLauncher.Core.Models;

/// <param name="LockedFiles">Chemins relatifs demeurés verrouillés malgré les nouvelles tentatives.</param>
/// <param name="LauncherFilesKept">Nombre de fichiers appartenant au launcher laissés en place.</param>
public sealed record UninstallResult(
    int DeletedFiles,
    int RemainingFiles,
    bool FolderRemoved)
{
    /// <summary>
    /// Initialized to an empty array so callers can enumerate it without a null check.
    /// </summary>
    public IReadOnlyList<string> LockedFiles { get; init; } = Array.Empty<string>();
    public int LauncherFilesKept { get; init; }
}
