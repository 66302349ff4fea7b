using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using GameLauncher.Core.Trust;
using GameLauncher.Core.Utils;

namespace GameLauncher.Core.Models;

/// <summary>
/// Configuration d'un jeu, lue depuis launcher.json : les champs du jeu sont à la
/// racine de l'objet.
/// </summary>
public sealed class LauncherConfig
{
    public string GameId { get; set; } = "MonJeu";
    public string GameName { get; set; } = "Mon Jeu";
    public string Publisher { get; set; } = "Selnorel";
    public string Tagline { get; set; } = "";
    public string ManifestUrl { get; set; } = "";
    public string DefaultInstallDirectory { get; set; } = @"C:\Games\Mon Jeu";
    public string GameExecutable { get; set; } = "MonJeu.exe";
    public string GameArguments { get; set; } = "";
    public string? WebsiteUrl { get; set; }
    public string? Icon { get; set; }
    public string? Background { get; set; }

    /// <summary>
    /// Libellé optionnel à l'affichage. Jamais utilisé pour les noms de dossiers,
    /// ancrés sur GameId/GameName.
    /// </summary>
    [JsonIgnore] public string? DisplayName { get; set; }

    /// <summary>Libellé à montrer (DisplayName si fourni, sinon GameName).</summary>
    [JsonIgnore] public string ShownName => string.IsNullOrWhiteSpace(DisplayName) ? GameName : DisplayName;

    /// <summary>Description du jeu (non lue depuis launcher.json).</summary>
    [JsonIgnore] public string? Description { get; set; }
    public int UpdateCheckIntervalMinutes { get; set; } = 30;
    public string Theme { get; set; } = "default";

    /// <summary>
    /// Surcharge ("gameDataFolder" dans launcher.json) du chemin relatif du dossier
    /// de données du jeu ; Publisher\GameName par défaut.
    /// </summary>
    public string? GameDataFolder { get; set; }

    /// <summary>
    /// Chemin relatif (« Société\Jeu ») du dossier de données du jeu : surcharge
    /// "gameDataFolder" ou, par défaut, « Publisher\GameName ».
    /// </summary>
    public string GameDataRelativePath =>
        (string.IsNullOrWhiteSpace(GameDataFolder) ? Path.Combine(Publisher, GameName) : GameDataFolder.Trim())
        .Replace('/', '\\').Trim('\\');

    /// <summary>
    /// Roaming AppData joined with GameDataRelativePath; for example, with Publisher "Selnorel" and
    /// GameName "Mon Jeu", it ends in Selnorel\Mon Jeu.
    /// </summary>
    public string GameDataDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), GameDataRelativePath);

    /// <summary>
    /// Dossier des journaux du jeu : LocalLow suivi de GameDataRelativePath, LocalLow
    /// étant déduit du dossier parent de LocalAppData.
    /// </summary>
    public string GameLogsDirectory
    {
        get
        {
            var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            // Strips a trailing separator first so GetDirectoryName returns the parent of
            // LocalAppData rather than LocalAppData itself; if no parent is found, LocalAppData is
            // used as is.
            var localNotInner = Path.GetDirectoryName(localAppData.TrimEnd(Path.DirectorySeparatorChar)) ?? localAppData;
            return Path.Combine(localNotInner, "LocalLow", GameDataRelativePath);
        }
    }

    /// <summary>
    /// Liens externes du jeu. Ne viennent pas du fichier de configuration : à la
    /// charge de l'application de les renseigner.
    /// </summary>
    [JsonIgnore] public IReadOnlyList<GameLink> Links { get; set; } = Array.Empty<GameLink>();

    /// <summary>Répertoire d'installation par défaut, avec les variables d'environnement développées.</summary>
    public string ExpandedDefaultInstallDirectory
        => Environment.ExpandEnvironmentVariables(DefaultInstallDirectory ?? "");

    /// <summary>
    /// Throws FileNotFoundException when the file is absent, and InvalidDataException when the
    /// content does not deserialize or fails Validate.
    /// </summary>
    public static LauncherConfig Load(string path)
    {
        if (!File.Exists(path))
        {
            throw new FileNotFoundException("Fichier de configuration introuvable : " + path, path);
        }

        return Parse(File.ReadAllText(path));
    }

    /// <summary>
    /// The reader is disposed at the end, which also disposes the caller's stream.
    /// </summary>
    public static LauncherConfig Load(Stream stream)
    {
        using var reader = new StreamReader(stream);
        return Parse(reader.ReadToEnd());
    }

    internal static LauncherConfig Parse(string json)
    {
        // A JSON literal null deserializes to null and is reported as an empty file; malformed
        // JSON still surfaces as JsonException.
        var config = JsonSerializer.Deserialize<LauncherConfig>(json, JsonDefaults.Options)
                     ?? throw new InvalidDataException("launcher.json est vide.");
        // Every config returned by Parse has passed Validate, so callers can rely on GameId,
        // GameName, ManifestUrl and the data path.
        config.Validate();
        return config;
    }

    public void Validate()
    {
        // GameId becomes a file and folder name and part of the mutex name, so it must be one
        // plain path segment without spaces.
        if (string.IsNullOrWhiteSpace(GameId) || GameId.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || GameId.Contains(' '))
        {
            throw new InvalidDataException("launcher.json : GameId doit être un identifiant simple, sans espaces (ex. \"MonJeu\").");
        }

        if (string.IsNullOrWhiteSpace(GameName))
        {
            throw new InvalidDataException("launcher.json : GameName est obligatoire.");
        }

        // Only absolute http or https addresses pass; other schemes such as file are rejected even
        // if well formed.
        if (!Uri.TryCreate(ManifestUrl, UriKind.Absolute, out var manifestUri) ||
            (manifestUri.Scheme != Uri.UriSchemeHttp && manifestUri.Scheme != Uri.UriSchemeHttps))
        {
            throw new InvalidDataException("launcher.json : ManifestUrl doit être une URL http(s) absolue.");
        }

        // Checked on the derived path, so a blank gameDataFolder is validated through its
        // Publisher\GameName default as well.
        if (!IsSafeRelativeFolder(GameDataRelativePath))
        {
            throw new InvalidDataException("launcher.json : gameDataFolder doit être un chemin relatif « Société\\Produit » (sans lecteur, sans « .. »).");
        }
    }

    private static bool IsSafeRelativeFolder(string path)
    {
        // Rejects drive letters, rooted paths and any colon, so the result always stays under the
        // AppData folder it is combined with.
        if (string.IsNullOrWhiteSpace(path) || Path.IsPathRooted(path) || path.Contains(':')) return false;
        var invalid = Path.GetInvalidFileNameChars();
        // Each backslash segment must be non-empty, not "." or "..", have no surrounding spaces
        // and hold no invalid file-name characters; for example, "A\\B" fails on its empty middle
        // segment.
        return path.Split('\\').All(part => part.Length > 0 && part != "." && part != ".." && part.Trim() == part && part.IndexOfAny(invalid) < 0);
    }
}

/// <summary>
/// Un lien externe : un type ("kind"), un libellé et une URL.
/// Enregistrement : les liens se comparent par valeur.
/// </summary>
public sealed record GameLink(string Kind, string Label, string Url);
