namespace GameLauncher.Core.Services;

/// <summary>Retrouve une installation existante d'un jeu à partir d'un dossier choisi par le joueur.</summary>
public static class GameLocator
{
    /// <summary>
    /// Dossier racine du jeu : <paramref name="folder"/> ou l'un de ses sous-dossiers (jusqu'à
    /// <paramref name="maxDepth"/> niveaux, les moins profonds d'abord) qui contient
    /// <paramref name="executable"/> (chemin relatif du manifest) ; <c>null</c> sinon.
    /// </summary>
    public static string? FindGameRoot(string folder, string executable, int maxDepth)
    {
        var relative = executable.Replace('\\', '/').Replace('/', Path.DirectorySeparatorChar);
        var level = new List<string> { Path.GetFullPath(folder) };
        for (var depth = 0; depth <= maxDepth && level.Count > 0; depth++)
        {
            var next = new List<string>();
            foreach (var directory in level)
            {
                if (File.Exists(Path.Combine(directory, relative)))
                    return directory;
                if (depth == maxDepth) continue;
                try
                {
                    next.AddRange(Directory.EnumerateDirectories(directory).OrderBy(d => d, StringComparer.OrdinalIgnoreCase));
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    // Dossier illisible : ignoré.
                }
            }
            level = next;
        }
        return null;
    }
}
