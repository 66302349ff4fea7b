namespace GameLauncher.Core.Utils;

/// <summary>Bilan du vidage d'un dossier (<see cref="FileUtil.DeleteDirectoryContents"/>).</summary>
/// <param name="DeletedFiles">Fichiers supprimés.</param>
/// <param name="LockedFiles">Chemins complets des fichiers qui n'ont pas pu être supprimés.</param>
/// <param name="KeptFiles">Fichiers conservés à la demande (fichiers du launcher).</param>
/// <param name="FolderRemoved">Le dossier lui-même a disparu.</param>
public sealed record DirectoryDeletion(
    int DeletedFiles,
    IReadOnlyList<string> LockedFiles,
    int KeptFiles,
    bool FolderRemoved);
