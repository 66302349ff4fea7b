using System.IO;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using GameLauncher.Contracts.Changelog;
using GameLauncher.Contracts.Signing;
using GameLauncher.Core.Utils;

namespace GameLauncher.Core.Models;

/// <summary>
/// Manifeste d'une version d'un jeu : la liste complète des fichiers de la version, chacun avec sa taille
/// et son empreinte SHA-256. C'est lui qui permet au launcher de mettre à jour uniquement ce qui a changé.
/// </summary>
public sealed class GameManifest
{
    /// <summary>Version COURANTE du format de manifeste que ce launcher sait lire.</summary>
    public int FormatVersion { get; set; } = 1;

    public string GameId { get; set; } = "";
    public string Version { get; set; } = "";
    public string Executable { get; set; } = "";

    /// <summary>Date de sortie du patch. Absente sur les anciens manifestes.</summary>
    public DateTimeOffset ReleaseDate { get; set; }

    public ArchiveInfo Archive { get; set; } = new();

    /// <summary>
    /// URL de base relative des objets, depuis l'URL du manifest.
    /// Exemple : "objects/" → objects/ab/abcdef...bin
    /// </summary>
    public string ObjectsBaseUrl { get; set; } = "objects/";

    public List<ManifestFile> Files { get; set; } = new();

    /// <summary>
    /// Excluded from JSON since it is derived from Files and would otherwise be read back as a
    /// stale value.
    /// </summary>
    [JsonIgnore]
    public long TotalSize => Files.Sum(f => f.Size);

    /// <summary>Arguments injectés au lancement du jeu.</summary>
    public string? LaunchArguments { get; set; }

    /// <summary>Historique des patchs. Absent sur les jeux sans journal.</summary>
    public List<ChangelogEntry> Changelog { get; set; } = new();

    /// <summary>
    /// Signature ECDSA du manifeste. Le manifeste liste les archives par empreinte, donc il décide de ce
    /// qui sera téléchargé et installé.
    /// </summary>
    public ContentSignature? Signature { get; set; }

    /// <summary>
    /// La structure couverte par la signature du manifeste, et <b>rien de plus</b> : ni le changelog,
    /// ni l'URL source, ni la signature elle-même.
    /// </summary>
    public ManifestContent ToSignedContent() => new()
    {
        FormatVersion      = FormatVersion,
        GameId             = GameId,
        Version            = Version,
        Executable         = Executable,
        LaunchArguments    = LaunchArguments,
        Archive            = new ManifestContentArchive { Url = Archive.Url, Size = Archive.Size, Sha256 = Archive.Sha256 },
        ObjectsBaseUrl     = ObjectsBaseUrl,
        Files              = Files.Select(f => new ManifestContentFile { Path = f.Path, Size = f.Size, Sha256 = f.Sha256 }).ToList(),
    };

    /// <summary>URL absolue du manifest dont ce contenu provient (pour résoudre les URL relatives).</summary>
    [JsonIgnore]
    public Uri? SourceUri { get; set; }

    public Uri ResolveArchiveUri()
    {
        EnsureSource();
        // Archive.Url is resolved relative to the manifest's location; an absolute Url replaces
        // the base entirely.
        return new Uri(SourceUri!, Archive.Url);
    }

    public Uri ResolveObjectUri(string sha256)
    {
        EnsureSource();
        // A blank base falls back to the default rather than resolving objects at the manifest's
        // own directory.
        string baseUrl = string.IsNullOrWhiteSpace(ObjectsBaseUrl) ? "objects/" : ObjectsBaseUrl;
        // Without the trailing slash, relative resolution would drop the last segment, e.g.
        // "objects" + "ab/x.bin" becomes "ab/x.bin" beside the manifest.
        if (!baseUrl.EndsWith('/')) baseUrl += "/";
        var baseUri = new Uri(SourceUri!, baseUrl);
        return new Uri(baseUri, GetObjectPath(sha256));
    }

    /// <summary>Chemin relatif d'un objet dans le store, partagé manifest/installation : "ab/abcd....bin".</summary>
    public static string GetObjectPath(string sha256)
    {
        string lower = sha256.ToLowerInvariant();
        // Objects are sharded by the first two hex digits, e.g. "ABCD…" becomes "ab/abcd….bin";
        // the input must have at least two characters.
        return $"{lower[..2]}/{lower}.bin";
    }

    private static readonly Regex Sha256Regex = new("^[0-9a-fA-F]{64}$", RegexOptions.Compiled);

    private void EnsureSource()
    {
        if (SourceUri is null)
            throw new InvalidOperationException("L'URL source du manifest est inconnue.");
    }

    public static bool IsValidSha256(string? value) => value is not null && Sha256Regex.IsMatch(value);

    /// <summary>Validation de sécurité : aucun chemin ne doit pouvoir sortir du répertoire du jeu.</summary>
    public void Validate()
    {
        if (string.IsNullOrWhiteSpace(Version))
            throw new InvalidDataException("Manifest invalide : la version est manquante.");

        if (string.IsNullOrWhiteSpace(Executable))
            throw new InvalidDataException("Manifest invalide : l'exécutable est manquant.");

        // Size must be strictly positive for the archive, whereas individual files may be empty.
        if (string.IsNullOrWhiteSpace(Archive.Url) || !IsValidSha256(Archive.Sha256) || Archive.Size <= 0)
            throw new InvalidDataException("Manifest invalide : informations d'archive incorrectes.");

        if (Files.Count == 0)
            throw new InvalidDataException("Manifest invalide : aucune entrée de fichier.");

        // Case-insensitive to match InstallState's index, so two paths differing only in case
        // collide on case-insensitive file systems.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var file in Files)
        {
            if (string.IsNullOrWhiteSpace(file.Path))
                throw new InvalidDataException("Manifest invalide : chemin de fichier vide.");
            // Checked before the duplicate test so an unsafe path is reported as unsafe rather
            // than as a duplicate.
            if (!PathHelper.IsSafeRelativePath(file.Path))
                throw new InvalidDataException($"Manifest invalide : chemin non autorisé « {file.Path} ».");
            if (!IsValidSha256(file.Sha256))
                throw new InvalidDataException($"Manifest invalide : empreinte SHA-256 incorrecte pour « {file.Path} ».");
            if (file.Size < 0)
                throw new InvalidDataException($"Manifest invalide : taille négative pour « {file.Path} ».");
            if (!seen.Add(file.Path))
                throw new InvalidDataException($"Manifest invalide : fichier en double « {file.Path} ».");
        }

        // Executable may use backslashes while file paths use "/", so it is normalized before
        // lookup.
        if (!seen.Contains(Executable.Replace('\\', '/')))
            throw new InvalidDataException($"Manifest invalide : l'exécutable « {Executable} » ne fait pas partie des fichiers.");
    }

    /// <summary>
    /// The result has no SourceUri, Archive or signature; it can describe files but not resolve
    /// URLs or pass Validate.
    /// </summary>
    public static GameManifest FromInstallState(InstallState state) => new()
    {
        Version = state.Version,
        Executable = state.Executable,
        Files = state.Files.Select(kv => new ManifestFile
        {
            Path = kv.Key,
            Size = kv.Value.Size,
            Sha256 = kv.Value.Sha256,
        }).ToList(),
    };
}

public sealed class ArchiveInfo
{
    public string Url { get; set; } = "";
    public long Size { get; set; }
    public string Sha256 { get; set; } = "";
}

public sealed class ManifestFile
{
    /// <summary>Chemin relatif POSIX dans le répertoire du jeu (séparateur "/").</summary>
    public string Path { get; set; } = "";
    public long Size { get; set; }
    public string Sha256 { get; set; } = "";
}
