using System.Text.Json;
using System.Text.Json.Nodes;
using GameLauncher.Core.Trust;
using GameLauncher.Core.Utils;

namespace GameLauncher.Core.Models;

/// <summary>
/// Contenu de launcher.json : un launcher = UN jeu. Les champs du jeu sont à la
/// racine (voir <see cref="LauncherConfig"/>). Le fichier peut aussi être l'ancien
/// format multi-jeux (une liste "games", repli lu pour les installations
/// existantes) : chaque entrée reprend alors les champs absents depuis la racine.
/// </summary>
public sealed class LauncherCatalog
{
    /// <summary>Dossier, sous AppData\Roaming\Publisher, des données du launcher.</summary>
    public const string DefaultDataFolderName = "GameLauncher";

    private const string GamesFolderName = "Games";
    private const string GameSettingsFileName = "settings.json";

    /// <summary>Dossier sous AppData\Roaming\Publisher lu depuis launcher.json (GameLauncher par défaut).</summary>
    public string DataFolderName { get; private set; } = DefaultDataFolderName;

    /// <summary>
    /// Null until PrepareStorage runs; DataDirectory then falls back to the new-layout folder.
    /// </summary>
    private string? _dataDirectory;  // dossier de données effectivement utilisé (posé par PrepareStorage)

    /// <summary>
    /// Case-insensitive keys so that GameId lookups match the case-insensitive comparisons used by
    /// Find and the duplicate check.
    /// </summary>
    private readonly Dictionary<string, string> _gameSettingsPaths =
        new(StringComparer.OrdinalIgnoreCase);                  // settings.json de chaque jeu, par GameId

    private LauncherCatalog(string launcherId, string launcherName, string publisher,
        string defaultGameId, IReadOnlyList<LauncherConfig> games, bool isMultiGameFormat)
    {
        LauncherId = launcherId;
        LauncherName = launcherName;
        Publisher = publisher;
        DefaultGameId = defaultGameId;
        Games = games;
        // The Declared values are fixed at construction and stay as read from the file after
        // ApplyDisplay replaces the displayed ones.
        DeclaredGames = games;
        DeclaredLauncherName = launcherName;
        DeclaredDefaultGameId = defaultGameId;
        IsMultiGameFormat = isMultiGameFormat;
    }

    public string LauncherId { get; }
    /// <summary>
    /// Nom du launcher (titre, mutex...). Peut être remplacé par ApplyDisplay.
    /// </summary>
    public string LauncherName { get; private set; }
    public string Publisher { get; }
    /// <summary>
    /// Jeu par défaut du launcher. Peut être remplacé par ApplyDisplay.
    /// </summary>
    public string DefaultGameId { get; private set; }
    /// <summary>
    /// Jeux affichés par le launcher. Remplacée par ApplyDisplay.
    /// </summary>
    public IReadOnlyList<LauncherConfig> Games { get; private set; }
    /// <summary>Jeux tels que déclarés dans launcher.json, avant ApplyDisplay.</summary>
    public IReadOnlyList<LauncherConfig> DeclaredGames { get; }
    /// <summary>Nom du launcher tel que déclaré dans launcher.json, sans surcharge.</summary>
    public string DeclaredLauncherName { get; }
    public string DeclaredDefaultGameId { get; }
    /// <summary>
    /// true si launcher.json est l'ancien format multi-jeux (une liste "games").
    /// </summary>
    public bool IsMultiGameFormat { get; }
    /// <summary>
    /// Vrai quand plus d'un jeu est affiché.
    /// </summary>
    public bool IsMultiGame => Games.Count > 1;

    /// <summary>
    /// Adresse des mises à jour du launcher lue depuis launcher.json
    /// ("launcherUpdateUrl"), null si le fichier n'en déclare pas.
    /// </summary>
    public string? LauncherUpdateUrl { get; private set; }

    /// <summary>Adresse de l'API lue depuis launcher.json ("apiUrl"), terminée par « / ».</summary>
    public string? ApiUrl { get; private set; }

    /// <summary>Raison du rejet de apiUrl.</summary>
    public string? ApiUrlError { get; private set; }

    /// <summary>
    /// Adresse de catalog.json lue depuis launcher.json ("catalogUrl"), null si
    /// absente ou invalide.
    /// </summary>
    public string? CatalogUrl { get; private set; }

    /// <summary>Raison du rejet de catalogUrl.</summary>
    public string? CatalogUrlError { get; private set; }

    /// <summary>
    /// Adresse de keyring.json lue depuis launcher.json ("keyringUrl"), null si
    /// absente ou invalide.
    /// </summary>
    public string? KeyringUrl { get; private set; }

    /// <summary>Raison du rejet de keyringUrl.</summary>
    public string? KeyringUrlError { get; private set; }

    /// <summary>
    /// Niveau voulu pour la vérification cryptographique (off/warn/require). Sans
    /// valeur déclarée : « warn » avec un keyringUrl valide, sinon « off ».
    /// </summary>
    public ContentSigningMode ContentSigning { get; private set; }

    /// <summary>Avertissement sur la configuration de la signature.</summary>
    public string? ContentSigningError { get; private set; }

    /// <summary>
    /// Numéro de séquence minimal accepté pour le keyring ("keyringMinSequence").
    /// </summary>
    public long KeyringMinSequence { get; private set; }

    /// <summary>
    /// Remplace le nom du launcher, le jeu par défaut et la liste des jeux affichés.
    /// </summary>
    internal void ApplyDisplay(string launcherName, string defaultGameId, IReadOnlyList<LauncherConfig> games)
    {
        LauncherName = launcherName;
        DefaultGameId = defaultGameId;
        Games = games;
    }


    /// <summary>
    /// Dossier AppData\Roaming\Publisher.
    /// </summary>
    public string PublisherDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), Publisher);

    public string DataDirectory => _dataDirectory ?? Path.Combine(PublisherDirectory, DataFolderName);
    /// <summary>
    /// Older layout: a folder named after LauncherId, in the current format GameId + "Launcher".
    /// </summary>
    public string LegacyDataDirectory => Path.Combine(PublisherDirectory, LauncherId);
    public bool UsesLegacyStorage { get; private set; }

    /// <summary>
    /// Fichier de paramètres propre à un jeu.
    /// </summary>
    public string GetGameSettingsPath(LauncherConfig game)
        => _gameSettingsPaths.TryGetValue(game.GameId, out var path)
            ? path
            : Path.Combine(DataDirectory, GamesFolderName, game.GameId, GameSettingsFileName);// repli pour un GameId inconnu

    /// <summary>
    /// Détermine les dossiers de données, déplace les anciens dossiers et paramètres
    /// si la migration est autorisée, et retourne les messages à journaliser.
    /// </summary>
    public IReadOnlyList<string> PrepareStorage(bool allowMigration)
    {
        // Resets all storage state on each call, so calling it again recomputes the paths from
        // scratch.
        var messages = new List<string>();
        var newDirectory = Path.Combine(PublisherDirectory, DataFolderName);
        var legacyDirectory = LegacyDataDirectory;

        void UseLegacy()
        {
            _dataDirectory = legacyDirectory;
            UsesLegacyStorage = true;
        }

        _dataDirectory = newDirectory;
        UsesLegacyStorage = false;
        _gameSettingsPaths.Clear();

        // Ancien dossier présent et nouveau dossier absent : déplacement si la
        // migration est autorisée, sinon l'ancien dossier sert pour cette session.
        if (!SamePath(newDirectory, legacyDirectory) && !Directory.Exists(newDirectory)
            && Directory.Exists(legacyDirectory))
        {
            if (!allowMigration)
            {
                UseLegacy();
                messages.Add($"Dossier des données : {legacyDirectory} utilisé pour cette session " +
                    $"(déplacement vers {newDirectory} au prochain démarrage).");
            }
            else
            {
                try
                {
                    // Only reached when the target does not exist, so Move never merges into an
                    // existing folder.
                    Directory.Move(legacyDirectory, newDirectory);
                    messages.Add("Données du launcher déplacées : " + legacyDirectory + " → " + newDirectory);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    UseLegacy();
                    messages.Add($"! Déplacement de {legacyDirectory} vers {newDirectory} impossible " +
                                 $"({ex.Message}) : l'ancien dossier reste utilisé.");
                }
            }
        }

        foreach (var game in Games)
        {
            // Each game's older settings folder is named GameId + "Launcher", which can equal
            // LegacyDataDirectory in the single-game format.
            var gameLegacyDirectory = Path.Combine(PublisherDirectory, game.GameId + "Launcher");
            // When the whole launcher stays on the old folder, per-game files are also read from
            // their old locations, without migration.
            if (UsesLegacyStorage)
            {
                _gameSettingsPaths[game.GameId] = Path.Combine(gameLegacyDirectory, GameSettingsFileName);
                continue;
            }

            var gameSettings = Path.Combine(newDirectory, GamesFolderName, game.GameId, GameSettingsFileName);
            _gameSettingsPaths[game.GameId] = gameSettings;

            // An existing file in the new location always wins; old copies are then left
            // untouched.
            if (File.Exists(gameSettings)) continue;

            // Anciens emplacements possibles : la racine du nouveau dossier quand
            // l'ancien dossier du jeu était celui du launcher (déjà déplacé), puis
            // l'ancien dossier du jeu.
            var candidates = new List<string>();
            // In this case the launcher folder was moved whole, so the old settings.json now sits
            // at the root of the new folder.
            if (SamePath(gameLegacyDirectory, legacyDirectory))
            {
                candidates.Add(Path.Combine(newDirectory, GameSettingsFileName));
            }
            candidates.Add(Path.Combine(gameLegacyDirectory, GameSettingsFileName));

            // Candidates are tried in order, so the moved root file is preferred over the old
            // per-game folder.
            var source = candidates.FirstOrDefault(File.Exists);
            if (source is null) continue;

            if (!allowMigration)
            {
                _gameSettingsPaths[game.GameId] = source;  // l'ancien fichier reste utilisé
                continue;
            }

            try
            {
                // Creates Games\<GameId> first because File.Move does not create missing parent
                // folders.
                Directory.CreateDirectory(Path.GetDirectoryName(gameSettings)!);
                File.Move(source, gameSettings);
                messages.Add($"[{game.GameId}] Paramètres du jeu déplacés : {source} → {gameSettings}");

                var sourceDirectory = Path.GetDirectoryName(source)!;
                // Removes the old folder only when it is empty and is not the new data folder, so
                // no other files are lost.
                if (!SamePath(sourceDirectory, newDirectory) && Directory.Exists(sourceDirectory)
                    && !Directory.EnumerateFileSystemEntries(sourceDirectory).Any())  // ancien dossier <GameId>Launcher, vidé
                {
                    Directory.Delete(sourceDirectory);
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // On failure the game keeps reading its settings from the source file.
                _gameSettingsPaths[game.GameId] = source;
                messages.Add($"! [{game.GameId}] Déplacement des paramètres du jeu impossible " +
                             $"({ex.Message}) : {source} reste utilisé.");
            }
        }

        return messages;
    }

    /// <summary>
    /// Paths are compared fully resolved, without a trailing separator and ignoring case, as on a
    /// Windows file system.
    /// </summary>
    private static bool SamePath(string a, string b) =>
        string.Equals(Path.GetFullPath(a).TrimEnd(Path.DirectorySeparatorChar),
            Path.GetFullPath(b).TrimEnd(Path.DirectorySeparatorChar),
            StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Nom du mutex d'instance unique : un seul jeu -> unique à ce jeu (launcher
    /// dédié par jeu) ; plusieurs jeux ou ancien format -> propre au launcher.
    /// </summary>
    public string SingleInstanceName => Games.Count == 1 && !IsMultiGameFormat
        ? $"Local\\{Publisher}.{Games[0].GameId}.Launcher"
        : $"Local\\{Publisher}.{LauncherId}";

    /// <summary>
    /// Searches the declared games, not the displayed list, so a game hidden by ApplyDisplay can
    /// still be found.
    /// </summary>
    public LauncherConfig? Find(string? gameId) =>
        string.IsNullOrWhiteSpace(gameId) ? null : DeclaredGames.FirstOrDefault(g =>
            string.Equals(g.GameId, gameId, StringComparison.OrdinalIgnoreCase));

    public static LauncherCatalog Load(string path)
    {
        if (!File.Exists(path))
        {
            throw new FileNotFoundException("Fichier de configuration introuvable : " + path, path);
        }

        return Parse(File.ReadAllText(path));
    }

    public static LauncherCatalog Load(Stream stream)
    {
        using var reader = new StreamReader(stream);
        return Parse(reader.ReadToEnd());
    }

    /// <summary>
    /// Lit launcher.json. Format courant : un jeu défini à la racine. Le fichier reste
    /// aussi lu au format multi-jeux (liste "games"), repli pour les installations
    /// existantes.
    /// </summary>
    public static LauncherCatalog Parse(string json)
    {
        var options = new JsonDocumentOptions
        {
            CommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true,
        };

        // Comments and trailing commas are accepted here; a root that is not an object, such as an
        // array, is rejected.
        if (JsonNode.Parse(json, documentOptions: options) is not JsonObject root)
        {
            throw new InvalidDataException("launcher.json : un objet JSON est attendu.");
        }

        // The presence of a "games" key, in any case, selects the legacy format, even when its
        // value is not an array.
        var gamesNode = Get(root, "games");

        // Format courant : un jeu défini à la racine de launcher.json. launcherId vaut
        // GameId + "Launcher" et launcherName le nom du jeu.
        if (gamesNode is null)
        {
            // Reparses the raw text with JsonDefaults.Options, which also validates the game.
            var game = LauncherConfig.Parse(json);
            return new LauncherCatalog(game.GameId + "Launcher", game.GameName, game.Publisher,
                    game.GameId, new[] { game }, false)
                {
                    // The same URL readers and data-folder reader run for both formats, so their
                    // rules are identical.
                    LauncherUpdateUrl = ReadUpdateUrl(root),
                    ApiUrl = ReadApiUrl(root, out var apiUrlError),
                    ApiUrlError = apiUrlError,
                    CatalogUrl = ReadTrustedUrl(root, "catalogUrl", "https://launcher.exemple.fr/catalog/catalog.json", out var catalogUrlError),
                    CatalogUrlError = catalogUrlError,
                    DataFolderName = ReadDataFolder(root),
                }.WithContentSigning(root);
        }

        // Format hérité multi-jeux : la liste "games", chaque entrée reprenant les
        // champs absents d'elle depuis la racine du fichier.
        if (gamesNode is not JsonArray gamesArray || gamesArray.Count == 0)
        {
            throw new InvalidDataException("launcher.json : \"games\" doit être une liste contenant au moins un jeu.");
        }

        var games = new List<LauncherConfig>();
        foreach (var node in gamesArray)
        {
            if (node is not JsonObject gameObj)
            {
                throw new InvalidDataException("launcher.json : chaque élément de \"games\" doit être un objet.");
            }

            // Clones the entry so that filling in fields does not change the parsed document
            // shared by all entries.
            var merged = (JsonObject)gameObj.DeepClone();
            foreach (var (name, value) in root)
            {
                if (RootOnlyProperties.Any(p => string.Equals(p, name, StringComparison.OrdinalIgnoreCase))) continue;
                // A key present with a null value counts as set, so an explicit null in an entry
                // is not overridden from the root.
                if (Get(merged, name) is null && !Has(merged, name))
                {
                    // Root values are cloned because a JsonNode can belong to only one parent.
                    merged[name] = value?.DeepClone();
                }
            }

            var game = merged.Deserialize<LauncherConfig>(JsonDefaults.Options)
                       ?? throw new InvalidDataException("launcher.json : jeu vide dans \"games\".");
            try
            {
                game.Validate();
            }
            catch (InvalidDataException ex)
            {
                // Names the failing game in the message, or gives its 1-based position when
                // GameName is blank.
                var who = string.IsNullOrWhiteSpace(game.GameName) ? $"n°{games.Count + 1}" : "« " + game.GameName + " »";
                throw new InvalidDataException("Jeu " + who + " : " + ex.Message, ex);
            }

            // Duplicate GameIds are compared ignoring case because they map to the same settings
            // folder and dictionary key.
            if (games.Any(g => string.Equals(g.GameId, game.GameId, StringComparison.OrdinalIgnoreCase)))
            {
                throw new InvalidDataException("launcher.json : le GameId « " + game.GameId + " » est utilisé par plusieurs jeux.");
            }

            games.Add(game);
        }

        // GetValue<string> throws when these root values are not strings, and such an error is not
        // rewrapped as InvalidDataException.
        var publisher = Get(root, "publisher")?.GetValue<string>() ?? games[0].Publisher;
        var launcherId = Get(root, "launcherId")?.GetValue<string>();
        if (string.IsNullOrWhiteSpace(launcherId)) launcherId = "Launcher";
        if (launcherId.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || launcherId.Contains(' '))
        {
            throw new InvalidDataException("launcher.json : launcherId doit être un identifiant simple, sans espaces.");
        }
        var launcherName = Get(root, "launcherName")?.GetValue<string>();
        if (string.IsNullOrWhiteSpace(launcherName)) launcherName = publisher + " Launcher";
        // defaultGame may be absent, so DefaultGameId can be null in the legacy format and is not
        // checked against the games list.
        var defaultGame = Get(root, "defaultGame")?.GetValue<string>();

        return new LauncherCatalog(launcherId, launcherName, publisher, defaultGame, games, true)
            {
                LauncherUpdateUrl = ReadUpdateUrl(root),
                ApiUrl = ReadApiUrl(root, out var apiError),
                ApiUrlError = apiError,
                CatalogUrl = ReadTrustedUrl(root, "catalogUrl", "https://launcher.exemple.fr/catalog/catalog.json", out var catalogError),
                CatalogUrlError = catalogError,
                DataFolderName = ReadDataFolder(root),
            }.WithContentSigning(root);
    }

    /// <summary>
    /// Lit keyringUrl, contentSigning et keyringMinSequence depuis launcher.json.
    /// </summary>
    private LauncherCatalog WithContentSigning(JsonObject root)
    {
        KeyringUrl = ReadTrustedUrl(root, "keyringUrl", "https://launcher.exemple.fr/catalog/keyring.json", out var keyringError);
        KeyringUrlError = keyringError;

        var raw = Get(root, "contentSigning") as JsonValue;
        string? configured = null;
        if (raw != null && raw.TryGetValue<string>(out var text))
        {
            configured = text.Trim();
        }
        // Distinguishes a missing key from a present but non-string or unknown value; the latter
        // falls back to "warn" with an error.
        var isDefined = Get(root, "contentSigning") is not null;

        (ContentSigningMode Mode, string? Error) mode = configured?.ToLowerInvariant() switch
        {
            "off" => (ContentSigningMode.Off, null),
            "warn" => (ContentSigningMode.Warn, null),
            "require" => (ContentSigningMode.Require, null),

            // Sans contentSigning : « warn » dès qu'un keyringUrl valide est déclaré,
            // sinon « off ».
            _ when !isDefined && KeyringUrl != null => (ContentSigningMode.Warn, null),
            _ when !isDefined => (ContentSigningMode.Off, null),
            _ => (ContentSigningMode.Warn, "launcher.json : contentSigning ignorée (valeurs possibles : \"off\", \"warn\", \"require\") : vérification sans blocage (« warn »)."),
        };
        ContentSigning = mode.Mode;
        ContentSigningError = mode.Error;

        // keyringMinSequence : entier positif ou nul, sinon ignoré avec un avertissement.
        var minSequence = Get(root, "keyringMinSequence");
        if (minSequence is not null)
        {
            // Only non-negative integers fit; for example, -1, 2.5 or "5" are ignored and
            // KeyringMinSequence stays 0.
            if (minSequence is JsonValue minSequenceText && minSequenceText.TryGetValue<long>(out var minSequenceValue) && minSequenceValue >= 0)
            {
                KeyringMinSequence = minSequenceValue;
            }
            else if (ContentSigningError is null)
            {
                ContentSigningError = "launcher.json : keyringMinSequence ignorée (nombre entier positif attendu).";
            }
        }

        // Checked last, so this message replaces any earlier warning as the most serious one.
        if (ContentSigning == ContentSigningMode.Require && KeyringUrl is null)
        {
            ContentSigningError = "launcher.json : contentSigning « require » sans keyringUrl valide : "
                + "aucun manifest ni catalogue ne pourra être vérifié, donc aucune installation ni mise à jour "
                + "ne sera possible.";
        }

        return this;
    }

    private static string ReadDataFolder(JsonObject root)
    {
        var folder = Get(root, "dataFolder")?.GetValue<string>()?.Trim();
        if (string.IsNullOrEmpty(folder)) return DefaultDataFolderName;
        // The value must be a single folder name under PublisherDirectory, with no separators,
        // drive colon or dot segments.
        if (folder is "." or ".." || folder.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0
            || folder.IndexOfAny(['\\', '/', ':']) >= 0)
        {
            throw new InvalidDataException("launcher.json : dataFolder doit être un simple nom de dossier (ex. \"GameLauncher\").");
        }

        return folder;
    }

    private static string? ReadUpdateUrl(JsonObject root)
    {
        var value = Get(root, "launcherUpdateUrl")?.GetValue<string>();
        if (string.IsNullOrWhiteSpace(value)) return null;
        // An invalid launcherUpdateUrl fails the whole load, unlike catalogUrl, keyringUrl and
        // apiUrl, which are only ignored with an error.
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttps &&
            (uri.Scheme != Uri.UriSchemeHttp || !uri.IsLoopback)))  // http:// seulement sur la machine, pour un test de recette
        {
            throw new InvalidDataException("launcher.json : launcherUpdateUrl doit être une URL https:// absolue.");
        }

        return uri.ToString();
    }

    /// <summary>
    /// Une clé absente ou vide retourne null *sans* renseigner <paramref name="error"/> :
    /// c'est la valeur par défaut, pas une anomalie. C'est avec une valeur présente
    /// et invalide que le paramètre d'erreur se renseigne.
    /// </summary>
    private static string? ReadTrustedUrl(JsonObject root, string name, string example, out string? error)
    {
        error = null;
        var node = Get(root, name);
        if (node is null) return null;  // absente : valeur par défaut, rien à signaler

        // A value that is not a string, such as a number or an object, is treated as invalid
        // rather than as absent.
        var value = node is JsonValue text && text.TryGetValue<string>(out var s) ? s : null;

        if (value is not null && string.IsNullOrWhiteSpace(value)) return null;  // chaîne vide : valeur par défaut, rien à signaler
        // Rejects query, fragment and user info; http is allowed only for a loopback host.
        if (value is null || !Uri.TryCreate(value.Trim(), UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttps && (uri.Scheme != Uri.UriSchemeHttp || !uri.IsLoopback))
            || uri.Query.Length > 0 || uri.Fragment.Length > 0 || uri.UserInfo.Length > 0)
        {
            error = $"launcher.json : {name} ignorée, elle doit être une adresse https:// absolue sans paramètres, ex. \"{example}\".";
            return null;
        }

        return uri.AbsoluteUri;
    }

    private static string? ReadApiUrl(JsonObject root, out string? error)
    {
        error = null;
        var node = Get(root, "apiUrl");
        if (node is null) return null;  // absente : rien à signaler

        var value = node is JsonValue text && text.TryGetValue<string>(out var s) ? s : null;

        if (value is not null && string.IsNullOrWhiteSpace(value)) return null;
        if (value is null || !Uri.TryCreate(value.Trim(), UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttps && (uri.Scheme != Uri.UriSchemeHttp || !uri.IsLoopback))  // http:// seulement sur la machine
            || uri.Query.Length > 0 || uri.Fragment.Length > 0 || uri.UserInfo.Length > 0)
        {
            error = "launcher.json : apiUrl ignorée, elle doit être une adresse https:// absolue sans paramètres, ex. \"https://launcher.exemple.fr/api/\".";
            return null;
        }

        // Adds a trailing slash so relative paths combine under the API path; for example,
        // ".../api" becomes ".../api/".
        return uri.AbsoluteUri.EndsWith('/') ? uri.AbsoluteUri : uri.AbsoluteUri + "/";
    }

    /// <summary>
    /// A linear scan that ignores case; when keys differ only by case, the first one found wins.
    /// </summary>
    private static JsonNode? Get(JsonObject obj, string name)
    {
        foreach (var (key, value) in obj)
        {
            if (string.Equals(key, name, StringComparison.OrdinalIgnoreCase)) return value;
        }

        return null;
    }

    private static bool Has(JsonObject obj, string name) =>
        obj.Any(p => string.Equals(p.Key, name, StringComparison.OrdinalIgnoreCase));

    // Les clés propres à la racine : elles ne doivent jamais être recopiées
    // dans chaque jeu comme champs absents.
    private static readonly string[] RootOnlyProperties =
    [
        "games", "launcherId", "launcherName", "defaultGame", "launcherUpdateUrl", "dataFolder",
        "apiUrl", "catalogUrl", "keyringUrl", "contentSigning", "keyringMinSequence"
    ];
}
