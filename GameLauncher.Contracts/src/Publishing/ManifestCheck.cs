/*
 * Validates a publication manifest given as raw JSON bytes and, when every check passes, condenses
 * it into a ManifestSummary. Check parses the bytes, then inspects format, game id, version,
 * objects base URL, archive, file list, executable and changelog in turn. It adds a message to the
 * caller's list for each failure rather than stopping at the first. The file list fills a
 * case-insensitive path set that the executable check then reads, so files must be checked before
 * it. The private helpers Get, Text and Number read properties by case-insensitive name and turn
 * wrong types into null or -1.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace GameLauncher.Contracts.Publishing;

/// <summary>
/// Contrôle d'un manifeste avant publication (format, version, archive, fichiers, exécutable).
/// </summary>
public static partial class ManifestCheck
{
    /// <summary>
    /// Anchored with \A and \z so that a trailing newline cannot slip through as it would with $;
    /// the version has 1 to 64 letters, digits or . _ + -.
    /// </summary>
    [GeneratedRegex(@"\A[A-Za-z0-9._+\-]{1,64}\z")]
    private static partial Regex VersionRegex();

    /// <summary>
    /// Matches a bare file name: a letter or digit, then up to 127 more allowed characters with no
    /// slash, then .zip in any case, so "Game-1.2.ZIP" passes and "sub/game.zip" fails.
    /// </summary>
    [GeneratedRegex(@"\A[A-Za-z0-9][A-Za-z0-9._+\-]{0,127}\.zip\z", RegexOptions.IgnoreCase)]
    private static partial Regex ArchiveNameRegex();

    public static bool IsValidVersion(string? version) => version is not null && VersionRegex().IsMatch(version);

    private static readonly JsonDocumentOptions ReadOptions = new()
    { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true, MaxDepth = 64 };

    private static ReadOnlySpan<byte> Utf8Bom => [0xEF, 0xBB, 0xBF];

    /// <param name="expectedGameId">Identifiant du jeu concerné.</param>
    /// <param name="expectedVersion">
    /// Version de la publication : le manifeste doit décrire celle-là, sinon un manifeste d'une
    /// autre version serait téléversé et servi sous cette URL.
    /// </param>
    public static ManifestSummary? Check(
        ReadOnlySpan<byte> json, string expectedGameId, string expectedVersion, List<string> errors)
    {
        // The BOM is dropped before the size check, so the limit applies to the JSON content only.
        if (json.StartsWith(Utf8Bom)) json = json[3..];
        if (json.Length > PublishingLimits.MaxManifestBytes)
        {
            errors.Add("Manifest trop volumineux.");
            return null;
        }

        JsonDocument document;
        // The bytes are copied into an array because the document keeps reading from the memory it
        // is given, and a span cannot outlive this call.
        try { document = JsonDocument.Parse(json.ToArray(), ReadOptions); }
        catch (JsonException ex)
        {
            errors.Add("Manifest illisible : " + ex.Message);
            return null;
        }

        // Every JsonElement, including those read by NotesTitle, is used inside this block; the
        // summary holds only strings and numbers, so nothing refers to the disposed document.
        using (document)
        {
            JsonElement root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                errors.Add("Manifest illisible : objet JSON attendu.");
                return null;
            }

            // formatVersion is optional; when present it must be a number equal to 1, so 1.0
            // passes and the string "1" fails.
            if (Get(root, "formatVersion") is { } formatVersion
                && (formatVersion.ValueKind != JsonValueKind.Number || formatVersion.GetDouble() != 1))
            {
                errors.Add("Format de manifest non pris en charge (formatVersion 1 attendu).");
            }

            string? gameId = Text(root, "gameId");
            // A missing or non-string gameId gives null, which never equals a non-null expected
            // id.
            if (!string.Equals(gameId, expectedGameId, StringComparison.OrdinalIgnoreCase))
                errors.Add($"Ce manifest est celui du jeu « {gameId} », pas de « {expectedGameId} ».");

            string? version = Text(root, "version");
            // The expected version is compared only when the version is well formed, and the
            // comparison is case-sensitive, so "1.0-Beta" does not match "1.0-beta".
            if (!IsValidVersion(version))
                errors.Add($"Version « {version} » invalide (lettres, chiffres, « . », « _ », « + », « - »).");
            else if (expectedVersion is not null && !string.Equals(version, expectedVersion, StringComparison.Ordinal))
                errors.Add($"Le manifest est celui de la version {version}, pas {expectedVersion}.");

            string? objectsBaseUrl = Text(root, "objectsBaseUrl");
            // An absent or empty value is accepted; otherwise only the two exact spellings pass.
            if (!string.IsNullOrEmpty(objectsBaseUrl)
                && objectsBaseUrl is not ("objects/" or "objects"))
            {
                errors.Add($"« objectsBaseUrl » doit être « objects/ » (manifest produit par ManifestBuilder), pas « {objectsBaseUrl} ».");
            }

            string archiveName = "", archiveSha256 = "";
            long archiveSize = 0;
            if (Get(root, "archive") is { ValueKind: JsonValueKind.Object } archive)
            {
                archiveName   = Text(archive, "url") ?? "";
                // Hashes are lowercased here so the summary and the later comparisons use one
                // case.
                archiveSha256 = (Text(archive, "sha256") ?? "").ToLowerInvariant();
                // Number yields -1 when the size is missing, non-integer or out of Int64 range,
                // and the size check below then rejects it.
                archiveSize   = Number(archive, "size");
                // Simple nom de fichier, résolu à côté du manifest.
                if (!ArchiveNameRegex().IsMatch(archiveName))
                    errors.Add($"Archive « {archiveName} » : simple nom de fichier .zip attendu (à côté du manifest).");
                if (!PublishingLimits.IsValidSha256(archiveSha256)) errors.Add("Archive : empreinte SHA-256 invalide.");
                if (archiveSize <= 0 || archiveSize > PublishingLimits.MaxArchiveBytes)
                    errors.Add("Archive : taille invalide.");
            }
            else errors.Add("Archive absente du manifest.");

            // Maps each distinct content hash to its size, so two files with identical content
            // share one entry.
            var objects = new Dictionary<string, long>(StringComparer.Ordinal);
            // Paths are compared after backslashes become slashes, and case is ignored, so
            // "Data/A.bin" and "data\a.bin" count as duplicates.
            var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            long totalSize = 0;
            int fileCount = 0;

            if (Get(root, "files") is { ValueKind: JsonValueKind.Array } files)
            {
                fileCount = files.GetArrayLength();
                if (fileCount == 0) errors.Add("Aucun fichier dans le manifest.");
                // When the count is over the limit, no entry is inspected; an empty array reaches
                // the else branch with nothing to loop over.
                if (fileCount > PublishingLimits.MaxFiles) errors.Add($"Trop de fichiers ({fileCount} ; {PublishingLimits.MaxFiles} au plus).");
                else
                {
                    int index = 0;
                    foreach (JsonElement entry in files.EnumerateArray())
                    {
                        index++;
                        // Stops once more than 20 messages exist; the remaining entries are
                        // skipped because the result is already null.
                        if (errors.Count > 20) break;
                        if (entry.ValueKind != JsonValueKind.Object) { errors.Add($"Fichier n° {index} invalide."); continue; }

                        string path   = Text(entry, "path") ?? "";
                        string sha256 = (Text(entry, "sha256") ?? "").ToLowerInvariant();
                        long size     = Number(entry, "size");

                        // The duplicate check runs only for paths that passed the safety check, so
                        // an unsafe path never enters the set.
                        if (!IsSafeRelativePath(path)) errors.Add($"Chemin non autorisé : « {path} ».");
                        else if (!paths.Add(path.Replace('\\', '/'))) errors.Add($"Fichier en double : « {path} ».");

                        // Only the first failing condition is reported: the hash, then the size
                        // range, then agreement with an earlier file that has the same hash.
                        if (!PublishingLimits.IsValidSha256(sha256)) errors.Add($"« {path} » : empreinte SHA-256 invalide.");
                        else if (size < 0 || size > PublishingLimits.MaxObjectBytes)
                            errors.Add($"« {path} » : taille invalide.");
                        else if (objects.TryGetValue(sha256, out long previousSize) && previousSize != size)
                            errors.Add($"« {path} » : même empreinte qu'un autre fichier mais taille différente.");
                        else
                        {
                            objects[sha256] = size;
                            // totalSize adds every accepted file, repeats of a hash included: two
                            // 10-byte files with the same content give one object but a total of
                            // 20.
                            totalSize += size;
                        }
                    }
                }
            }
            else errors.Add("Liste des fichiers absente du manifest.");

            // Backslashes are normalised the same way as in paths so the lookup matches, and the
            // set's comparer makes the lookup case-insensitive.
            string executable = (Text(root, "executable") ?? "").Replace('\\', '/');
            if (string.IsNullOrWhiteSpace(executable)) errors.Add("Exécutable absent du manifest.");
            else if (!paths.Contains(executable)) errors.Add($"L'exécutable « {executable} » ne fait pas partie des fichiers.");

            // changelog is optional and may be null; any other kind that is not an array is an
            // error.
            if (Get(root, "changelog") is { } changelog && changelog.ValueKind is not (JsonValueKind.Array or JsonValueKind.Null))
                errors.Add("Notes de version (« changelog ») : liste attendue.");

            // Any message in the list makes the result null, including messages the caller put
            // there before the call.
            if (errors.Count > 0) return null;

            // version is non-null here because an invalid version would already have added an
            // error.
            string? notesTitle = NotesTitle(root, version!);
            return new ManifestSummary(gameId!, version!, executable, archiveName, archiveSize, archiveSha256,
                objects, fileCount, totalSize, notesTitle);
        }
    }

    /// <summary>Chemin relatif sûr : sans « .. », sans chemin absolu, sans caractère de contrôle.</summary>
    public static bool IsSafeRelativePath(string? path)
    {
        // Rejects blank or over-1024-character paths, control characters, a leading slash or
        // backslash, any colon, and empty, "." or ".." segments, so "a//b", "a/" and "C:\x" fail
        // while "bin/game.exe" passes.
        if (string.IsNullOrWhiteSpace(path) || path.Length > 1024) return false;
        if (path.Any(char.IsControl)) return false;
        string normalized = path.Replace('\\', '/');
        if (normalized.StartsWith('/') || normalized.Contains(':')) return false;
        return normalized.Split('/').All(static segment => segment.Length > 0 && segment is not "." and not "..");
    }

    /// <summary>Chemin relatif d'un objet d'après son empreinte SHA-256.</summary>
    public static string ObjectPath(string sha256) => $"objects/{sha256[..2].ToLowerInvariant()}/{sha256.ToLowerInvariant()}.bin";

    /// <summary>
    /// Returns the title of the first object entry in changelog whose version matches exactly, or
    /// null when there is no such entry or it has no string title.
    /// </summary>
    private static string? NotesTitle(JsonElement root, string version)
    {
        if (Get(root, "changelog") is not { ValueKind: JsonValueKind.Array } changelog) return null;
        foreach (JsonElement entry in changelog.EnumerateArray())
            if (entry.ValueKind == JsonValueKind.Object && Text(entry, "version") == version)
                return Text(entry, "title");
        return null;
    }

    /// <summary>
    /// Property names match regardless of case, and the first match in document order wins, so
    /// "GameId" and "gameid" are read alike.
    /// </summary>
    private static JsonElement? Get(JsonElement element, string name)
    {
        foreach (JsonProperty property in element.EnumerateObject())
            if (string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase)) return property.Value;
        return null;
    }

    /// <summary>
    /// A property that exists but is not a string gives null, just like a missing one.
    /// </summary>
    private static string? Text(JsonElement element, string name)
        => Get(element, name) is { ValueKind: JsonValueKind.String } value ? value.GetString() : null;

    /// <summary>
    /// Missing, non-numeric, fractional or out-of-range values all give -1, and both callers treat
    /// -1 as invalid.
    /// </summary>
    private static long Number(JsonElement element, string name)
        => Get(element, name) is { ValueKind: JsonValueKind.Number } value && value.TryGetInt64(out long result) ? result : -1;
}
