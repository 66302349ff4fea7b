// Stand-in : publication d'une version (reprise, blocs du manifeste, lots d'objets, objets et archive
// par morceaux, commit qui écrit manifest.json en dernier).
using System.Text.Json;
using System.Text.Json.Nodes;
using GameLauncher.Contracts;
using GameLauncher.Contracts.Publishing;
using GameLauncher.Contracts.Signing;

namespace LauncherApiServer;

public sealed partial class Server
{
    string Staging(StoredPublication p, string name = "") => Path.Combine(DataDir, "staging", p.Id, name);
    string StoredObject(string gameId, string sha) => Www($"games/{gameId}/{ManifestCheck.ObjectPath(sha)}");

    bool OnServer(StoredPublication p, string sha) => p.Received.Contains(sha) || File.Exists(StoredObject(p.GameId, sha));

    List<string> Pending(StoredPublication p) => p.Objects.Keys.Where(sha => !OnServer(p, sha)).ToList();

    PublicationState PublicationState(StoredPublication p, bool resumed = false)
    {
        var pending = p.ManifestAccepted ? Pending(p) : [];
        return new PublicationState
        {
            PublicationId = p.Id, GameId = p.GameId, Version = p.Version, Resumed = resumed,
            PublishedVersion = ServedManifest(p.GameId) is { } m ? ParseObject(m)["version"]?.GetValue<string>() ?? "" : "",
            ManifestSize = p.ManifestSize, ManifestReceived = p.ManifestReceived, ManifestAccepted = p.ManifestAccepted,
            ObjectCount = p.Objects.Count, ObjectsOnServer = p.Objects.Count - pending.Count, PendingObjects = pending,
            PartialObjects = new Dictionary<string, long>(p.Partial), ArchiveName = p.ArchiveName, ArchiveSize = p.ArchiveSize,
            ArchiveReceived = p.ArchiveReceived, ArchiveComplete = p.ArchiveComplete, ExpiresAt = p.ExpiresAt,
        };
    }

    StoredPublication FindPublication(Call call)
    {
        var id = call.Route("id");
        State.Publications.RemoveAll(p => p.ExpiresAt < DateTimeOffset.UtcNow && Drop(p));
        var publication = State.Publications.FirstOrDefault(p => p.Id == id) ?? throw new ApiFail(404, "not_found", "Publication introuvable ou expirée.");
        publication.LastActivity = DateTimeOffset.UtcNow;
        publication.ExpiresAt = publication.LastActivity + PublishingLimits.IdleExpiry;
        return publication;
    }

    bool Drop(StoredPublication p)
    {
        if (Directory.Exists(Staging(p))) Directory.Delete(Staging(p), recursive: true);
        return true;
    }

    /// <summary>Ajoute un morceau à <paramref name="path"/> ; 409 offset_mismatch si le décalage n'est pas celui attendu.</summary>
    static long AppendChunk(Call call, string path, long received, long size)
    {
        if (call.Offset != received)
            throw new ApiFail(409, "offset_mismatch", $"Décalage attendu : {received}.");
        if (received + call.Body.Length > size)
            throw new ApiFail(400, "invalid_request", "Le morceau dépasse la taille annoncée.");
        Files.Append(path, call.Body);
        return received + call.Body.Length;
    }

    void MapPublications(WebApplication app)
    {
        const string Permission = "releases.publish";
        const long MaxChunk = PublishingLimits.MaxUploadRequestBytes;

        Admin(app, "POST", "v1/games/{gameId}/publications", Permission, true, call =>
        {
            var gameId = CheckGame(call.Route("gameId"));
            var request = call.Read<PublicationStartRequest>();
            if (!ManifestCheck.IsValidVersion(request.Version) || !PublishingLimits.IsValidSha256(request.ManifestSha256) ||
                request.ManifestSize is <= 0 or > PublishingLimits.MaxManifestBytes)
                throw new ApiFail(400, "invalid_request", "Version, empreinte ou taille du manifeste invalide.");
            var sha = request.ManifestSha256.ToLowerInvariant();
            var now = DateTimeOffset.UtcNow;
            State.Publications.RemoveAll(p => p.ExpiresAt < now && Drop(p));
            if (State.Publications.FirstOrDefault(p => p.GameId == gameId) is { } open)
            {
                if (open.Version == request.Version && open.ManifestSha256 == sha)
                {
                    (open.LastActivity, open.ExpiresAt) = (now, now + PublishingLimits.IdleExpiry);
                    return PublicationState(open, resumed: true);
                }
                if (now - open.LastActivity < PublishingLimits.TakeoverAfter)
                    throw new ApiFail(409, "conflict", $"Une autre publication ({open.Version}, par {open.CreatedBy}) est en cours pour ce jeu.");
                Drop(open);
                State.Publications.Remove(open);
            }
            var publication = new StoredPublication
            {
                Id = Files.Hex(16), GameId = gameId, Version = request.Version, ManifestSha256 = sha, ManifestSize = request.ManifestSize,
                CreatedBy = call.Admin.DisplayName, LastActivity = now, ExpiresAt = now + PublishingLimits.IdleExpiry,
            };
            State.Publications.Add(publication);
            call.Audit("release.start", gameId, request.Version);
            return PublicationState(publication);
        });

        Admin(app, "GET", "v1/publications/{id}", Permission, false, call => PublicationState(FindPublication(call)));

        Admin(app, "DELETE", "v1/publications/{id}", Permission, true, call =>
        {
            var publication = FindPublication(call);
            Drop(publication);
            State.Publications.Remove(publication);
            call.Audit("release.cancel", publication.GameId, publication.Version);
            return null;
        });

        Admin(app, "PUT", "v1/publications/{id}/manifest", Permission, true, call =>
        {
            var p = FindPublication(call);
            if (p.ManifestAccepted) throw new ApiFail(409, "offset_mismatch", "Manifeste déjà reçu.");
            p.ManifestReceived = AppendChunk(call, Staging(p, "manifest.json"), p.ManifestReceived, p.ManifestSize);
            if (p.ManifestReceived == p.ManifestSize)
            {
                var bytes = File.ReadAllBytes(Staging(p, "manifest.json"));
                var errors = new List<string>();
                if (Files.Sha256(bytes) != p.ManifestSha256) errors.Add("Empreinte du manifeste reçu différente de celle annoncée.");
                var summary = errors.Count == 0 ? ManifestCheck.Check(bytes, p.GameId, p.Version, errors) : null;
                if (summary is null)
                {
                    File.Delete(Staging(p, "manifest.json"));
                    p.ManifestReceived = 0;
                    throw new ApiFail(400, "invalid_request", string.Join(" ", errors.Take(5)));
                }
                p.ManifestAccepted = true;
                p.Objects = summary.Objects.ToDictionary(o => o.Key, o => o.Value);
                (p.ArchiveName, p.ArchiveSize, p.ArchiveSha256) = (summary.ArchiveName, summary.ArchiveSize, summary.ArchiveSha256);
                // L'archive déjà servie (même nom, même empreinte) n'est pas renvoyée.
                var served = ServedManifest(p.GameId) is { } current ? ManifestContent.Parse(current).Archive : null;
                p.ArchiveComplete = served is not null && served.Url == p.ArchiveName &&
                                    string.Equals(served.Sha256, p.ArchiveSha256, StringComparison.OrdinalIgnoreCase) &&
                                    File.Exists(Www($"games/{p.GameId}/{p.ArchiveName}"));
            }
            return new ChunkResult { Received = p.ManifestReceived, Complete = p.ManifestAccepted };
        }, MaxChunk);

        Admin(app, "POST", "v1/publications/{id}/objects/batch", Permission, true, call =>
        {
            var p = FindPublication(call);
            if (!p.ManifestAccepted) throw new ApiFail(409, "conflict", "Manifeste pas encore accepté.");
            List<(string Hash, ReadOnlyMemory<byte> Content)> batch;
            try { batch = ObjectBatch.Read(call.Body, PublishingLimits.MaxObjectsPerBatch); }
            catch (InvalidDataException e) { throw new ApiFail(400, "invalid_request", e.Message); }
            long accepted = 0;
            foreach (var (hash, content) in batch)
            {
                if (!p.Objects.TryGetValue(hash, out var size) || size != content.Length || content.Length > PublishingLimits.BatchObjectMaxBytes)
                    throw new ApiFail(400, "invalid_request", $"Objet {hash} inattendu ou de taille différente du manifeste.");
                if (Files.Sha256(content.Span) != hash) throw new ApiFail(400, "invalid_request", $"Objet {hash} : contenu altéré.");
                if (OnServer(p, hash)) continue;
                Files.WriteAtomic(Staging(p, Path.Combine("objects", hash)), content.Span);
                p.Received.Add(hash);
                p.Partial.Remove(hash);
                accepted += content.Length;
            }
            return new ChunkResult { Received = accepted, Complete = Pending(p).Count == 0 };
        }, MaxChunk);

        Admin(app, "PUT", "v1/publications/{id}/objects/{sha}", Permission, true, call =>
        {
            var p = FindPublication(call);
            var sha = call.Route("sha").ToLowerInvariant();
            if (!p.ManifestAccepted || !p.Objects.TryGetValue(sha, out var size) || OnServer(p, sha))
                throw new ApiFail(409, "conflict", "Cet objet n'est pas attendu par la publication.");
            var path = Staging(p, Path.Combine("objects", sha));
            var received = AppendChunk(call, path + ".part", p.Partial.GetValueOrDefault(sha), size);
            p.Partial[sha] = received;
            if (received == size)
            {
                p.Partial.Remove(sha);
                if (Files.Sha256File(path + ".part") != sha)
                {
                    File.Delete(path + ".part");
                    throw new ApiFail(400, "invalid_request", $"Objet {sha} : contenu altéré, renvoi complet nécessaire.");
                }
                File.Move(path + ".part", path, overwrite: true);
                p.Received.Add(sha);
            }
            return new ChunkResult { Received = received, Complete = received == size };
        }, MaxChunk);

        Admin(app, "PUT", "v1/publications/{id}/archive", Permission, true, call =>
        {
            var p = FindPublication(call);
            if (!p.ManifestAccepted || p.ArchiveComplete) throw new ApiFail(409, "conflict", "L'archive n'est pas attendue.");
            p.ArchiveReceived = AppendChunk(call, Staging(p, "archive.part"), p.ArchiveReceived, p.ArchiveSize);
            if (p.ArchiveReceived == p.ArchiveSize)
            {
                if (Files.Sha256File(Staging(p, "archive.part")) != p.ArchiveSha256)
                {
                    File.Delete(Staging(p, "archive.part"));
                    p.ArchiveReceived = 0;
                    throw new ApiFail(400, "invalid_request", "Archive altérée : renvoi complet nécessaire.");
                }
                p.ArchiveComplete = p.ArchiveUploaded = true;
            }
            return new ChunkResult { Received = p.ArchiveReceived, Complete = p.ArchiveComplete };
        }, MaxChunk);

        Admin(app, "POST", "v1/publications/{id}/commit", Permission, true, call =>
        {
            var p = FindPublication(call);
            if (!p.ManifestAccepted || Pending(p).Count > 0 || !p.ArchiveComplete)
                throw new ApiFail(409, "conflict", "Publication incomplète : manifeste, objets ou archive manquants.");
            var manifest = File.ReadAllBytes(Staging(p, "manifest.json"));
            var signature = call.Body.Length == 0 ? null : call.Read<PublicationCommitRequest>().Signature;
            if (signature is not null)
                CheckContentSignature(call, "manifest", p.GameId, ContentSigning.ManifestDigest(manifest), signature);
            else if (Options.RequireSignatures)
                throw new ApiFail(400, "signature_required", "Ce serveur n'accepte que des versions signées.");
            var added = 0;
            foreach (var sha in p.Received)
            {
                if (File.Exists(StoredObject(p.GameId, sha))) continue;
                Directory.CreateDirectory(Path.GetDirectoryName(StoredObject(p.GameId, sha))!);
                File.Move(Staging(p, Path.Combine("objects", sha)), StoredObject(p.GameId, sha));
                added++;
            }
            if (p.ArchiveUploaded) File.Move(Staging(p, "archive.part"), Www($"games/{p.GameId}/{p.ArchiveName}"), overwrite: true);
            // Notes de version : celles du manifeste envoyé, puis celles des autres versions déjà en ligne.
            var previous = ServedManifest(p.GameId) is { } old ? ParseObject(old) : null;
            var root = ParseObject(manifest);
            var changelog = root["changelog"] as JsonArray ?? [];
            var versions = changelog.Select(e => e?["version"]?.GetValue<string>()).ToHashSet();
            foreach (var entry in (previous?["changelog"] as JsonArray ?? []).Where(e => !versions.Contains(e?["version"]?.GetValue<string>())))
                if (changelog.Count < GameLauncher.Contracts.Changelog.ChangelogLimits.MaxEntries) changelog.Add(entry?.DeepClone());
            root["changelog"] = changelog;
            if (signature is not null) root["signature"] = JsonSerializer.SerializeToNode(signature, ApiJson.Options);
            var bytes = Serialize(root);
            Files.WriteAtomic(ManifestPath(p.GameId), bytes);
            Drop(p);
            State.Publications.Remove(p);
            call.Audit("release.publish", p.GameId, p.Version);
            return new PublicationResult
            {
                GameId = p.GameId, Version = p.Version, PreviousVersion = previous?["version"]?.GetValue<string>() ?? "",
                ManifestSha256 = Files.Sha256(bytes), ObjectsAdded = added, ArchiveAdded = p.ArchiveUploaded,
            };
        }, 64 * 1024);
    }
}
