// Stand-in : contenus signés (catalogue et images, notes de version, signature du manifeste, trousseau,
// maintenance, formulaires) et fichiers du dossier public.
using System.Text.Json;
using System.Text.Json.Nodes;
using GameLauncher.Contracts;
using GameLauncher.Contracts.Catalog;
using GameLauncher.Contracts.Changelog;
using GameLauncher.Contracts.Feedback;
using GameLauncher.Contracts.Files;
using GameLauncher.Contracts.Maintenance;
using GameLauncher.Contracts.Publishing;
using GameLauncher.Contracts.Signing;

namespace LauncherApiServer;

public sealed partial class Server
{
    static readonly JsonSerializerOptions FileJson = new(ApiJson.Options) { WriteIndented = true };
    static readonly string[] ProtectedFiles =
        ["catalog/catalog.json", "catalog/keyring.json", "catalog/maintenance.json", "catalog/feedback-forms.json", "launcher/update.json"];

    string Www(string relative) => Path.Combine(WwwDir, relative.Replace('/', Path.DirectorySeparatorChar));
    string ManifestPath(string gameId) => Www($"games/{gameId}/manifest.json");
    byte[]? ServedManifest(string gameId) => File.Exists(ManifestPath(gameId)) ? File.ReadAllBytes(ManifestPath(gameId)) : null;

    /// <summary>L'identifiant tel qu'il est configuré ; 400 not_configured sinon (jamais 404, lu comme « rien en ligne »).</summary>
    string CheckGame(string gameId) =>
        State.Games.FirstOrDefault(g => string.Equals(g, gameId, StringComparison.OrdinalIgnoreCase))
        ?? throw new ApiFail(400, "not_configured", $"Le jeu « {gameId} » n'est pas configuré sur ce serveur.");

    string? SignerName(ContentSignature? signature) =>
        State.Keyring?.Keys.FirstOrDefault(k => k.KeyId == signature?.KeyId)?.Name;

    static JsonObject ParseObject(byte[] json) =>
        JsonNode.Parse(json.AsSpan().StartsWith((ReadOnlySpan<byte>)[0xEF, 0xBB, 0xBF]) ? json[3..] : json,
            new JsonNodeOptions { PropertyNameCaseInsensitive = true },
            new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true }) as JsonObject
        ?? throw new ApiFail(500, "error", "Manifeste en ligne illisible.");

    static byte[] Serialize(JsonNode node) => JsonSerializer.SerializeToUtf8Bytes(node, FileJson);

    ManifestSignatureState ManifestState(string gameId, byte[] manifest)
    {
        var root = ParseObject(manifest);
        var signature = root["signature"]?.Deserialize<ContentSignature>(ApiJson.Options);
        return new ManifestSignatureState
        {
            GameId = gameId, Version = root["version"]?.GetValue<string>() ?? "", Digest = ContentSigning.ManifestDigest(manifest),
            Signature = signature, SignerName = SignerName(signature),
        };
    }

    ChangelogState Changelog(string gameId, byte[] manifest)
    {
        var root = ParseObject(manifest);
        return new ChangelogState
        {
            GameId = gameId, ManifestVersion = root["version"]?.GetValue<string>() ?? "", ManifestSha256 = Files.Sha256(manifest),
            Entries = root["changelog"]?.Deserialize<List<ChangelogEntry>>(ApiJson.Options) ?? [],
        };
    }

    CatalogState CatalogState() => new()
    {
        Catalog = State.Catalog ?? new CatalogDocument(), PublishingEnabled = true, PublicUrl = PublicBase + "catalog/catalog.json",
    };

    MaintenanceState MaintenanceState() => new()
    {
        Document = State.Maintenance ?? MaintenanceRules.Defaults(), PublishingEnabled = true,
        PublicUrl = PublicBase + "catalog/maintenance.json", UpdatedBy = State.MaintenanceBy,
    };

    FeedbackFormsState FormsState() => new()
    {
        Document = State.Forms ?? FeedbackFormRules.Defaults(), PublishingEnabled = true,
        PublicUrl = PublicBase + "catalog/feedback-forms.json", UpdatedBy = State.FormsBy,
    };

    void MapContent(WebApplication app)
    {
        Admin(app, "GET", ApiRoutes.Catalog, "games.edit", false, _ => CatalogState());

        Admin(app, "PUT", ApiRoutes.Catalog, "games.edit", true, call =>
        {
            var request = call.Read<CatalogUpdateRequest>();
            var current = State.Catalog?.Revision ?? 0;
            if (request.BaseRevision != current)
                throw new ApiFail(409, "revision_conflict", "Le catalogue a été publié entre-temps : rechargez-le.");
            var catalog = request.Catalog;
            var errors = new List<string>();
            if (catalog.Format != CatalogDocument.FormatName || catalog.Version != CatalogDocument.CurrentVersion)
                errors.Add("Format de catalogue non pris en charge.");
            if (ContentSigning.HasDuplicateGames(catalog)) errors.Add("Deux jeux ne diffèrent que par la casse.");
            CatalogRules.Normalize(catalog, new Uri(PublicBase).Host, errors);
            if (CatalogRules.PublishedSize(catalog) > 49_152) errors.Add("Catalogue trop volumineux (48 Ko au plus).");
            if (errors.Count > 0) throw new ApiFail(400, "invalid_request", errors[0]);
            CheckContentSignature(call, "catalog", "catalog", ContentSigning.CatalogDigest(catalog), catalog.Signature);
            State.Catalog = catalog with { Revision = current + 1, UpdatedAt = DateTimeOffset.UtcNow };
            Files.WriteAtomic(Www("catalog/catalog.json"), JsonSerializer.SerializeToUtf8Bytes(State.Catalog, FileJson));
            call.Audit("catalog.publish", "catalog", $"révision {State.Catalog.Revision}");
            return CatalogState();
        });

        Admin(app, "PUT", "v1/catalog/images/{kind}", "games.edit", true, call =>
        {
            var kind = call.Route("kind");
            if (CatalogImages.Check(kind, call.Body, out var info) is { } problem) throw new ApiFail(400, "invalid_request", problem);
            var name = $"{Files.Sha256(call.Body)}.{info!.Format}";
            var path = Www($"catalog/{CatalogImages.FolderName}/{name}");
            var present = File.Exists(path);
            if (!present)
            {
                var stored = Directory.Exists(Path.GetDirectoryName(path)) ? new DirectoryInfo(Path.GetDirectoryName(path)!).GetFiles() : [];
                if (stored.Length >= CatalogImages.MaxStoredFiles || stored.Sum(f => f.Length) + call.Body.Length > CatalogImages.MaxStoredBytes)
                    throw new ApiFail(409, "storage_full", "Stockage des images du catalogue plein.");
                Files.WriteAtomic(path, call.Body);
            }
            call.Audit("catalog.image_upload", name, kind);
            return new CatalogImageUploaded { Url = ImagesBase + name, FileName = name, Width = info.Width, Height = info.Height, AlreadyPresent = present };
        }, CatalogImages.MaxRequestBytes);

        Admin(app, "GET", "v1/games/{gameId}/changelog", "changelog.edit|releases.publish", false, call =>
        {
            var gameId = CheckGame(call.Route("gameId"));
            return Changelog(gameId, ServedManifest(gameId) ?? throw new ApiFail(404, "not_found", "Aucune version en ligne pour ce jeu."));
        });

        Admin(app, "PUT", "v1/games/{gameId}/changelog/{version}", "changelog.edit", true, call =>
        {
            var gameId = CheckGame(call.Route("gameId"));
            var manifest = ServedManifest(gameId) ?? throw new ApiFail(404, "not_found", "Aucune version en ligne pour ce jeu.");
            var request = call.Read<ChangelogUpdateRequest>();
            if (request.BaseSha256 != Files.Sha256(manifest))
                throw new ApiFail(409, "revision_conflict", "Les notes de version ont changé entre-temps : rechargez-les.");
            var version = call.Route("version");
            if (request.Entry.Version != version || !ChangelogLimits.IsEditableVersion(version))
                throw new ApiFail(400, "invalid_request", "Version invalide.");
            if (ChangelogLimits.Check(request.Entry) is [var first, ..]) throw new ApiFail(400, "invalid_request", first);
            var root = ParseObject(manifest);
            var list = root["changelog"] as JsonArray ?? [];
            var index = list.ToList().FindIndex(e => e?["version"]?.GetValue<string>() == version);
            if (index < 0) throw new ApiFail(404, "not_found", $"La version {version} n'a pas de notes dans le manifeste en ligne.");
            var clean = ChangelogLimits.Normalize([request.Entry]).FirstOrDefault() ?? new ChangelogEntry { Version = version, Date = request.Entry.Date };
            list[index] = JsonSerializer.SerializeToNode(clean, ApiJson.Options);
            var bytes = Serialize(root);
            Files.WriteAtomic(ManifestPath(gameId), bytes);
            call.Audit("changelog.edit", gameId, version);
            return Changelog(gameId, bytes);
        }, ChangelogLimits.MaxEditRequestBytes);

        Admin(app, "GET", "v1/games/{gameId}/manifest/signature", "releases.publish", false, call =>
        {
            var gameId = CheckGame(call.Route("gameId"));
            return ManifestState(gameId, ServedManifest(gameId) ?? throw new ApiFail(404, "not_found", "Aucune version en ligne pour ce jeu."));
        });

        Admin(app, "POST", "v1/games/{gameId}/manifest/signature", "releases.publish", true, call =>
        {
            var gameId = CheckGame(call.Route("gameId"));
            var manifest = ServedManifest(gameId) ?? throw new ApiFail(404, "not_found", "Aucune version en ligne pour ce jeu.");
            var request = call.Read<ManifestSignRequest>();
            var digest = ContentSigning.ManifestDigest(manifest);
            if (request.Digest != digest) throw new ApiFail(409, "revision_conflict", "Le manifeste en ligne a changé : rechargez-le.");
            CheckContentSignature(call, "manifest", gameId, digest, request.Signature);
            var root = ParseObject(manifest);
            root["signature"] = JsonSerializer.SerializeToNode(request.Signature, ApiJson.Options);
            var bytes = Serialize(root);
            Files.WriteAtomic(ManifestPath(gameId), bytes);
            call.Audit("release.sign", gameId, root["version"]?.GetValue<string>());
            return ManifestState(gameId, bytes);
        });

        Admin(app, "GET", ApiRoutes.Signing, "admins.manage", false, _ => new SigningState
        {
            Keyring = State.Keyring, KeyringPublishingEnabled = true, KeyringPublicUrl = PublicBase + "catalog/keyring.json",
            RequireSignatures = Options.RequireSignatures,
            Manifests = State.Games.Select(g => ServedManifest(g) is { } m ? ManifestState(g, m) : null).OfType<ManifestSignatureState>().ToList(),
            Catalog = new CatalogSignatureState
            {
                Revision = State.Catalog?.Revision ?? 0, Digest = State.Catalog is { } c ? ContentSigning.CatalogDigest(c) : "",
                Signature = State.Catalog?.Signature, SignerName = SignerName(State.Catalog?.Signature),
            },
            FeedbackForms = new FeedbackFormsSignatureState
            {
                Revision = State.Forms?.Revision ?? 0, Digest = State.Forms is { } f ? FeedbackFormRules.Digest(f) : "",
                Signature = State.Forms?.Signature, SignerName = SignerName(State.Forms?.Signature),
            },
            Maintenance = new MaintenanceSignatureState
            {
                Revision = State.Maintenance?.Revision ?? 0, Enabled = State.Maintenance?.Enabled ?? false,
                Digest = State.Maintenance is { } m ? MaintenanceRules.Digest(m) : "",
                Signature = State.Maintenance?.Signature, SignerName = SignerName(State.Maintenance?.Signature),
            },
        });

        Admin(app, "PUT", ApiRoutes.Keyring, "admins.manage", true, call =>
        {
            KeyringDocument keyring;
            try { keyring = Keyring.Parse(call.Body) ?? throw new JsonException("vide"); }
            catch (JsonException e) { throw new ApiFail(400, "invalid_request", "Trousseau illisible : " + e.Message); }
            var errors = new List<string>();
            if (!Keyring.Validate(keyring, errors)) throw new ApiFail(400, "invalid_request", errors[0]);
            if (!Keyring.VerifyRoot(keyring, RootKeys, out var rejection)) throw new ApiFail(400, "signature_invalid", "Trousseau refusé : " + rejection + ".");
            if (keyring.Sequence <= (State.Keyring?.Sequence ?? 0))
                throw new ApiFail(409, "revision_conflict", $"Le trousseau en ligne a déjà le numéro {State.Keyring!.Sequence} : publiez un numéro supérieur.");
            State.Keyring = keyring;
            Files.WriteAtomic(Www("catalog/keyring.json"), Keyring.Serialize(keyring));
            call.Audit("keyring.publish", "keyring", $"numéro {keyring.Sequence}, {keyring.Keys.Count} clés");
            return keyring;
        }, Keyring.MaxBytes);

        Admin(app, "GET", ApiRoutes.Maintenance, null, false, _ => MaintenanceState());

        Admin(app, "PUT", ApiRoutes.Maintenance, "maintenance.manage", true, call =>
        {
            var request = call.Read<MaintenancePublishRequest>();
            var current = State.Maintenance?.Revision ?? 0;
            if (request.BaseRevision != current)
                throw new ApiFail(409, "revision_conflict", "Le mode maintenance a changé entre-temps : rechargez la page.");
            var document = request.Document;
            var errors = new List<string>();
            if (document.Revision != current + 1) errors.Add("Révision inattendue.");
            MaintenanceRules.Validate(document, errors, DateTimeOffset.UtcNow);
            if (errors.Count > 0) throw new ApiFail(400, "invalid_request", errors[0]);
            CheckContentSignature(call, "maintenance", "maintenance", MaintenanceRules.Digest(document), document.Signature);
            var wasEnabled = State.Maintenance?.Enabled ?? false;
            State.Maintenance = document with { UpdatedAt = DateTimeOffset.UtcNow };
            State.MaintenanceBy = call.Admin.DisplayName;
            Files.WriteAtomic(Www("catalog/maintenance.json"), MaintenanceRules.Serialize(State.Maintenance));
            call.Audit(document.Enabled == wasEnabled ? "maintenance.update" : document.Enabled ? "maintenance.enable" : "maintenance.disable",
                "maintenance", MaintenanceRules.Describe(document));
            return MaintenanceState();
        });

        Admin(app, "GET", ApiRoutes.FeedbackForms, "feedback.forms|feedback.read", false, _ => FormsState());

        Admin(app, "PUT", ApiRoutes.FeedbackForms, "feedback.forms", true, call =>
        {
            var request = call.Read<FeedbackFormsPublishRequest>();
            var current = State.Forms?.Revision ?? 0;
            if (request.BaseRevision != current)
                throw new ApiFail(409, "revision_conflict", "Les formulaires ont été publiés entre-temps : rechargez-les.");
            var document = request.Document;
            var errors = new List<string>();
            if (document.Revision != current + 1) errors.Add("Révision inattendue.");
            FeedbackFormRules.Validate(document, errors);
            if (errors.Count > 0) throw new ApiFail(400, "invalid_request", errors[0]);
            CheckContentSignature(call, "feedback-forms", "feedback-forms", FeedbackFormRules.Digest(document), document.Signature);
            State.Forms = document with { UpdatedAt = DateTimeOffset.UtcNow };
            State.FormsBy = call.Admin.DisplayName;
            Files.WriteAtomic(Www("catalog/feedback-forms.json"), FeedbackFormRules.Serialize(State.Forms));
            call.Audit("feedback.forms", "feedback-forms", $"révision {document.Revision}");
            return FormsState();
        }, FeedbackFormRules.MaxRequestBytes);

        Admin(app, "GET", "v1/files", "files.manage", false, call => Folder(CleanPath(call.Query("path") ?? "")));

        Admin(app, "POST", ApiRoutes.FilesDelete, "files.manage", true, call =>
        {
            var request = call.Read<ServerFileDeleteRequest>();
            var path = CleanPath(request.Path);
            var file = new FileInfo(Www(path));
            if (path.Length == 0 || !file.Exists) throw new ApiFail(404, "not_found", "Fichier introuvable.");
            var (status, reason) = StatusOf(path, InUse());
            if (status != "unused") throw new ApiFail(409, "conflict", reason ?? "Ce fichier est utilisé : il ne peut pas être supprimé.");
            if (file.Length != request.Size) throw new ApiFail(409, "conflict", "Le fichier a changé depuis l'affichage : rechargez le dossier.");
            file.Delete();
            call.Audit("files.delete", path, $"{request.Size} octets");
            return new ServerFileDeleteResult { Path = path, FreedBytes = request.Size };
        });

        Admin(app, "GET", "v1/games/{gameId}/objects/prune", "files.manage", false, call => PrunePreview(call, out _));

        Admin(app, "POST", "v1/games/{gameId}/objects/prune", "files.manage", true, call =>
        {
            var preview = PrunePreview(call, out var orphans);
            if (call.Read<ObjectsPruneRequest>().ManifestSha256 != preview.ManifestSha256 || preview.PublicationInProgress)
                throw new ApiFail(409, "conflict", "Une nouvelle version a été publiée, ou une publication est en cours : relancez l'analyse.");
            int deleted = 0, failed = 0;
            long freed = 0;
            foreach (var orphan in orphans)
                try { var length = orphan.Length; orphan.Delete(); deleted++; freed += length; }
                catch (IOException) { failed++; }
            call.Audit("files.prune", preview.GameId, $"{deleted} objets, {freed} octets");
            return new ObjectsPruneResult { GameId = preview.GameId, Deleted = deleted, FreedBytes = freed, Failed = failed };
        });
    }

    static string CleanPath(string path)
    {
        var segments = path.Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (segments.Any(s => s is "." or ".." || s.Contains(':')))
            throw new ApiFail(400, "invalid_request", "Chemin refusé.");
        return string.Join('/', segments);
    }

    /// <summary>Fichiers référencés par un manifeste en ligne, update.json ou le catalogue (chemins relatifs à www/).</summary>
    HashSet<string> InUse()
    {
        var used = new HashSet<string>(StringComparer.Ordinal);
        foreach (var dir in Directory.Exists(Www("games")) ? Directory.GetDirectories(Www("games")) : [])
        {
            var gameId = Path.GetFileName(dir);
            if (ServedManifest(gameId) is not { } manifest) continue;
            var content = ManifestContent.Parse(manifest);
            if (content.Archive?.Url is { Length: > 0 } archive) used.Add($"games/{gameId}/{archive}");
            foreach (var file in content.Files ?? [])
                if (PublishingLimits.IsValidSha256(file.Sha256)) used.Add($"games/{gameId}/{ManifestCheck.ObjectPath(file.Sha256)}");
        }
        try
        {
            if (File.Exists(Www("launcher/update.json")) &&
                JsonNode.Parse(File.ReadAllText(Www("launcher/update.json")))?["payload"]?.GetValue<string>() is { } payload &&
                JsonNode.Parse(Convert.FromBase64String(payload))?["file"]?.GetValue<string>() is { } launcher)
                used.Add("launcher/" + launcher);
        }
        catch (Exception e) when (e is JsonException or FormatException) { }
        foreach (var game in State.Catalog?.Games.Values ?? Enumerable.Empty<CatalogGame>())
            foreach (var image in new[] { game.Icon, game.Background })
                if (Uri.TryCreate(image, UriKind.Absolute, out var url) && CatalogImages.ExpectedSha256(url) is not null)
                    used.Add($"catalog/{CatalogImages.FolderName}/{Uri.UnescapeDataString(url.Segments[^1])}");
        return used;
    }

    static (string Status, string? Reason) StatusOf(string path, HashSet<string> inUse)
    {
        if (ProtectedFiles.Contains(path) || (path.StartsWith("games/", StringComparison.Ordinal) && path.EndsWith("/manifest.json", StringComparison.Ordinal)
            && path.Count(c => c == '/') == 2))
            return ("protected", "Fichier de description publié par la console : il ne se supprime pas ici.");
        return inUse.Contains(path) ? ("in_use", "Référencé par un manifeste en ligne, update.json ou le catalogue.") : ("unused", null);
    }

    ServerFolder Folder(string path)
    {
        var dir = new DirectoryInfo(path.Length == 0 ? WwwDir : Www(path));
        if (!dir.Exists) throw new ApiFail(404, "not_found", "Dossier introuvable.");
        var inUse = InUse();
        var entries = new List<ServerFileEntry>();
        var items = dir.GetFileSystemInfos().OrderBy(i => i is FileInfo).ThenBy(i => i.Name, StringComparer.Ordinal).ToList();
        foreach (var item in items.Take(2000))
        {
            var relative = path.Length == 0 ? item.Name : $"{path}/{item.Name}";
            if (item.LinkTarget is not null)
                entries.Add(new ServerFileEntry { Name = item.Name, IsDirectory = item is DirectoryInfo, Size = -1, Modified = item.LastWriteTimeUtc, Status = "link" });
            else if (item is DirectoryInfo sub)
            {
                var files = sub.GetFiles("*", SearchOption.AllDirectories);
                entries.Add(new ServerFileEntry
                {
                    Name = item.Name, IsDirectory = true, Size = files.Sum(f => f.Length), FileCount = files.Length,
                    Modified = item.LastWriteTimeUtc, Status = "directory",
                });
            }
            else
            {
                var (status, reason) = StatusOf(relative, inUse);
                entries.Add(new ServerFileEntry
                {
                    Name = item.Name, Size = ((FileInfo)item).Length, Modified = item.LastWriteTimeUtc, Status = status, Reason = reason,
                });
            }
        }
        var drive = new DriveInfo(Path.GetPathRoot(WwwDir)!);
        return new ServerFolder
        {
            Path = path, RootName = "www", Entries = entries, Truncated = items.Count > 2000,
            FreeBytes = drive.IsReady ? drive.AvailableFreeSpace : -1, TotalBytes = drive.IsReady ? drive.TotalSize : -1,
            PrunableGames = State.Games.Where(g => File.Exists(ManifestPath(g))).ToList(),
        };
    }

    ObjectsPrunePreview PrunePreview(Call call, out List<FileInfo> orphans)
    {
        var gameId = CheckGame(call.Route("gameId"));
        var manifest = ServedManifest(gameId) ?? throw new ApiFail(404, "not_found", "Aucune version en ligne pour ce jeu.");
        var content = ManifestContent.Parse(manifest);
        var referenced = (content.Files ?? []).Select(f => f.Sha256.ToLowerInvariant()).Where(PublishingLimits.IsValidSha256).ToHashSet();
        var objectsDir = Www($"games/{gameId}/objects");
        var stored = Directory.Exists(objectsDir)
            ? new DirectoryInfo(objectsDir).GetFiles("*.bin", SearchOption.AllDirectories).ToList() : [];
        orphans = stored.Where(f => !referenced.Contains(Path.GetFileNameWithoutExtension(f.Name))).ToList();
        var present = stored.Select(f => Path.GetFileNameWithoutExtension(f.Name)).ToHashSet();
        return new ObjectsPrunePreview
        {
            GameId = gameId, Version = ParseObject(manifest)["version"]?.GetValue<string>() ?? "", ManifestSha256 = Files.Sha256(manifest),
            ReferencedCount = referenced.Count, MissingCount = referenced.Count(r => !present.Contains(r)),
            OrphanCount = orphans.Count, OrphanBytes = orphans.Sum(f => f.Length),
            Examples = orphans.Take(10).Select(f => f.Name).ToList(),
            PublicationInProgress = State.Publications.Any(p => p.GameId == gameId && p.ExpiresAt > DateTimeOffset.UtcNow),
        };
    }
}
