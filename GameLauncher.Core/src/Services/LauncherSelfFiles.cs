namespace GameLauncher.Core.Services;

/// <summary>
/// Fichiers du launcher lui-même, à ne jamais effacer quand le launcher se trouve dans un dossier
/// qu'on vide (dossier du jeu, dossier de données).
/// </summary>
public static class LauncherSelfFiles
{
    /// <summary>
    /// L'exécutable, ses fichiers de même nom (<c>.old</c>, <c>.failed</c>, <c>.replaced</c>,
    /// téléchargements <c>.download</c>, <c>.pdb</c>, <c>.dll</c>, <c>.json</c>…) et le
    /// <c>launcher.json</c> posé à côté : chemins complets.
    /// </summary>
    public static IReadOnlyCollection<string> Get(string launcherExePath)
    {
        var exe = Path.GetFullPath(launcherExePath);
        var files = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { exe };
        var directory = Path.GetDirectoryName(exe);
        if (directory is null || !Directory.Exists(directory)) return files;

        var baseName = Path.GetFileNameWithoutExtension(exe);
        try
        {
            foreach (var file in Directory.EnumerateFiles(directory, baseName + ".*"))
                files.Add(Path.GetFullPath(file));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
        var config = Path.Combine(directory, "launcher.json");
        if (File.Exists(config)) files.Add(config);
        return files;
    }

    /// <summary>
    /// Vrai si <paramref name="path"/> est <paramref name="directory"/> lui-même ou se trouve dessous
    /// (chemins complets, sans tenir compte de la casse).
    /// </summary>
    public static bool IsInside(string path, string directory)
    {
        var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(directory));
        return string.Equals(full, root, StringComparison.OrdinalIgnoreCase)
            || full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }
}
