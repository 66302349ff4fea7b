using System.IO;
using System.Net;
using System.Text.Json;
using GameLauncher.Contracts.Changelog;
using GameLauncher.Core.Models;
using GameLauncher.Core.Utils;

namespace GameLauncher.Core.Services;

/// <summary>
/// Historique des changelogs d'un jeu : lecture du manifest publié en ligne et fusion
/// de l'entrée de la version en cours dans l'historique.
/// </summary>
public static class ChangelogHistory
{
    /// <summary>
    /// Télécharge le manifest publié (https, ou http vers une adresse locale). Null si le
    /// serveur répond 404.
    /// </summary>
    public static async Task<GameManifest?> FetchPublishedAsync(HttpDownloader http, Uri url, CancellationToken ct = default)
    {
        // Plain http is only allowed to a loopback host; any other scheme throws before a request
        // is made.
        if (url.Scheme != Uri.UriSchemeHttps
            && !(url.Scheme == Uri.UriSchemeHttp && url.IsLoopback)) // serveurs locaux
            throw new ArgumentException($"Adresse du manifest en ligne : https:// attendu ({url}).");
        string raw;
        try { raw = await http.GetStringAsync(url, ct).ConfigureAwait(false); }
        catch (HttpRequestException ex) when (ex.StatusCode == HttpStatusCode.NotFound) { return null; }
        try
        {
            // A JSON null literal deserialises to null and is reported as an empty manifest.
            return JsonSerializer.Deserialize<GameManifest>(raw, JsonDefaults.Options)
                   ?? throw new InvalidDataException("manifest vide");
        }
        catch (JsonException ex) { throw new InvalidDataException($"manifest illisible : {ex.Message}", ex); }
    }

    /// <summary>
    /// Historique avec l'entrée de la version en cours en tête (elle remplace une entrée
    /// de même version) ; le résultat est borné par ChangelogLimits.
    /// </summary>
    public static List<ChangelogEntry> Build(IEnumerable<ChangelogEntry?>? history, ChangelogEntry entry)
    {
        // Null history and null entries are both tolerated and dropped.
        var entries = (history ?? []).OfType<ChangelogEntry>().ToList();
        // An empty current entry leaves the history unchanged apart from normalisation.
        if (!entry.IsEmpty)
        {
            // Version matching is case-sensitive, so "1.0" and "1.0A" remain separate entries.
            entries.RemoveAll(c => string.Equals(c.Version, entry.Version, StringComparison.Ordinal));
            entries.Insert(0, entry);
        }
        return ChangelogLimits.Normalize(entries);
    }
}
