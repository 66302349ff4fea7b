using System.Text.Json;
using GameLauncher.Core.Models;
using GameLauncher.Core.Trust;
using GameLauncher.Core.Utils;

namespace GameLauncher.Core.Services;

/// <summary>
/// Récupère le manifest publié d'un jeu (ManifestUrl de launcher.json), le valide et vérifie sa
/// signature quand un service de confiance est fourni.
/// </summary>
public sealed class ManifestClient
{
    private readonly HttpDownloader _http;
    private readonly Uri _manifestUrl;
    private readonly ContentTrustService? _trust;
    private readonly string _gameId;

    public ManifestClient(HttpDownloader http, Uri manifestUrl, ContentTrustService? trust, string gameId)
    {
        _http = http;
        _manifestUrl = manifestUrl;
        _trust = trust;
        _gameId = gameId;
    }

    /// <summary>
    /// Le manifest validé, avec son <see cref="GameManifest.SourceUri"/>. Lève
    /// <see cref="ContentSecurityException"/> si sa signature est refusée (contentSigning « require »).
    /// </summary>
    public async Task<GameManifest> FetchAsync(CancellationToken ct)
    {
        var json = await _http.GetStringAsync(_manifestUrl, ct).ConfigureAwait(false);
        GameManifest manifest;
        try
        {
            manifest = JsonSerializer.Deserialize<GameManifest>(json, JsonDefaults.Options)
                       ?? throw new InvalidDataException("manifest vide");
        }
        catch (JsonException ex)
        {
            throw new InvalidDataException($"Manifest illisible : {ex.Message}", ex);
        }
        manifest.SourceUri = _manifestUrl;
        manifest.Validate();
        if (_trust is not null)
            await _trust.VerifyManifestAsync(manifest, _gameId, ct).ConfigureAwait(false);
        return manifest;
    }
}
