using System.Runtime.CompilerServices;
using GameLauncher.Core.Utils;

namespace GameLauncher.Core.SelfUpdate;

/// <summary>
/// Remplacement et retour en arrière du fichier du launcher pendant l'auto-mise à jour.
/// </summary>
/// <remarks>
/// Emplacement cible différent : un fichier déjà présent à l'emplacement cible est déplacé en
/// <c>Launcher.exe.replaced</c> et la nouvelle version vient en <c>Launcher.exe</c>.
/// Emplacement identique = sur place : l'exécutable courant est déplacé en
/// <c>Launcher.exe.old</c> puis la version téléchargée est mise en place. Dans les deux cas, le
/// processus en cours garde ses fichiers mappés : le nouveau exe se charge au prochain démarrage.
/// </remarks>
public static class ExecutableSwapper
{
    /// <summary>
    /// Appended after the version in download file names; the cleanup pattern and the slice that
    /// extracts the version both depend on this exact suffix.
    /// </summary>
    private const string DownloadSuffix = ".download";

    /// <summary>Sauvegarde de l'exécutable courant tant que la mise à jour n'est pas confirmée.</summary>
    public static string GetBackupPath(string exePath) => exePath + ".old";

    /// <summary>Nouvelle version écartée lors d'un retour en arrière.</summary>
    public static string GetFailedPath(string exePath) => exePath + ".failed";

    /// <summary>Fichier déjà présent à l'emplacement cible, mis de côté (voir <see cref="Swap(string, string, string)"/>).</summary>
    public static string GetReplacedPath(string exePath) => exePath + ".replaced";

    /// <summary>
    /// Compares full paths case-insensitively, so relative paths or a difference in letter case
    /// alone do not count as a relocation.
    /// </summary>
    public static bool IsSamePath(string a, string b)
        => string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase);

    /// <summary>Fichier où est téléchargée une version donnée, à côté du launcher.</summary>
    public static string GetDownloadPath(string exePath, Version version)
        => exePath + "." + VersionUtil.Display(version) + DownloadSuffix;

    /// <summary>
    /// Le dossier du launcher doit accepter l'écriture, sinon la mise à jour ne peut pas s'installer :
    /// message clair avant même de promettre quoi que ce soit.
    /// </summary>
    public static void EnsureDirectoryWritable(string exePath)
    {
        // The write probe goes into the launcher's own folder because every later move (.old,
        // .replaced, .download) happens there.
        var dir = Path.GetDirectoryName(Path.GetFullPath(exePath))!;
        // A fresh GUID name with CreateNew means the probe never opens or overwrites an existing
        // file.
        var probe = Path.Combine(dir, $".launcher-write-test-{Guid.NewGuid():N}.tmp");
        try
        {
            // DeleteOnClose removes the probe when the stream is disposed, so a successful check
            // leaves nothing behind.
            using var fs = new FileStream(probe, FileMode.CreateNew, FileAccess.Write, FileShare.None,
                bufferSize: 1, FileOptions.DeleteOnClose);
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
        {
            // Both access and I/O failures are turned into one readable message, and the original
            // exception is kept as the inner one.
            throw new UnauthorizedAccessException(
                $"Le launcher se trouve dans un dossier protégé en écriture :\n{dir}\n\n" +
                "Déplacez GameLauncher.exe dans un dossier personnel (Bureau, Documents, C:\\Games…) " +
                "ou téléchargez la nouvelle version depuis le site du jeu.", ex);
        }
    }

    /// <summary>Variante simple : le launcher est remplacé à sa place (voir <see cref="Swap(string, string, string)"/>).</summary>
    public static string Swap(string exePath, string newExecutable)
        => Swap(exePath, exePath, newExecutable).Backup;

    /// <summary>
    /// Remplace l'exécutable courant par la version téléchargée : l'exécutable courant est déplacé
    /// en sauvegarde et la version téléchargée prend sa place.
    /// </summary>
    /// <param name="currentExe">Launcher actuellement en place (sauvegardé en <c>targetExe.old</c>).</param>
    /// <param name="targetExe">Emplacement du launcher après la mise à jour.</param>
    /// <param name="newExecutable">La version téléchargée et vérifiée.</param>
    /// <returns>Ce qui est en place et ce qu'il faut supprimer ou restaurer par la suite.</returns>
    /// <exception cref="Exception">Échec : tout est ramené dans l'état initial avant de relancer.</exception>
    public static SwapResult Swap(string currentExe, string targetExe, string newExecutable)
    {
        // Checked before anything moves, so a missing download leaves both executables untouched.
        if (!File.Exists(newExecutable))
            throw new FileNotFoundException("Nouvelle version introuvable.", newExecutable);

        // The backup is named after the target and not the current exe, so CleanupLeftovers and
        // Rollback find it next to the launcher's final location.
        var backup = GetBackupPath(targetExe);

        // Une sauvegarde de lancements précédents peut subsister si le fichier était verrouillé
        // par un antivirus au nettoyage : on la retire avant de prendre la place (collision sinon).
        if (File.Exists(backup) && !FileUtil.TryDeleteFile(backup))
            throw new IOException($"Impossible de supprimer l'ancienne sauvegarde du launcher ({backup}).");

        // If the paths differ, a file already at the target must be set aside first, or the last
        // move would fail on an existing file.
        var relocating = !IsSamePath(currentExe, targetExe);
        string? replaced = null;

        // A read-only flag could make the move fail.
        FileUtil.ClearReadOnly(currentExe);
        // The running executable is moved, not copied: the process keeps its mapped image while
        // the path is freed for the new file.
        MoveWithRetry(currentExe, backup);
        try
        {
            // Only reached when relocating; in place, the target is the current exe and it has
            // already moved.
            if (relocating && File.Exists(targetExe))
            {
                replaced = GetReplacedPath(targetExe);
                FileUtil.ClearReadOnly(targetExe);
                // Overwrite lets this step run even if an earlier .replaced is still present.
                MoveWithRetry(targetExe, replaced, overwrite: true);
            }
            // No overwrite here: in every path that reaches this line, the target has just been
            // freed.
            MoveWithRetry(newExecutable, targetExe);
        }
        catch
        {
            // Retour en arrière immédiat : l'ancienne version repart en place pour ce lancement.
            if (replaced is not null && File.Exists(replaced) && !File.Exists(targetExe))
                MoveWithRetry(replaced, targetExe);
            // The order is the reverse of the forward steps. The target is restored first, then
            // the current exe comes back from the backup.
            MoveWithRetry(backup, currentExe);
            throw;
        }
        Log.Info(relocating
            ? $"Launcher remplacé : {currentExe} → {targetExe} (ancienne version : {backup})"
            : $"Launcher remplacé : {targetExe} (ancienne version : {backup})");
        // Everything Rollback needs to undo the swap, including the set-aside file when there was
        // one.
        return new SwapResult(targetExe, currentExe, backup, replaced);
    }

    /// <summary>
    /// Remet l'ancien exécutable en place (nouvelle version écartée en <c>.failed</c>).
    /// Utilisé si le lancement de la nouvelle version échoue.
    /// </summary>
    public static void Rollback(string exePath, string backup)
        => Rollback(new SwapResult(exePath, exePath, backup, ReplacedFile: null));

    /// <summary>
    /// Remet en place l'exécutable du résultat <paramref name="swap"/> : la nouvelle version est
    /// écartée en <c>.failed</c>, le fichier mis de côté à l'emplacement cible est restauré,
    /// l'ancienne version reprend sa place.
    /// </summary>
    public static void Rollback(SwapResult swap)
    {
        // Positional deconstruction follows the record's declaration order: ExecutablePath,
        // OriginalPath, Backup, ReplacedFile.
        var (exePath, originalPath, backup, replaced) = swap;

        // Without a backup there is nothing to restore, so nothing is moved.
        if (!File.Exists(backup))
            throw new FileNotFoundException("Sauvegarde du launcher introuvable.", backup);

        // The new version is moved to .failed first so that the target path is free, and overwrite
        // replaces a .failed left by an earlier attempt.
        if (File.Exists(exePath))
            MoveWithRetry(exePath, GetFailedPath(exePath), overwrite: true);
        if (replaced is not null && File.Exists(replaced))
            MoveWithRetry(replaced, exePath, overwrite: true);
        // Restored last, to the original path. When relocating, this differs from exePath, which
        // has just received the .replaced file back.
        MoveWithRetry(backup, originalPath, overwrite: true);
        Log.Warn($"Mise à jour du launcher annulée : ancienne version restaurée ({originalPath}).");
    }

    /// <summary>
    /// Nettoyage des retraits précédents une fois la version courante confirmée.
    /// Appelé au démarrage : ne supprime <c>.old</c> que si elle est plus ancienne que le launcher
    /// actuel — un échec au lancement suivant doit encore pouvoir restaurer l'ancienne version.
    /// </summary>
    /// <param name="exePath">Emplacement fixe du launcher.</param>
    /// <param name="currentVersion">Version du launcher en cours d'exécution.</param>
    /// <param name="updateConfirmed">
    /// Vrai si la mise à jour a été confirmée comme terminée : les sauvegardes périmées peuvent
    /// alors partir sans dépendre de la lecture de leur version embarquée.
    /// </param>
    public static void CleanupLeftovers(string exePath, Version currentVersion, bool updateConfirmed = false)
    {
        // Cleanup must never stop startup, so every failure is only logged.
        try
        {
            var backup = GetBackupPath(exePath);
            if (File.Exists(backup))
            {
                // If the version cannot be read, the result is null and the backup is kept unless
                // the update was confirmed.
                var backupVersion = TryReadVersion(backup);
                if (updateConfirmed || (backupVersion is not null && backupVersion < currentVersion))
                    TryDeleteQuietly(backup);
                else
                    Log.Warn($"Sauvegarde du launcher conservée ({backup}, version {backupVersion?.ToString() ?? "inconnue"}).");
            }

            // A .failed file is never restored, so it is always deleted.
            TryDeleteQuietly(GetFailedPath(exePath));

            // .replaced : conservé tant qu'il n'est pas confirmé comme une version plus ancienne.
            var replaced = GetReplacedPath(exePath);
            if (File.Exists(replaced))
            {
                var replacedVersion = TryReadVersion(replaced);
                if (updateConfirmed || (replacedVersion is not null && replacedVersion < currentVersion))
                    TryDeleteQuietly(replaced);
            }

            // Téléchargements illisibles ou qui ne sont pas plus récents que la version courante.
            var dir = Path.GetDirectoryName(Path.GetFullPath(exePath))!;
            var prefix = Path.GetFileName(exePath) + ".";
            // Matches "<exe>.<anything>.download". The version is the part between that prefix and
            // the suffix.
            foreach (var file in Directory.EnumerateFiles(dir, Path.GetFileName(exePath) + ".*" + DownloadSuffix))
            {
                var name = Path.GetFileName(file);
                // Example: "Launcher.exe.3.6.28.download" gives "3.6.28". Downloads that cannot be
                // parsed, or are not newer than the running version, are deleted; newer ones are
                // kept so they can be resumed.
                if (!VersionUtil.TryParse(name[prefix.Length..^DownloadSuffix.Length], out var v) || v <= currentVersion)
                    TryDeleteQuietly(file);
            }
        }
        catch (Exception ex)
        {
            Log.Warn($"Nettoyage de la mise à jour du launcher : {ex.Message}");
        }
    }

    /// <summary>Version embarquée dans un exécutable (ProductVersion, puis FileVersion).</summary>
    public static Version? TryReadVersion(string path)
    {
        // Any read error makes the version unknown, so callers keep the file instead of guessing.
        try
        {
            var info = System.Diagnostics.FileVersionInfo.GetVersionInfo(path);
            foreach (var raw in new[] { info.ProductVersion, info.FileVersion })
            {
                if (VersionUtil.TryParse(raw, out var v) && v > new Version(0, 0, 0, 0))
                    return v;
            }
        }
        catch
        {
            // fichier illisible : inconnue
        }
        return null;
    }

    /// <summary>
    /// Moves can briefly fail while a file is locked. This tries up to five times, waiting 250,
    /// 500, 750 then 1000 ms; on the fifth failure the exception goes to the caller.
    /// </summary>
    private static void MoveWithRetry(string source, string destination, bool overwrite = false)
    {
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                File.Move(source, destination, overwrite);
                return;
            }
            catch (IOException) when (attempt < 5)
            {
                Thread.Sleep(250 * attempt);
            }
            catch (UnauthorizedAccessException) when (attempt < 5)
            {
                Thread.Sleep(250 * attempt);
            }
        }
    }

    /// <summary>
    /// Errors are ignored, and the file stays until the next startup tries again.
    /// </summary>
    private static void TryDeleteQuietly(string path)
    {
        try
        {
            if (!File.Exists(path))
                return;
            FileUtil.ClearReadOnly(path);
            File.Delete(path);
            Log.Info($"Supprimé : {path}");
        }
        catch
        {
            // sera retenté au lancement suivant
        }
    }

    /// <summary>
    /// Résultat d'un remplacement : ce qui est maintenant en place, ce qu'il faut supprimer (ou
    /// restaurer) si la nouvelle version ne démarre pas.
    /// </summary>
    public sealed record SwapResult(
        string ExecutablePath,
        string OriginalPath,
        string Backup,
        string? ReplacedFile);
}
