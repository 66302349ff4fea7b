/*
 * Publishing a game release has two stages: a local check, then a resumable upload to the server.
 * Inspect reads a manifest, validates it through ManifestCheck and hashes it, then confirms that
 * the archive and every object file exist with the sizes the manifest lists, collecting all
 * problems into one ReleaseCheckException. PublishAsync opens a publication and then repeats a
 * fixed sequence: manifest upload, Plan, object upload, archive upload, then signing and commit.
 * Each step resumes from the offsets the server reports. A private Run instance holds the progress
 * counters across retries, and transient API errors are retried with backoff.
 */
using System.Buffers;
using System.Security.Cryptography;
using GameLauncher.ApiClient;
using GameLauncher.Contracts.Publishing;
using GameLauncher.Contracts.Signing;

namespace GameLauncher.Modules.Admin.Publishing;

/// <summary>Raised when the release on disk does not match its manifest — the dev-side pack build is stale.</summary>
public sealed class ReleaseCheckException : InvalidOperationException
{
    public ReleaseCheckException(string message) : base(message) { }
}

/// <summary>Checks a local release and publishes it to the server.</summary>
public static class ReleaseUploader
{
    /// <summary>Uploads one release against whatever the server already has and commits it.</summary>
    /// <param name="release">Release to publish (see <see cref="Inspect"/>).</param>
    /// <param name="started">Called once with the server's view of the publication, before anything is sent.</param>
    /// <remarks>
    /// Resumable by design: every network step is a pure “send from this offset” that can be repeated, so a dropped
    /// connection or the server's per-minute request budget only delays the upload.
    /// </remarks>
    public static async Task<PublicationResult> PublishAsync(AdminSession session, string gameId, LocalRelease release,
        IProgress<UploadProgress>? progress, IProgress<PublicationState>? started, CancellationToken ct)
    {
        // Run is created once, outside the loop, so its done and total counters carry over from
        // one retry to the next.
        var run = new Run(session, release, progress);
        // No server state exists yet to resume from, so the start call uses the plain Retry
        // helper. It declares the manifest hash and size so the server can report what it already
        // holds.
        var state = await Retry(() => session.StartPublicationAsync(gameId,
            new PublicationStartRequest
            {
                Version = release.Summary.Version,
                ManifestSha256 = release.ManifestSha256,
                ManifestSize = release.ManifestBytes.LongLength,
            }, ct), ct).ConfigureAwait(false);
        // This is reported before any bytes are sent, so the caller learns the publication id even
        // if the upload later fails.
        started?.Report(state);

        // Once every upload is finished this flag is set, and later attempts skip straight to
        // signing and committing. From then on the backoff delay also ignores ct, so cancellation
        // cannot abandon a commit.
        var committing = false;
        ContentSignature? signature = null;
        DateTime signedLocally = DateTime.MinValue;

        // The loop has no exit condition. It ends by returning the commit result, or by an
        // exception once the catch filter stops matching: either the error is not transient or
        // MaxAttempts has been reached.
        for (var attempt = 1; ; attempt++)
        {
            // This snapshot lets the catch block tell whether the failed attempt still sent some
            // bytes.
            var before = run.Done;
            try
            {
                if (!committing)
                {
                    // On a retry the local state is stale, so it is refetched and every step
                    // resumes from the server's real offsets.
                    if (attempt > 1) { state = await session.GetPublicationAsync(state.PublicationId, ct).ConfigureAwait(false); }
                    await run.ManifestAsync(state, ct).ConfigureAwait(false);
                    // After a fresh manifest upload the old state still reads as not accepted.
                    // Refetching gives the accepted flag and the pending object list that Plan and
                    // ObjectsAsync need.
                    if (!state.ManifestAccepted) { state = await session.GetPublicationAsync(state.PublicationId, ct).ConfigureAwait(false); }
                    run.Plan(state);
                    await run.ObjectsAsync(state, ct).ConfigureAwait(false);
                    await run.ArchiveAsync(state, ct).ConfigureAwait(false);

                    run.Report(CommitStep);
                    committing = true;
                }
                // The content signature is good for five minutes only: signing once before the loop would let a commit
                // retried after that window fail for good.
                if (signature is null || DateTime.UtcNow - signedLocally > SignatureReuseLimit)
                {
                    signature = await session.SignContentAsync("manifest", gameId, release.ContentDigest).ConfigureAwait(false);
                    signedLocally = DateTime.UtcNow;
                }
                // CancellationToken.None is used so a cancellation request cannot interrupt the
                // commit once the server is assembling the files.
                return await session.CommitPublicationAsync(state.PublicationId, signature, CancellationToken.None).ConfigureAwait(false);
            }
            catch (ApiException ex) when (IsTransient(ex) && attempt < MaxAttempts)
            {
                // With the reset, a long upload over a flaky link never runs out of attempts as
                // long as each attempt moves data. Backoff then sees attempt 1, and the loop
                // increment makes the next attempt number 2.
                if (run.Done > before) { attempt = 1; }   // it is still making progress
                var delay = Backoff(attempt, ex);
                // An offset_mismatch gives a zero delay, so no waiting message is shown before
                // retrying at once.
                if (delay > TimeSpan.Zero) { run.Waiting(PauseReason(ex), delay); }
                await Task.Delay(delay, committing ? CancellationToken.None : ct).ConfigureAwait(false);
            }
        }
    }

    /// <summary>Checks a manifest and the folder it describes before anything is sent.</summary>
    public static LocalRelease Inspect(string manifestPath, string gameId)
    {
        var file = new FileInfo(manifestPath);
        if (!file.Exists) throw new ReleaseCheckException("Manifest introuvable : " + manifestPath);
        // The size is checked before ReadAllBytes loads the whole file into memory, capping
        // manifests at 64 MiB.
        if (file.Length > MaxManifestSize) throw new ReleaseCheckException("Manifest trop volumineux.");

        var bytes = File.ReadAllBytes(file.FullName);
        var problems = new List<string>();
        // Check returns null when the manifest is unusable and adds the reasons to problems. Only
        // the first eight are shown.
        var summary = ManifestCheck.Check(bytes, gameId, null, problems)
            ?? throw new ReleaseCheckException("Ce manifest ne peut pas être publié :\n" + string.Join("\n", problems.Take(8)));

        // The manifest hash is lowercase hex SHA-256 of the raw bytes, the same value PublishAsync
        // sends as ManifestSha256.
        var release = new LocalRelease(file.DirectoryName, file.FullName, bytes, Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant(), summary);

        var archive = new FileInfo(release.ArchivePath);
        if (!archive.Exists) problems.Add("Archive absente : " + summary.ArchiveName);
        else if (archive.Length != summary.ArchiveSize) problems.Add("Archive " + summary.ArchiveName + " : taille différente de celle du manifest.");

        var missing = 0;
        // Each object must exist with exactly the size the manifest gives. Only the first five
        // failures are listed by name.
        foreach (var (sha, size) in summary.Objects)
        {
            var obj = new FileInfo(release.ObjectFile(sha));
            if (obj.Exists && obj.Length == size) continue;
            if (++missing <= 5) problems.Add(ManifestCheck.ObjectPath(sha) + " : " + (obj.Exists ? "taille différente" : "absent") + ".");
        }
        // For example, 12 bad objects give five named lines followed by "… et 7 autre(s)
        // fichier(s)".
        if (missing > 5) problems.Add($"… et {missing - 5} autre(s) fichier(s) de objects/.");

        // Archive and object problems are gathered first, so a single exception reports all of
        // them together.
        if (problems.Count > 0)
        {
            throw new ReleaseCheckException("Dossier de publication incomplet (relancez le .bat de publication) :\n" + string.Join("\n", problems));
        }
        return release;
    }

    // --- orchestration ---------------------------------------------------------------------------------

    private sealed class Run
    {
        private readonly AdminSession _session;
        private readonly LocalRelease _release;
        private readonly IProgress<UploadProgress>? _progress;
        private readonly System.Diagnostics.Stopwatch _clock = System.Diagnostics.Stopwatch.StartNew();
        /// <summary>
        /// This is the number of bytes expected to be sent. It stays zero until the manifest step
        /// or Plan sets it, and Report keeps it at least equal to the done count.
        /// </summary>
        private long _total;
        private long _done;
        /// <summary>
        /// Used with _clock to compute the transfer rate since this Run was created.
        /// </summary>
        private long _sentThisRun;
        private string _step = "Préparation";

        public long Done => _done;

        public Run(AdminSession session, LocalRelease release, IProgress<UploadProgress>? progress)
        {
            _session = session;
            _release = release;
            _progress = progress;
        }

        public async Task ManifestAsync(PublicationState state, CancellationToken ct)
        {
            // The server already holds the whole manifest, so nothing is sent and _total stays as
            // it is.
            if (state.ManifestReceived >= state.ManifestSize) return;
            // The first estimate covers only the remaining manifest bytes; Plan widens it after
            // the server accepts the manifest.
            if (_total == 0) _total = state.ManifestSize - state.ManifestReceived;
            _step = "Envoi du manifest";

            var data = _release.ManifestBytes;
            var offset = state.ManifestReceived;
            while (offset < data.Length)
            {
                // Chunks are at most 4 MiB. The int casts hold because Inspect caps manifests at
                // 64 MiB.
                var length = (int)Math.Min(ChunkSize, data.LongLength - offset);
                await _session.UploadManifestAsync(state.PublicationId, offset, data.AsSpan((int)offset, length).ToArray(), ct).ConfigureAwait(false);
                offset += length;
                Sent(length);
            }
        }

        /// <summary>Works out how much is left to send once the server has accepted the manifest.</summary>
        public void Plan(PublicationState state)
        {
            // Plan only adds object and archive bytes once the manifest is accepted, because
            // before that point the pending list is not yet meaningful.
            if (_total > state.ManifestSize || !state.ManifestAccepted) return;   // already computed after a restart

            // Each pending object counts its manifest size minus any bytes the server already
            // holds in PartialObjects. For example, a 10 MiB object with 3 MiB received adds 7
            // MiB. Size throws if the server expects an object the manifest does not list.
            var objects = state.PendingObjects.Sum(sha => Size(sha) - (state.PartialObjects.GetValueOrDefault(sha)));
            var archive = state.ArchiveComplete ? 0 : state.ArchiveSize - state.ArchiveReceived;
            // Remaining work is added on top of the bytes already done, so the progress fraction
            // does not jump backwards after a restart.
            _total = _done + objects + archive;
            Report(_step);
        }

        public async Task ObjectsAsync(PublicationState state, CancellationToken ct)
        {
            // Hashes are lowercased to match the manifest keys and the hex computed below.
            var pending = state.PendingObjects.Select(s => s.ToLowerInvariant()).ToList();
            if (pending.Count == 0) return;

            var count = 0;
            var batch = new List<(string Sha, byte[] Data)>();
            var batchBytes = 0L;
            async Task SendBatch()
            {
                if (batch.Count == 0) return;
                await _session.UploadObjectBatchAsync(state.PublicationId, ObjectBatch.Write(batch), ct).ConfigureAwait(false);
                count += batch.Count;
                _step = $"Envoi des fichiers du jeu ({count}/{pending.Count})";
                Sent(batchBytes);
                batch.Clear();
                batchBytes = 0;
            }

            // Objects up to 2 MiB are read whole and grouped into batches; larger ones are
            // streamed in chunks by FileAsync in the second loop.
            foreach (var sha in pending.Where(s => Size(s) <= BatchObjectLimit))
            {
                ct.ThrowIfCancellationRequested();
                var data = await File.ReadAllBytesAsync(_release.ObjectFile(sha), ct).ConfigureAwait(false);
                // Every object is hashed before it joins a batch, so a file changed on disk is
                // never uploaded.
                if (Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant() != sha) throw Changed(ManifestCheck.ObjectPath(sha));

                batch.Add((sha, data));
                batchBytes += data.Length;
                // A batch is sent at 4 MiB or 500 files. Since each file is at most 2 MiB and the
                // batch was under 4 MiB before the add, a batch stays under 6 MiB.
                if (batchBytes >= ChunkSize || batch.Count >= BatchFileLimit) await SendBatch().ConfigureAwait(false);
            }
            // This sends the final partial batch, and does nothing if the last add already flushed
            // it.
            await SendBatch().ConfigureAwait(false);

            foreach (var sha in pending.Where(s => Size(s) > BatchObjectLimit))
            {
                _step = $"Envoi des fichiers du jeu ({count}/{pending.Count})";
                // Each large object resumes from the offset the server already holds for it, or
                // from zero.
                await FileAsync(_release.ObjectFile(sha), sha, state.PartialObjects.GetValueOrDefault(sha),
                    ManifestCheck.ObjectPath(sha), (offset, data) => _session.UploadObjectAsync(state.PublicationId, sha, offset, data, ct), ct).ConfigureAwait(false);
                count++;
            }
        }

        public async Task ArchiveAsync(PublicationState state, CancellationToken ct)
        {
            if (state.ArchiveComplete) return;
            _step = "Envoi de l'archive " + _release.Summary.ArchiveName;
            await FileAsync(_release.ArchivePath, _release.Summary.ArchiveSha256, state.ArchiveReceived, _release.Summary.ArchiveName,
                (offset, data) => _session.UploadArchiveAsync(state.PublicationId, offset, data, ct), ct).ConfigureAwait(false);
        }

        /// <summary>Resends a whole file from an offset, re-reading what was already sent so the final hash can be checked.</summary>
        private async Task FileAsync(string path, string sha256, long from, string name,
            Func<long, byte[], Task<ChunkResult>> upload, CancellationToken ct)
        {
            // The hash always starts at byte zero, even when resuming, so the whole file is
            // verified against the manifest.
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, true);
            var buffer = new byte[ChunkSize];
            // This is the file position of the start of the current buffer, counted from the
            // beginning whether or not earlier data was sent.
            long offset = 0;
            while (true)
            {
                var read = await ReadFullAsync(stream, buffer, ct).ConfigureAwait(false);
                if (read == 0) break;
                hash.AppendData(buffer, 0, read);
                // Only buffers reaching past from are uploaded, with the prefix the server already
                // has trimmed off. For example, with from at 5 MiB, the 0–4 MiB buffer is only
                // hashed, and from the 4–8 MiB buffer the 1 MiB skip leaves data sent at offset 5
                // MiB.
                if (offset + read > from)
                {
                    var skip = (int)Math.Max(0, from - offset);
                    var chunk = buffer.AsSpan(skip, read - skip).ToArray();
                    // The last buffer is found by reaching stream.Length, and GetCurrentHash reads
                    // the running hash without resetting it.
                    if (offset + read == stream.Length && Convert.ToHexString(hash.GetCurrentHash()).ToLowerInvariant() != sha256.ToLowerInvariant())
                    {
                        throw Changed(name);   // checked before the last chunk, so the server never gets a complete wrong file
                    }
                    await upload(offset + skip, chunk).ConfigureAwait(false);
                    Sent(chunk.Length);
                }
                offset += read;
            }
            // This final check also covers a file the server already held in full, where the loop
            // never reaches the in-loop check.
            if (Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant() != sha256.ToLowerInvariant()) throw Changed(name);
        }

        public void Waiting(string reason, TimeSpan delay)
        {
            // A wait reports a rate of zero and rounds the delay up, showing at least "1 s".
            _progress?.Report(new UploadProgress($"{_step} — {reason}, reprise dans {Math.Max(1, (int)Math.Ceiling(delay.TotalSeconds))} s…",
                Math.Min(_done, Math.Max(_total, _done)), Math.Max(_total, _done), 0));
        }

        public void Report(string step)
        {
            _step = step;
            var seconds = _clock.Elapsed.TotalSeconds;
            // Total is never below Done, so the fraction cannot exceed one. The rate is only
            // computed after half a second so the first sample is not wildly high.
            _progress?.Report(new UploadProgress(step, Math.Min(_done, Math.Max(_total, _done)), Math.Max(_total, _done),
                seconds > 0.5 ? _sentThisRun / seconds : 0));
        }

        private void Sent(long bytes) { _done += bytes; _sentThisRun += bytes; Report(_step); }

        private long Size(string sha)
        {
            if (!_release.Summary.Objects.TryGetValue(sha.ToLowerInvariant(), out var size)) throw new ReleaseCheckException("Le serveur attend un fichier absent de ce manifest : relancez la publication.");
            return size;
        }

        private static ReleaseCheckException Changed(string name) =>
            new("« " + name + " » a changé depuis la génération de la version (son empreinte ne correspond plus au manifest) : relancez le .bat de publication.");

        /// <summary>
        /// The buffer is filled completely unless the stream ends, so every buffer except the last
        /// is exactly ChunkSize. The offset arithmetic in FileAsync relies on this.
        /// </summary>
        private static async Task<int> ReadFullAsync(Stream stream, byte[] buffer, CancellationToken ct)
        {
            var total = 0;
            while (total < buffer.Length)
            {
                var read = await stream.ReadAsync(buffer.AsMemory(total), ct).ConfigureAwait(false);
                if (read == 0) break;
                total += read;
            }
            return total;
        }
    }

    /// <summary>What the publisher reports as its current step while the server assembles the files.</summary>
    public const string CommitStep = "Mise en ligne";

    /// <summary>Delay before retry <paramref name="attempt"/>.</summary>
    internal static TimeSpan Backoff(int attempt, ApiException ex)
    {
        // The server moved on since this request was built: retry at once from the state it reports.
        if (ex.Code == "offset_mismatch") return TimeSpan.Zero;
        // Rate limiting uses the server's Retry-After value rounded up and clamped to 1–60 s.
        // Without that header the delay doubles with each attempt, giving 1, 2, 4, 8 and 16 s,
        // then 30 s because 32 is capped.
        if (ex.Status == 429)
        {
            return ex.RetryAfter is { } wait
                ? TimeSpan.FromSeconds(Math.Clamp(Math.Ceiling(wait.TotalSeconds), 1, 60))
                : TimeSpan.FromSeconds(Math.Min(30, 1 << Math.Min(attempt - 1, 5)));
        }
        // Other transient errors wait 2·attempt² seconds, capped at 30: 2, 8, 18, then 30 from the
        // fourth attempt on.
        return TimeSpan.FromSeconds(Math.Min(30, 2 * attempt * attempt));
    }

    /// <summary>
    /// The loop gives up on the eighth consecutive failure, since the filter requires attempt &lt;
    /// 8. PublishAsync resets the count whenever bytes were sent.
    /// </summary>
    private const int MaxAttempts = 8;
    private const long MaxManifestSize = 64L * 1024 * 1024;
    private const int ChunkSize = 4 * 1024 * 1024;
    private const int BatchFileLimit = 500;
    private const long BatchObjectLimit = 2L * 1024 * 1024;

    /// <summary>
    /// Status 0 stands for a lost connection, as PauseReason shows. A busy 503 and a 409 offset
    /// mismatch are the only coded errors treated as retryable.
    /// </summary>
    private static bool IsTransient(ApiException ex) => ex.Status is 0 or 429 or 502 or 504
        || (ex.Status == 503 && ex.Code == "busy")
        || (ex.Status == 409 && ex.Code == "offset_mismatch");

    private static string PauseReason(ApiException ex) => ex.Status switch
    {
        429 => "limite de requêtes du serveur atteinte",
        0 => "connexion interrompue",
        503 => "serveur occupé",
        _ => "serveur indisponible",
    };

    /// <summary>
    /// Unlike the main loop, this helper never resets its count, and ct can cancel the wait between
    /// tries.
    /// </summary>
    private static async Task<T> Retry<T>(Func<Task<T>> action, CancellationToken ct)
    {
        for (var attempt = 1; ; attempt++)
        {
            try { return await action().ConfigureAwait(false); }
            catch (ApiException ex) when (IsTransient(ex) && attempt < MaxAttempts)
            {
                await Task.Delay(Backoff(attempt, ex), ct).ConfigureAwait(false);
            }
        }
    }

    /// <summary>A content commit signature is accepted for five minutes; reuse it within that window instead of asking again.</summary>
    private static readonly TimeSpan SignatureReuseLimit = TimeSpan.FromMinutes(5);
}
