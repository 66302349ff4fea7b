using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using GameLauncher.Contracts;
using GameLauncher.Contracts.Catalog;
using GameLauncher.Core.Services;
using GameLauncher.Core.Trust;
using GameLauncher.Core.Utils;

namespace GameLauncher.Core.Catalog;

/// <summary>
/// Catalogue d'opérateur : son document tel que signé, plus ses images. Tout est en cache sur disque :
/// la page lit ce cache d'abord et ne reçoit que des chemins locaux, sans avis de sécurité au milieu.
/// </summary>
public sealed class CatalogService
{
    public const long MaxImageBytes = 4194304L;
    private const string FolderName = "catalog";

    private readonly Func<Uri, long, CancellationToken, Task<byte[]>> _download;
    private readonly Uri _catalogUrl;
    private readonly ContentTrustService? _trust;

    public CatalogService(HttpDownloader http, string dataDirectory, Uri catalogUrl, ContentTrustService? trust = null)
        : this(http.GetBytesAsync, dataDirectory, catalogUrl, trust)
    {
    }

    /// <summary>
    /// Keyed by local path, ignoring case, so callers asking for the same image share one download
    /// task.
    /// </summary>
    private readonly ConcurrentDictionary<string, Lazy<Task<string?>>> _imageDownloads =
        new(StringComparer.OrdinalIgnoreCase);

    public CatalogService(Func<Uri, long, CancellationToken, Task<byte[]>> download, string dataDirectory,
        Uri catalogUrl, ContentTrustService? trust = null)
    {
        _download = download;
        _catalogUrl = catalogUrl;
        _trust = trust;
        Directory = Path.Combine(dataDirectory, FolderName);
        CachePath = Path.Combine(Directory, "catalog.json");
        ImagesDirectory = Path.Combine(Directory, "images");
    }
    public string   Directory     { get; }
    public string   CachePath     { get; }
    public string   ImagesDirectory { get; }

    /// <summary>Le catalogue en cache, normalisé ; null s'il manque, s'il est illisible ou invalide.</summary>
    public CatalogDocument? LoadCached()
    {
        try
        {
            // The 49152-byte cap is checked before reading, so an oversized file never gets
            // parsed.
            if (!File.Exists(CachePath) || new FileInfo(CachePath).Length > 49152L)
                // Un fichier plus gros que la limite n'est pas un catalogue écrit par le launcher.
                return null;
            // Relue au même format que `FetchAsync` : un cache décalé n'est jamais réaffiché silencieusement.
            // Son empreinte est revérifiée d'abord, au même endroit qu'un catalogue qui vient du réseau :
            // un autre programme peut réécrire le cache hors du launcher, et c'est lui qui s'affiche hors connexion.
            var document = ParseRaw(File.ReadAllBytes(CachePath));
            if (document is null)
                return null;
            // The cached document is checked for trust just like a fetched one, because the cache
            // is what appears when offline.
            if (_trust is not null && !_trust.VerifyCachedCatalog(document))
                return null;
            return CatalogRules.Normalize(document, _catalogUrl.Host, new List<string>());
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or InvalidDataException)
        {
            Log.Warn("Catalogue en cache illisible : " + ex.Message);
            return null;
        }
    }

    /// <summary>Vérifie l'empreinte signée, puis remplace le cache. Null si le catalogue est absent ou injoignable.</summary>
    public async Task<CatalogDocument?> FetchAsync(CancellationToken ct = default)
    {
        byte[] bytes;
        try
        {
            // The download is capped at ApiJson.MaxResponseBytes. Network failures and
            // cancellation are logged and return null, and the previous cache stays.
            bytes = await _download(_catalogUrl, ApiJson.MaxResponseBytes, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is HttpRequestException or TimeoutException or IOException or OperationCanceledException)
        {
            Log.Warn("Catalogue de l'hôte indisponible : " + ex.Message);
            return null;
        }
        CatalogDocument? document;
        try
        {
            document = ParseRaw(bytes);
        }
        catch (Exception ex) when (ex is JsonException or InvalidDataException)
        {
            Log.Warn("Catalogue de l'hôte illisible : " + ex.Message);
            return null;
        }
        if (document is null)
            return null;
        // Nothing is written to the cache unless verification passes, so the cache only ever holds
        // a document that passed the check.
        if (_trust is not null && !await _trust.VerifyCatalogAsync(document, ct).ConfigureAwait(false))
            return null;
        var merged = CatalogRules.Normalize(document, _catalogUrl.Host, new List<string>());
        try
        {
            System.IO.Directory.CreateDirectory(Directory);
            // The raw bytes that were received are stored, not the normalized document, so
            // LoadCached re-parses and re-verifies the same content.
            File.WriteAllBytes(CachePath, bytes);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Warn("Catalogue non écrit en cache : " + ex.Message);
        }
        return merged;
    }

    private static CatalogDocument? ParseRaw(byte[] bytes)
    {
        // A leading UTF-8 byte order mark is removed before deserializing.
        var text = Encoding.UTF8.GetString(bytes).TrimStart('\uFEFF');
        var document = JsonSerializer.Deserialize<CatalogDocument>(text, ApiJson.Options)
                       ?? throw new InvalidDataException("catalogue vide");
        // Any format other than "gamelauncher-catalog" version 1 returns null rather than
        // throwing, and both callers treat that as no catalog.
        if (document.Format != "gamelauncher-catalog" || document.Version != 1)
        {
            // Un catalogue dans une version plus récente est ignoré, pas forcé : une page qui ne reconnaît
            // pas son propre format ne doit pas s'afficher au hasard.
            Log.Warn($"Catalogue ignoré : format « {document.Format} » version {document.Version} non pris en charge par cette version du launcher.");
            return null;
        }
        return document;
    }

    /// <summary>Chemin local d'une image déjà en cache, sans réseau ; null si elle n'y est pas.</summary>
    public string? CachedImage(string? url)
    {
        var path = ImagePath(url);
        if (path is null)
            return null;
        return File.Exists(path) ? path : null;
    }

    /// <summary>
    /// Chemin local de l'image, déjà en cache ou téléchargée sur le coup ; null si l'URL n'appartient pas à
    /// l'hôte, ou le téléchargement a échoué.
    /// <para>
    /// Un seul téléchargement à la fois pour une image donnée (`_imageDownloads`), partagé entre tous les
    /// appelants qui la demandent en même temps : une image n'est jamais téléchargée deux fois en parallèle.
    /// </para>
    /// </summary>
    /// <param name="url">URL de l'image sur l'hôte du catalogue.</param>
    public Task<string?> GetImageAsync(string? url)
    {
        var path = ImagePath(url);
        if (path is null)
            return Task.FromResult<string?>(null);
        if (File.Exists(path))
            return Task.FromResult<string?>(path);
        // `ConcurrentDictionary.GetOrAdd` peut appeler la fabrique depuis plusieurs threads si deux appels arrivent
        // en même temps : c'est sans conséquence, seul le `Lazy` retenu par le dictionnaire est lu et exécuté.
        return _imageDownloads
            .GetOrAdd(path, _ => new Lazy<Task<string?>>(() => DownloadImageAsync(url!, path)))
            .Value;
    }

    private async Task<string?> DownloadImageAsync(string url, string path)
    {
        // A unique temporary name keeps a failed or concurrent write away from the final path. The
        // move at the end puts the file in place only after the checks pass.
        var temp = $"{path}.{Guid.NewGuid():N}.tmp";
        try
        {
            // Images are capped at MaxImageBytes, 4 MiB, and use no cancellation token because the
            // task is shared among callers.
            var bytes = await _download(new Uri(url), MaxImageBytes, CancellationToken.None).ConfigureAwait(false);
            if (!IsPngOrJpeg(bytes))
                throw new InvalidDataException("ce n'est pas une image PNG ou JPEG");
            // L'URL porte la signature du catalogue : ce que reçoit l'interface ne peut pas différer de
            // ce que l'opérateur a signé.
            var expected = CatalogImages.ExpectedSha256(new Uri(url));
            // When the URL carries no expected hash, only the PNG/JPEG signature check applies.
            if (expected is not null
                && !string.Equals(Convert.ToHexString(SHA256.HashData(bytes)), expected, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("son contenu ne correspond pas à l'empreinte de son nom (image modifiée sur le serveur ?)");
            System.IO.Directory.CreateDirectory(ImagesDirectory);
            await File.WriteAllBytesAsync(temp, bytes).ConfigureAwait(false);
            File.Move(temp, path, overwrite: true);
            return path;
        }
        catch (Exception ex) when (ex is HttpRequestException or TimeoutException or IOException
            or UnauthorizedAccessException or InvalidDataException or OperationCanceledException)
        {
            FileUtil.TryDeleteFile(temp);
            Log.Warn($"Image du catalogue indisponible ({url}) : {ex.Message}");
            return null;
        }
        finally
        {
            // The entry is removed on success or failure, so a later call can retry a failed
            // image; once the file exists, callers get it without a download.
            _imageDownloads.TryRemove(path, out _);
        }
    }

    /// <param name="catalog">Catalogue courant : seules les images qu'il cite restent en cache.</param>
    public void PruneImages(CatalogDocument catalog)
    {
        try
        {
            if (!System.IO.Directory.Exists(ImagesDirectory))
                return;
            // The keep set passes each URL through ImagePath, so images from another host or under
            // a non-HTTPS URL are never kept.
            var keep = catalog.Games.Values.SelectMany(g => new[] { g.Icon, g.Background })
                .Select(ImagePath).Where(p => p is not null).ToHashSet(StringComparer.OrdinalIgnoreCase)!;
            // Files in the folder that the catalog does not cite are deleted, including temporary
            // files once they are an hour old.
            foreach (var file in System.IO.Directory.GetFiles(ImagesDirectory))
                if (!keep.Contains(file)
                    // Un téléchargement peut être en cours : on ne touche pas un fichier temporaire de moins d'une heure.
                    && (!file.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase)
                        || DateTime.UtcNow - File.GetLastWriteTimeUtc(file) >= TimeSpan.FromHours(1)))
                    FileUtil.TryDeleteFile(file);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Warn("Nettoyage des images du catalogue : " + ex.Message);
        }
    }

    /// <summary>
    /// Où cette URL d'image se range chez nous. Nom dérivé de l'URL entière : le launcher ne relaie que
    /// les images de SON hôte, l'URL absolue le fait foi (cf. GameLauncher.Contracts.Catalog.CatalogImages).
    /// </summary>
    private string? ImagePath(string? url)
    {
        // Only absolute URLs on the catalog host over HTTPS are accepted, or HTTP on loopback;
        // anything else gets no cache path and no download.
        if (string.IsNullOrWhiteSpace(url) || !Uri.TryCreate(url, UriKind.Absolute, out var uri)
            || !string.Equals(uri.Host, _catalogUrl.Host, StringComparison.OrdinalIgnoreCase)
            || (uri.Scheme != Uri.UriSchemeHttps
                && !(uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback)))
            return null;
        // Any path that does not end in .png is stored as .jpg, whatever its real extension.
        var extension = uri.AbsolutePath.EndsWith(".png", StringComparison.OrdinalIgnoreCase) ? ".png" : ".jpg";
        // The name is the first 32 hex characters of the SHA-256 of the full absolute URL,
        // lowercased, so the same URL always maps to the same file.
        var key = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(uri.AbsoluteUri))).Substring(0, 32).ToLowerInvariant();
        return Path.Combine(ImagesDirectory, key + extension);
    }

    /// <summary>Reconnaît les signatures PNG et JPEG.</summary>
    internal static bool IsPngOrJpeg(ReadOnlySpan<byte> data) =>
        data.StartsWith(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A })
        || data.StartsWith(new byte[] { 0xFF, 0xD8, 0xFF });
}
