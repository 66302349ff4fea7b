using GameLauncher.Core.Models;
using GameLauncher.Core.Services;
using GameLauncher.Core.Utils;

namespace GameLauncher.Core.SelfUpdate;

/// <summary>
/// Client de mise à jour du launcher hôte : récupération et vérification de la description,
/// téléchargement et vérification de l'exécutable.
/// </summary>
public sealed class LauncherUpdateClient
{
    private readonly HttpDownloader _http;
    private readonly IReadOnlyList<UpdateSignature.TrustedKey> _keys;

    /// <param name="manifestUri">URL du fichier de description (normalement https).</param>
    /// <param name="product">Produit attendu (description refusée sinon).</param>
    /// <param name="currentVersion">Version actuelle du launcher.</param>
    /// <param name="trustedKeys">Clés de confiance pour la signature de la description.</param>
    /// <param name="executablePath">Chemin de l'exécutable actuel (permissions, remplacement).</param>
    public LauncherUpdateClient(
        HttpDownloader http,
        Uri manifestUri,
        string product,
        Version currentVersion,
        IReadOnlyList<UpdateSignature.TrustedKey> trustedKeys,
        string executablePath)
    {
        // Checked in the constructor, so an insecure manifest address fails at construction and
        // never at check time.
        RequireSecure(manifestUri);
        _http = http;
        ManifestUri = manifestUri;
        Product = product;
        CurrentVersion = currentVersion;
        _keys = trustedKeys;
        ExecutablePath = executablePath;
    }

    public Uri ManifestUri { get; }

    public string Product { get; }

    public Version CurrentVersion { get; }

    public string ExecutablePath { get; }

    /// <summary>
    /// Vérifie si une nouvelle version est publiée. La taille du descripteur et sa cohérence sont
    /// contrôlées ; la version disponible déclarée est récupérée pour l'affichage.
    /// </summary>
    public async Task<LauncherUpdateCheck> CheckAsync(CancellationToken ct = default)
    {
        // Descripteur limité à 256 Kio.
        var text = await _http.GetStringAsync(ManifestUri, 256 * 1024, ct).ConfigureAwait(false);
        // The signature is checked here, before the content is trusted.
        var release = UpdateSignature.ReadRelease(text, _keys);

        // A correctly signed description for another product is still refused.
        if (!string.Equals(release.Product, Product, StringComparison.OrdinalIgnoreCase))
            throw new UpdateSecurityException(
                $"Description de mise à jour refusée : elle concerne « {release.Product} » et non « {Product} ».");

        var remoteVersion = release.ParsedVersion;
        if (remoteVersion <= CurrentVersion)
        {
            Log.Info($"Launcher à jour ({VersionUtil.Display(CurrentVersion)} ; serveur : {VersionUtil.Display(remoteVersion)}).");
            return new LauncherUpdateCheck(CurrentVersion, null, null);
        }

        // The relative File is resolved against the manifest URI. Its scheme is checked again in
        // case File is an absolute URL.
        var uri = new Uri(ManifestUri, release.File);
        RequireSecure(uri);

        Log.Info($"Nouvelle version du launcher disponible : {VersionUtil.Display(remoteVersion)} "
               + $"(actuelle {VersionUtil.Display(CurrentVersion)}, {Format.Bytes(release.Size)}).");
        return new LauncherUpdateCheck(CurrentVersion, release, uri);
    }

    /// <summary>
    /// Télécharge la version du launcher à côté de l'exécutable actuel sous le nom
    /// <c>&lt;exécutable&gt;.&lt;version&gt;.download</c>.
    /// Le fichier est vérifié (taille puis SHA-256) avant d'être accepté ; s'il est déjà complet
    /// d'une tentative précédente et reste conforme, on s'en sert sans retélécharger ; s'il est
    /// incomplet, le téléchargement reprend ; sinon il est supprimé et repris à zéro.
    /// </summary>
    public async Task<string> DownloadAsync(LauncherUpdateCheck check, IProgress<OperationProgress>? progress, CancellationToken ct)
    {
        if (!check.IsAvailable)
            throw new InvalidOperationException("Aucune mise à jour à télécharger.");

        var release = check.Release!;
        // Checked before downloading, so an unwritable folder fails before any transfer.
        ExecutableSwapper.EnsureDirectoryWritable(ExecutablePath);
        string staged = ExecutableSwapper.GetDownloadPath(ExecutablePath, release.ParsedVersion);

        // Resuming means a partial file of the right version is continued instead of starting
        // over.
        if (File.Exists(staged))
        {
            long existing = new FileInfo(staged).Length;
            bool complete = existing == release.Size
                && FileHasher.HashEquals(
                    await FileHasher.ComputeSha256Async(staged, null, ct).ConfigureAwait(false),
                    release.Sha256);
            if (complete)
            {
                Log.Info($"Launcher {VersionUtil.Display(release.ParsedVersion)} déjà téléchargé et intact : {staged}");
                progress?.Report(new OperationProgress("Téléchargement du launcher", "Déjà téléchargé.", 100, false));
                return staged;
            }
            // A file at or above the expected size that fails the hash cannot be resumed, so it is
            // deleted. A shorter file is kept and the download continues from it.
            if (existing >= release.Size)
                FileUtil.TryDeleteFile(staged);
        }

        var tracker = new ByteProgressTracker("Téléchargement du launcher", release.Size, progress);
        long reported = 0;
        // The callback receives an absolute position; only the increase since the last report is
        // added. Example: 1000 then 3000 adds 1000 then 2000.
        await Retry.RunAsync(_ => _http.DownloadToFileAsync(
            check.DownloadUri!, staged, release.Size,
            position =>
            {
                tracker.Add(position - reported);
                reported = position;
            },
            true, ct), 3, ct, "launcher").ConfigureAwait(false);

        progress?.Report(new OperationProgress(
            "Vérification du launcher", "Contrôle de l'empreinte SHA-256…", 100, true));

        // The whole file is checked again after the download, since a resumed file mixes old and
        // new bytes.
        long size = new FileInfo(staged).Length;
        string actual = await FileHasher.ComputeSha256Async(staged, null, ct).ConfigureAwait(false);
        if (size != release.Size || !FileHasher.HashEquals(actual, release.Sha256))
        {
            FileUtil.TryDeleteFile(staged);
            Log.Error($"Launcher téléchargé refusé : taille {size} (attendue {release.Size}), SHA-256 {actual} (attendu {release.Sha256}).");
            throw new UpdateSecurityException(
                "Le fichier téléchargé ne correspond pas à la version publiée (empreinte différente). "
              + "Il a été supprimé ; rien n'a été modifié.");
        }

        Log.Info($"Launcher {VersionUtil.Display(release.ParsedVersion)} téléchargé et vérifié : {staged}");
        return staged;
    }

    /// <summary>Toute URL de mise à jour passe par HTTPS (http:// accepté seulement vers la machine locale).</summary>
    public static void RequireSecure(Uri uri)
    {
        // A relative URI would have no scheme to check.
        if (!uri.IsAbsoluteUri)
            throw new UpdateSecurityException($"Adresse de mise à jour invalide : {uri}");

        if (string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
            return;

        // Plain http is accepted only for loopback addresses, for local testing.
        if (string.Equals(uri.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase) && uri.IsLoopback)
            return;

        throw new UpdateSecurityException(
            $"Adresse de mise à jour refusée (HTTPS obligatoire) : {uri}");
    }
}
