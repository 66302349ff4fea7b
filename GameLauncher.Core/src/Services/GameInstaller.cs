/*
 * Installs a game from a manifest in four stages: it downloads one archive, checks its SHA-256,
 * extracts it, then checks each listed file or fetches the ones that fail. Updates, repairs and
 * uninstalls work from the same manifest. An InstallState, loaded and saved through
 * InstallStateStore, holds per-file records of size, last-write ticks and hash. VerifyAsync and
 * DownloadFilesAsync write those records, and later cached verifications trust them. RepairAsync
 * chooses between InstallAsync and UpdateAsync by how many bytes are already on disk. Temporary
 * data lives in "downloads" and "staging" under the metadata folder, and CleanupTemporaryFiles
 * removes it after an install or a successful update.
 */
using GameLauncher.Core.Models;
using GameLauncher.Core.Utils;
using System.Collections.Concurrent;
using System.IO.Compression;

namespace GameLauncher.Core.Services;

/// <summary>
/// Installe, met à jour, vérifie et désinstalle un jeu à partir d'un manifeste.
/// </summary>
public sealed class GameInstaller
{
    /// <summary>
    /// Attempt limit handed to Retry.RunAsync for the full archive and for each downloaded object;
    /// a hash mismatch inside an attempt throws so the failure reaches Retry.RunAsync.
    /// </summary>
    private const int MaxAttempts = 4;

    /// <summary>
    /// One downloader is shared by the archive download and every object download, and several
    /// object downloads use it at once.
    /// </summary>
    private readonly HttpDownloader _http;

    /// <summary>Nombre de fichiers téléchargés en parallèle (objets distants).</summary>
    public int MaxParallelDownloads { get; set; } = 4;

    /// <summary>Vérifier l'intégrité de tous les fichiers après une installation.</summary>
    public bool VerifyAfterInstall { get; set; } = true;

    /// <summary>Nombre de fichiers hashés en parallèle par la vérification (utile en NVMe/SSD).</summary>
    public int HashParallelism { get; set; } = Math.Clamp(Environment.ProcessorCount / 2, 1, 4);

    public GameInstaller(HttpDownloader http) => _http = http;

    /// <summary>Télécharge et installe l'archive complète du jeu.</summary>
    public async Task<InstallState> InstallAsync(GameManifest manifest, string installDir,
        IProgress<OperationProgress>? progress, CancellationToken ct)
    {
        // Normalising to a full path first makes every later Combine, ResolveSafe call and state
        // file refer to the same absolute folder.
        installDir = Path.GetFullPath(installDir);
        Log.Info($"Installation de la version {manifest.Version} dans {installDir}");

        Directory.CreateDirectory(installDir);
        var metaDir = InstallStateStore.GetMetaDirectory(installDir);
        Directory.CreateDirectory(metaDir);
        FileUtil.TryHide(metaDir);
        // Read before anything is written, so the earlier install date is kept and the earlier
        // file list can be used to remove obsolete files at the end; it may be null when there was
        // no earlier state.
        var previous = InstallStateStore.Load(installDir);

        // Step numbering shown to the user: 1 download, 2 archive hash, 3 extraction, 4 file
        // verification; without verification there are three steps and the missing-file download
        // reuses step 3.
        var steps = VerifyAfterInstall ? 4 : 3;

        // 1) Téléchargement de l'archive complète.
        // Un seul téléchargement par empreinte : on retire d'abord les archives
        // partielles d'une tentative interrompue.
        var downloadDir = Path.Combine(metaDir, "downloads");
        Directory.CreateDirectory(downloadDir);
        // The name is the first 16 characters of the expected archive hash, lower-cased, plus
        // ".zip.part". Every other file in downloads is removed, while a file with exactly this
        // name is left where it is.
        var zipPath = Path.Combine(downloadDir, manifest.Archive.Sha256[..16].ToLowerInvariant() + ".zip.part");
        foreach (var stale in Directory.EnumerateFiles(downloadDir).Where(f => !string.Equals(f, zipPath, PathHelper.PathComparison)))
            FileUtil.TryDeleteFile(stale);

        var download = new ByteProgressTracker("Téléchargement du jeu", manifest.Archive.Size, progress, 1, steps);
        // Holds the last byte position the downloader reported. The callback adds only the
        // difference, so positions 1,000 then 4,000 add 1,000 and then 3,000 to the tracker.
        long last = 0;
        await Retry.RunAsync(async _ =>
        {
            await _http.DownloadToFileAsync(manifest.ResolveArchiveUri(), zipPath, manifest.Archive.Size,
                pos => { download.Add(pos - last); last = pos; }, true, ct).ConfigureAwait(false);

            // A fresh tracker is built for each attempt, so a retried hash pass restarts step 2
            // from zero instead of adding to the previous count.
            var check = new ByteProgressTracker("Vérification de l'archive", manifest.Archive.Size, progress, 2, steps);
            var hash = await FileHasher.ComputeSha256Async(zipPath, n => check.Add(n), ct).ConfigureAwait(false);
            if (!FileHasher.HashEquals(hash, manifest.Archive.Sha256))
            {
                // The bad file is deleted and the bytes already counted are taken back from the
                // download progress before throwing, so the next attempt neither keeps the bad
                // bytes nor pushes step 1 past the archive size.
                File.Delete(zipPath);
                download.Add(-last); last = 0;
                throw new InvalidDataException("L'archive téléchargée est corrompue (empreinte SHA-256 différente).");
            }
        }, MaxAttempts, ct, "archive").ConfigureAwait(false);

        // 2) Extraction, sur un thread de fond (la boucle UI doit rester fluide).
        await Task.Run(() => ExtractArchive(zipPath, installDir, progress, 3, steps, ct), ct).ConfigureAwait(false);
        // The archive is deleted only after extraction returns; if extraction throws, it stays in
        // downloads.
        FileUtil.TryDeleteFile(zipPath);

        var state = new InstallState
        {
            Version = manifest.Version,
            Executable = manifest.Executable,
            InstalledAt = previous?.InstalledAt ?? DateTimeOffset.Now,
            UpdatedAt = DateTimeOffset.Now
        };

        // 3) Vérification : chaque fichier doit avoir l'empreinte attendue.
        if (VerifyAfterInstall)
        {
            // The cache is not used because the files were just rewritten by extraction. Files
            // that hash correctly get fresh records in state.Files.
            var verify = await VerifyAsync(manifest, installDir, state, useCache: false, progress, ct, 4, steps,
                "Vérification des fichiers").ConfigureAwait(false);
            if (!verify.IsValid)
            {
                Log.Warn($"{verify.BadFiles.Count} fichier(s) invalide(s) après extraction, téléchargement individuel.");
                // Only the files that failed verification are fetched one by one as objects, still
                // under step 4, instead of downloading the whole archive again.
                await DownloadFilesAsync(manifest, installDir, verify.BadFiles, state, progress, ct, 4, steps,
                    "Réparation des fichiers").ConfigureAwait(false);
            }
        }
        else
        {
            // Without verification, a file is accepted on size alone. Its record holds its current
            // size and write time together with the manifest hash, so a later cached verification
            // counts it as valid without hashing it. Missing files and files of another size are
            // downloaded individually.
            var missing = new List<ManifestFile>();
            foreach (var file in manifest.Files)
            {
                var fileInfo = new FileInfo(PathHelper.ResolveSafe(installDir, file.Path));
                if (fileInfo.Exists && fileInfo.Length == file.Size)
                    state.Files[file.Path] = new FileRecord(fileInfo.Length, fileInfo.LastWriteTimeUtc.Ticks, file.Sha256);
                else
                    missing.Add(file);
            }

            await DownloadFilesAsync(manifest, installDir, missing, state, progress, ct, 3, steps, "Téléchargement des fichiers manquants").ConfigureAwait(false);
        }

        // Paths the earlier state knew but the new manifest no longer lists are deleted once the
        // new files are in place.
        if (previous != null)
            RemoveObsoleteFiles(installDir, previous.Files.Keys, manifest, state);

        // There is no try/finally here, so an exception earlier in this method leaves the previous
        // state file untouched; the state is saved only once everything above succeeded.
        InstallStateStore.Save(installDir, state);
        CleanupTemporaryFiles(installDir);
        Log.Info($"Installation terminée ({manifest.Files.Count} fichiers).");
        return state;
    }

    // ===================================================================
    //  Extraction de l'archive (filesystem-first)
    // ===================================================================

    /// <summary>
    /// Extrait l'archive dans le dossier du jeu, en écrasant les fichiers
    /// existants : aucun fichier d'un jeu de plusieurs Go n'est recopié.
    /// </summary>
    private static void ExtractArchive(string zipPath, string installDir,
        IProgress<OperationProgress>? progress, int step, int steps, CancellationToken ct)
    {
        using var archive = ZipFile.OpenRead(zipPath);
        // Entries with an empty Name are directory entries. Only file entries count toward the
        // byte total and item total of the progress tracker.
        var entries = archive.Entries.Where(e => !string.IsNullOrEmpty(e.Name)).ToList();
        var tracker = new ByteProgressTracker("Extraction des fichiers",
            entries.Sum(e => e.Length), progress, step, steps) { ItemsTotal = entries.Count };

        // One 64 KiB buffer is reused for every entry; extraction runs on a single thread, so
        // sharing it needs no locking.
        var buffer = new byte[64 * 1024];
        foreach (var entry in archive.Entries)
        {
            ct.ThrowIfCancellationRequested();
            // Backslashes are normalised so that entries written with Windows separators still
            // match the reserved-prefix test and the directory test below.
            var entryPath = entry.FullName.Replace('\\', '/');
            // Métadonnées réservées – jamais extraites.
            if (entryPath.StartsWith(".launcher/", StringComparison.OrdinalIgnoreCase))
                continue;

            // A directory entry only creates its folder. An entry that trims to an empty string,
            // such as a lone "/", creates nothing.
            if (string.IsNullOrEmpty(entry.Name))
            {
                var dir = entryPath.TrimEnd('/');
                if (dir.Length > 0)
                    Directory.CreateDirectory(PathHelper.ResolveSafe(installDir, dir));
                continue;
            }

            // ResolveSafe maps the entry path under installDir, as it does for every path this
            // class builds from manifest or archive data.
            var target = PathHelper.ResolveSafe(installDir, entryPath);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            // FileMode.Create below truncates an existing file. Opening a read-only file for
            // writing fails, so the attribute is cleared first.
            if (File.Exists(target))
                FileUtil.ClearReadOnly(target);

            using var input = entry.Open();
            using var output = new FileStream(target, FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024);
            int read;
            while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
            {
                // Cancellation is checked per 64 KiB chunk so that a single multi-gigabyte entry
                // can still be interrupted; the partly written file is left as is.
                ct.ThrowIfCancellationRequested();
                output.Write(buffer, 0, read);
                tracker.Add(read);
            }

            tracker.ItemDone();
        }

        tracker.Complete();
    }

    // ===================================================================
    //  Mise à jour / Réparation
    // ===================================================================

    public async Task<InstallState> UpdateAsync(GameManifest manifest, string installDir,
        IProgress<OperationProgress>? progress, CancellationToken ct, bool fullVerify = false)
    {
        installDir = Path.GetFullPath(installDir);
        Log.Info($"{(fullVerify ? "Réparation" : "Mise à jour")} vers la version {manifest.Version} dans {installDir}");
        Directory.CreateDirectory(installDir);

        // With no saved state, the record set and the version are empty. No cached record can then
        // match, so every present file of the right size is hashed.
        var state = InstallStateStore.Load(installDir) ?? new InstallState { Version = "", Executable = manifest.Executable };
        // Snapshot of the known paths, taken before VerifyAsync and DownloadFilesAsync edit
        // state.Files. RemoveObsoleteFiles compares it with the new manifest.
        var oldPaths = state.Files.Keys.ToList();

        var success = false;
        try
        {
            // A normal update trusts cached records whose size and write time still match. A
            // repair (fullVerify) passes useCache false and hashes every present file of the right
            // size.
            var verify = await VerifyAsync(manifest, installDir, state, !fullVerify, progress, ct, 1, 2, "Analyse des fichiers").ConfigureAwait(false);
            Log.Info($"Analyse : {verify.ValidFiles} à jour, {verify.MissingFiles.Count} manquant(s), {verify.CorruptedFiles.Count} différent(s) ({Format.Bytes(verify.BadBytes)} à télécharger).");

            await DownloadFilesAsync(manifest, installDir, verify.BadFiles, state, progress, ct, 2, 2).ConfigureAwait(false);
            RemoveObsoleteFiles(installDir, oldPaths, manifest, state);

            state.Version = manifest.Version;
            state.Executable = manifest.Executable;
            state.UpdatedAt = DateTimeOffset.Now;
            // success is set only after the version fields are updated. A cancelled or failed run
            // therefore saves its partial file records under the old version, and the staging
            // folder is kept.
            success = true;
        }
        finally
        {
            // Sauvegarde même en cas d'annulation : les fichiers déjà téléchargés
            // sont enregistrés et seront reconnus à la prochaine tentative.
            try { InstallStateStore.Save(installDir, state); }
            catch (Exception ex) { Log.Error("Sauvegarde de l'état impossible", ex); }
            if (success) CleanupTemporaryFiles(installDir);
        }

        return state;
    }

    /// <summary>
    /// Réparation manuelle : si au moins la moitié du jeu est présente, vérifie
    /// tous les fichiers (sans cache) et retélécharge ce qui ne correspond pas ;
    /// sinon, réinstalle l'archive complète.
    /// </summary>
    public Task<InstallState> RepairAsync(GameManifest manifest, string installDir,
        IProgress<OperationProgress>? progress, CancellationToken ct)
    {
        // Counts the bytes of manifest files that exist with the expected size, without hashing
        // them, as a quick measure of how much of the game is on disk.
        long presentBytes = 0;
        if (Directory.Exists(installDir))
        {
            foreach (var file in manifest.Files)
            {
                var info = new FileInfo(PathHelper.ResolveSafe(installDir, file.Path));
                if (info.Exists && info.Length == file.Size)
                    presentBytes += file.Size;
            }
        }

        // Example: with TotalSize 10,000 and 6,000 bytes present, 6,000 >= 5,000, so it runs a
        // full-verify update; with 4,000 bytes present it reinstalls from the archive.
        return presentBytes >= manifest.TotalSize / 2
            ? UpdateAsync(manifest, installDir, progress, ct, fullVerify: true)
            : InstallAsync(manifest, installDir, progress, ct);
    }

    // ===================================================================
    //  Vérification
    // ===================================================================

    public async Task<VerifyResult> VerifyAsync(GameManifest manifest, string installDir, InstallState state,
        bool useCache, IProgress<OperationProgress>? progress, CancellationToken ct,
        int step = 0, int stepCount = 0, string title = "Vérification des fichiers")
    {
        // Concurrent bags are used because the hashing phase adds to them from several tasks.
        // valid counts only cache hits; the hashing phase keeps its own counter.
        var missing = new ConcurrentBag<ManifestFile>();
        var corrupted = new ConcurrentBag<ManifestFile>();
        var toHash = new List<(ManifestFile File, string Path)>();
        int valid = 0;

        progress?.Report(new OperationProgress(title, "Analyse…", 0, true, step, stepCount));

        // 1) Passage rapide : taille + date de modification + cache de hashs.
        foreach (var file in manifest.Files)
        {
            ct.ThrowIfCancellationRequested();
            var local = PathHelper.ResolveSafe(installDir, file.Path);
            var info = new FileInfo(local);

            // A missing file or a size mismatch is settled without reading the file. Its record is
            // dropped so that no later cached check can vouch for it.
            if (!info.Exists) { missing.Add(file); state.Files.Remove(file.Path); continue; }
            if (info.Length != file.Size) { corrupted.Add(file); state.Files.Remove(file.Path); continue; }

            // A cache hit needs the record's size and last-write ticks to equal the file's. The
            // stored hash is still compared with the manifest, so if the manifest changes a file's
            // hash, the file is marked corrupted even when it was never touched.
            if (useCache && state.Files.TryGetValue(file.Path, out var record)
                && record.Size == info.Length && record.LastWriteUtcTicks == info.LastWriteTimeUtc.Ticks)
            {
                if (FileHasher.HashEquals(record.Sha256, file.Sha256)) valid++;
                else corrupted.Add(file);
                continue;
            }

            // Everything else, including files with no record or a changed write time, is hashed
            // in phase 2.
            toHash.Add((file, local));
        }

        // 2) Hash des fichiers non vérifiés par le cache (I/O bornée).
        var tracker = new ByteProgressTracker(title, toHash.Sum(x => x.File.Size), progress, step, stepCount)
        {
            ItemsTotal = toHash.Count
        };

        // Records are gathered here and copied into state.Files after the loop, so state.Files is
        // never changed from inside the parallel tasks.
        var records = new ConcurrentDictionary<string, FileRecord>(StringComparer.OrdinalIgnoreCase);
        int hashedValid = 0;

        // At most HashParallelism files are hashed at once, and at least one even when the
        // property is 0 or negative; ct stops the loop.
        await Parallel.ForEachAsync(toHash,
            new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, HashParallelism), CancellationToken = ct },
            async (item, token) =>
            {
                string hash;
                // An IOException while reading, such as a locked file, marks that file corrupted
                // instead of failing the whole check.
                try { hash = await FileHasher.ComputeSha256Async(item.Path, n => tracker.Add(n), token).ConfigureAwait(false); }
                catch (IOException ex)
                {
                    Log.Warn($"Lecture impossible de {item.File.Path} : {ex.Message}");
                    corrupted.Add(item.File);
                    tracker.ItemDone();
                    return;
                }

                // File info is read after hashing, so the stored size and write ticks describe the
                // file as it was just checked.
                var info = new FileInfo(item.Path);
                if (FileHasher.HashEquals(hash, item.File.Sha256))
                {
                    records[item.File.Path] = new FileRecord(info.Length, info.LastWriteUtcTicks(), hash);
                    Interlocked.Increment(ref hashedValid);
                }
                else
                {
                    corrupted.Add(item.File);
                }

                tracker.ItemDone();
            }).ConfigureAwait(false);

        tracker.Complete();

        // Fresh records are merged first, then every corrupted path is removed, including cache
        // hits whose stored hash no longer matched.
        foreach (var (path, rec) in records) state.Files[path] = rec;
        foreach (var file in corrupted) state.Files.Remove(file.Path);

        // Bags have no order, so both lists are sorted by path to give stable results.
        var result = new VerifyResult(manifest.Files.Count, valid + hashedValid,
            missing.OrderBy(f => f.Path).ToList(), corrupted.OrderBy(f => f.Path).ToList());

        Log.Info($"Vérification : {result.ValidFiles}/{result.TotalFiles} valides, {result.MissingFiles.Count} manquant(s), {result.CorruptedFiles.Count} corrompu(s).");
        return result;
    }

    // ===================================================================
    //  Téléchargement granulaire des fichiers
    // ===================================================================

    /// <summary>Télécharge les fichiers par objets (deduplication locale).</summary>
    public async Task DownloadFilesAsync(GameManifest manifest, string installDir,
        IReadOnlyList<ManifestFile> files, InstallState state, IProgress<OperationProgress>? progress, CancellationToken ct,
        int step = 0, int stepCount = 0, string title = "Téléchargement des fichiers")
    {
        // An empty list returns at once: no staging folder is created and no progress is reported.
        if (files.Count == 0) return;

        var staging = Path.Combine(InstallStateStore.GetMetaDirectory(installDir), "staging");
        Directory.CreateDirectory(staging);
        FileUtil.TryHide(InstallStateStore.GetMetaDirectory(installDir));

        // Plusieurs fichiers identiques (copies dans plusieurs dossiers du jeu) ne
        // sont téléchargés qu'une seule fois : chaque copie est ensuite recopiée
        // localement depuis le fichier temporaire.
        var groups = files
            .GroupBy(f => f.Sha256.ToLowerInvariant())
            .Select(g => g.ToList())
            .OrderByDescending(g => g[0].Size)
            .ToList();

        // Groups are ordered largest first. The byte total counts one size per group, since each
        // group is downloaded once, while ItemsTotal counts every file placed. Example: three 10
        // MB copies of one object plus one 5 MB file give 15 MB to download and 4 items.
        var tracker = new ByteProgressTracker(title,
            groups.Sum(g => g[0].Size), progress, step, stepCount) { ItemsTotal = files.Count };
        var records = new ConcurrentDictionary<string, FileRecord>(StringComparer.OrdinalIgnoreCase);

        // At most MaxParallelDownloads groups download at once, clamped to the range 1 to 16
        // whatever the property holds.
        await Parallel.ForEachAsync(groups,
            new ParallelOptions { MaxDegreeOfParallelism = Math.Clamp(MaxParallelDownloads, 1, 16), CancellationToken = ct },
            async (group, token) =>
            {
                var reference = group[0];
                // The staging name is the full lower-cased hash. Two groups never share a temp
                // file, and a retry writes to the same path.
                var temp = Path.Combine(staging, reference.Sha256.ToLowerInvariant() + ".part");
                // Each group tracks its own last position, and only the difference between
                // reported positions goes into the shared tracker.
                long last = 0;
                await Retry.RunAsync(async _ =>
                {
                    // An empty object is written locally instead of being requested, and its hash
                    // is still checked against the manifest below.
                    if (reference.Size == 0)
                    {
                        await File.WriteAllBytesAsync(temp, Array.Empty<byte>(), token).ConfigureAwait(false);
                    }
                    else
                    {
                        await _http.DownloadToFileAsync(manifest.ResolveObjectUri(reference.Sha256), temp, reference.Size,
                            pos => { tracker.Add(pos - last); last = pos; }, true, token).ConfigureAwait(false);
                    }

                    var hash = await FileHasher.ComputeSha256Async(temp, null, token).ConfigureAwait(false);
                    if (!FileHasher.HashEquals(hash, reference.Sha256))
                    {
                        // On a mismatch the temp file is deleted and this group's counted bytes
                        // are taken back from the shared tracker before throwing to
                        // Retry.RunAsync.
                        File.Delete(temp);
                        tracker.Add(-last); last = 0;
                        throw new InvalidDataException($"Fichier corrompu pendant le téléchargement : {reference.Path}");
                    }
                }, MaxAttempts, token, reference.Path).ConfigureAwait(false);

                // Un seul téléchargement, recopié localement vers chaque emplacement.
                for (int i = 0; i < group.Count; i++)
                {
                    var file = group[i];
                    var target = PathHelper.ResolveSafe(installDir, file.Path);
                    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                    if (File.Exists(target)) FileUtil.ClearReadOnly(target);
                    try
                    {
                        // Every target except the last is copied from the temp file, and the last
                        // one is moved. For example, a group of three is copied twice and moved
                        // once, leaving nothing of the group in staging.
                        if (i == group.Count - 1) File.Move(temp, target, true);
                        else File.Copy(temp, target, true);
                    }
                    catch (IOException ex)
                    {
                        // An IOException while replacing a target is rethrown with a message for
                        // the user, and it ends the parallel loop.
                        throw new IOException($"Impossible de remplacer « {file.Path} ». Le jeu est peut-être encore ouvert. Fermez-le puis réessayez.", ex);
                    }

                    var fileInfo = new FileInfo(target);
                    // The record takes the manifest hash because the content was already verified
                    // in staging; the size and write ticks come from the placed file.
                    records[file.Path] = new FileRecord(fileInfo.Length, fileInfo.LastWriteUtcTicks(), file.Sha256.ToLowerInvariant());
                    tracker.ItemDone();
                }
            }).ConfigureAwait(false);

        tracker.Complete();
        // Records are merged only after every group has finished, so an exception above leaves
        // state.Files unchanged by this call.
        foreach (var (path, rec) in records) state.Files[path] = rec;
    }

    // ===================================================================
    //  Désinstallation
    // ===================================================================

    /// <param name="keepFiles">
    /// Fichiers du launcher à conserver dans le dossier du jeu : ils ne sont pas
    /// effacés pendant la désinstallation.
    /// </param>
    public Task<UninstallResult> UninstallAsync(string installDir, GameManifest? manifest, bool deleteEverything,
        IProgress<OperationProgress>? progress, CancellationToken ct,
        IReadOnlyCollection<string>? keepFiles = null)
        => Task.Run(() =>
        {
            installDir = Path.GetFullPath(installDir);
            Log.Info($"Désinstallation de {installDir} (tout supprimer : {deleteEverything})");

            // A folder that no longer exists counts as a completed uninstall with nothing deleted.
            if (!Directory.Exists(installDir))
                return new UninstallResult(0, 0, true);

            // Only keep paths inside installDir matter. They are compared as full paths, ignoring
            // case, against the files chosen for deletion.
            var keepFull = new HashSet<string>(
                (keepFiles ?? Array.Empty<string>()).Where(f => LauncherSelfFiles.IsInside(f, installDir)).Select(Path.GetFullPath),
                StringComparer.OrdinalIgnoreCase);
            if (keepFull.Count > 0)
                Log.Info("Fichiers du launcher conservés dans le dossier du jeu : " +
                         string.Join(", ", keepFull.Where(File.Exists)));

            if (deleteEverything)
            {
                // The whole-folder mode refuses any folder that PathHelper flags as dangerous,
                // before anything is deleted.
                if (PathHelper.IsDangerousDirectory(installDir))
                    throw new InvalidOperationException($"Le dossier « {installDir} » est protégé : suppression complète refusée.");

                var deletion = FileUtil.DeleteDirectoryContents(installDir, keepFull, (index, total) =>
                {
                    // Progress is reported at files 1, 26, 51 and so on, and at the last one.
                    if (index % 25 == 1 || index == total)
                        progress?.Report(new OperationProgress("Suppression du dossier du jeu", $"{index}/{total} fichiers",
                            index * 100.0 / total, false));
                }, ct);

                Log.Info($"Désinstallation : {deletion.DeletedFiles} fichier(s) supprimé(s), {deletion.LockedFiles.Count} bloqué(s), {deletion.KeptFiles} fichier(s) du launcher conservé(s).");
                // The personal file count is 0 in this mode because the whole folder content was
                // targeted.
                return new UninstallResult(deletion.DeletedFiles, 0, deletion.FolderRemoved)
                {
                    LockedFiles = deletion.LockedFiles,
                    LauncherFilesKept = deletion.KeptFiles
                };
            }

            // Mode "sauvegarder mes données" : uniquement les fichiers du jeu connus.
            var relativePaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // The targets are the union of recorded paths and manifest paths. Files of the
            // installed version and of the given manifest are removed, and anything else stays as
            // the user's own.
            var state = InstallStateStore.Load(installDir);
            if (state != null) relativePaths.UnionWith(state.Files.Keys);
            if (manifest != null) relativePaths.UnionWith(manifest.Files.Select(f => f.Path));

            int deleted = 0, personal = 0, index = 0;
            var locked = new List<string>();

            foreach (var relative in relativePaths)
            {
                ct.ThrowIfCancellationRequested();
                index++;
                // Progress is reported at every 25th file and at the last one.
                if (index % 25 == 0 || index == relativePaths.Count)
                    progress?.Report(new OperationProgress("Suppression des fichiers", $"{index}/{relativePaths.Count} fichiers",
                        index * 100.0 / relativePaths.Count, false));

                string local;
                // A path that cannot be resolved under installDir is skipped rather than failing
                // the uninstall.
                try { local = Path.GetFullPath(PathHelper.ResolveSafe(installDir, relative)); }
                catch { continue; }

                if (!File.Exists(local)) continue;
                if (keepFull.Contains(local)) continue;         // launcher à préserver

                if (FileUtil.TryDeleteFile(local)) deleted++;
                else locked.Add(local);
            }

            // The metadata folder is removed whole, including its state and temporary files; a
            // failure here is only logged.
            try { FileUtil.DeleteDirectoryRecursive(InstallStateStore.GetMetaDirectory(installDir)); }
            catch (Exception ex) { Log.Warn("Suppression de .launcher impossible : " + ex.Message); }

            // Vidage final : compte les fichiers personnels conservés.
            FileUtil.DeleteEmptyDirectories(installDir);
            var remainingFiles = Directory.EnumerateFiles(installDir, "*", FileUtil.AllFiles)
                .Select(Path.GetFullPath).ToList();
            var keptLauncherFiles = remainingFiles.Count(keepFull.Contains);
            // Personal files are what remains after subtracting kept launcher files and locked
            // game files that are still present. Example: 10 remaining, 2 launcher files and 1
            // locked file give 7.
            personal = remainingFiles.Count - keptLauncherFiles - locked.Count(remainingFiles.Contains);

            // The game folder itself is removed only if nothing is left inside it.
            bool folderRemoved = FileUtil.TryRemoveEmptyDirectory(installDir);

            Log.Info($"Désinstallation : {deleted} fichier(s) supprimé(s), {personal} fichier(s) personnel(s) conservé(s), {locked.Count} bloqué(s), {keptLauncherFiles} fichier(s) du launcher conservé(s).");
            return new UninstallResult(deleted, Math.Max(0, personal), folderRemoved)
            {
                LockedFiles = locked,
                LauncherFilesKept = keptLauncherFiles
            };
        }, ct);

    // ===================================================================
    //  Outils internes
    // ===================================================================

    /// <summary>Supprime les fichiers appartenant à l'ancienne version mais absents de la nouvelle.</summary>
    private static void RemoveObsoleteFiles(string installDir, IEnumerable<string> oldPaths,
        GameManifest manifest, InstallState state)
    {
        // The set of current paths ignores case, like the record dictionaries built in this class.
        var current = manifest.Files.Select(f => f.Path).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var removed = false;
        // ToList copies the candidates, so state.Files can be edited inside the loop even when
        // oldPaths is a view of its keys.
        foreach (var path in oldPaths.Where(p => !current.Contains(p)).ToList())
        {
            try
            {
                var local = PathHelper.ResolveSafe(installDir, path);
                if (FileUtil.TryDeleteFile(local))
                {
                    Log.Info($"Fichier obsolète supprimé : {path}");
                    removed = true;
                }
                else if (File.Exists(local))
                {
                    Log.Warn($"Fichier obsolète bloqué, conservé pour une prochaine tentative : {path}");
                    // A file that could not be deleted keeps its record, or gets a placeholder
                    // one, so its path stays in state.Files and is checked again as an old path on
                    // the next update.
                    state.Files.TryAdd(path, new FileRecord());
                    continue;
                }
            }
            catch (InvalidDataException) { }
            state.Files.Remove(path);
        }

        // Empty folders are pruned only when at least one file was actually deleted.
        if (removed) FileUtil.DeleteEmptyDirectories(installDir);
    }

    /// <summary>Supprime les fichiers temporaires (staging, archives partielles). Silencieux.</summary>
    private static void CleanupTemporaryFiles(string installDir)
    {
        var metaDir = InstallStateStore.GetMetaDirectory(installDir);
        // Each folder is cleaned separately, so a failure in staging does not stop downloads from
        // being removed.
        foreach (var folder in new[] { "staging", "downloads" })
        {
            try { FileUtil.DeleteDirectoryRecursive(Path.Combine(metaDir, folder)); }
            catch (Exception ex) { Log.Warn($"Nettoyage de {folder} impossible : {ex.Message}"); }
        }
    }
}
