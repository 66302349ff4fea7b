using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using GameLauncher.Contracts.Changelog;

namespace GameLauncher.Core.SelfUpdate;

/// <summary>
/// Description d'une version du launcher, telle que publiée sur
/// <c>{base}/launcher/update.json</c>.
/// </summary>
/// <remarks>
/// Ce fichier et l'exécutable qu'il décrit sont le point sensible de l'auto-mise à jour : celui qui
/// les compromet peut faire démarrer son propre code chez les joueurs. C'est pourquoi
/// l'application <b>refuse</b> tout exécutable dont la taille ou le SHA-256 ne correspond pas.
/// </remarks>
public sealed partial class LauncherRelease
{
    /// <summary>Taille maximale acceptée d'un exécutable : l'application garde ses bornes de lecture.</summary>
    public const long MaxExecutableSize = 1L * 1024 * 1024 * 1024; // 1 Go

    /// <summary>
    /// Only format 1 passes Validate.
    /// </summary>
    public int Format { get; set; } = 1;

    /// <summary>Produit concerné. Doit coïncider avec ce que l'application attend pour ce jeu.</summary>
    public string Product { get; set; } = "";

    /// <summary>Version du launcher (forme soit majeur.mineur.patch, soit vA.B.C.D).</summary>
    public string Version { get; set; } = "";

    /// <summary>Fichier de l'exécutable, relatif au dossier <c>launcher/</c>. Jamais de <c>\</c> ni de <c>..</c>.</summary>
    public string File { get; set; } = "";

    /// <summary>Taille de l'exécutable en octets.</summary>
    public long Size { get; set; }

    /// <summary>SHA-256 hexadécimal de l'exécutable (64 caractères).</summary>
    public string Sha256 { get; set; } = "";

    public DateTimeOffset PublishedAt { get; set; }

    public string? Title { get; set; }

    /// <summary>Notes de version de l'ancien format, sans détail par version.</summary>
    public List<string> Notes { get; set; } = new();

    /// <summary>
    /// Contenu détaillé par version. Si ce champ est vide, les notes de l'ancien format sont
    /// affichées en tant qu'entrée unique.
    /// </summary>
    public List<ChangelogEntry> Changelog { get; set; } = new();

    /// <summary>
    /// Version marquée comme prioritaire ; jamais supérieure à la version publiée.
    /// </summary>
    public string? PriorityVersion { get; set; }

    /// <summary>
    /// Throws FormatException if Version cannot be parsed; Validate rejects that case first.
    /// </summary>
    [JsonIgnore]
    public Version ParsedVersion => VersionUtil.Parse(Version);

    /// <summary>La version publiée est-elle elle-même marquée comme prioritaire ?</summary>
    [JsonIgnore]
    public bool IsPriorityRelease
        => TryGetPriorityVersion(out var pv) && pv == ParsedVersion;

    /// <summary>
    /// La publication est-elle prioritaire pour un poste donné ?
    /// Oui si la version prioritaire est plus récente que la version installée.
    /// </summary>
    public bool IsPriorityFor(Version currentVersion)
        => TryGetPriorityVersion(out var pv) && pv > currentVersion;

    /// <summary>Version prioritaire, si définie et lisible.</summary>
    public bool TryGetPriorityVersion(out Version priority)
    {
        // When it returns false, priority is 0.0.0 and must not be used.
        priority = new Version(0, 0, 0);
        return !string.IsNullOrWhiteSpace(PriorityVersion)
            && VersionUtil.TryParse(PriorityVersion, out priority);
    }

    /// <summary>
    /// Résolution côté publieur de `PriorityVersion`.
    /// `markPriority` pose la version publiée, `clearPriority` retire la priorité ;
    /// sinon la priorité de la publication précédente est reprise si elle n'est pas
    /// supérieure à la version publiée.
    /// </summary>
    public static string? ResolvePriorityVersion(
        Version published, bool markPriority, bool clearPriority, LauncherRelease? previous)
    {
        // Both flags together are contradictory, so they are rejected rather than one silently
        // winning.
        if (markPriority && clearPriority)
            throw new ArgumentException(
                "Une publication ne peut pas à la fois être prioritaire et retirer la priorité.");
        if (markPriority)
            return VersionUtil.Display(published);
        if (clearPriority || previous is null)
            return null;
        // The priority is carried over only if it does not exceed the published version. This
        // keeps the rule that Validate enforces.
        return previous.TryGetPriorityVersion(out var pv) && pv <= published
            ? VersionUtil.Display(pv)
            : null;
    }

    /// <summary>
    /// Rejects anything malformed before any download. It also normalises PriorityVersion, Notes
    /// and Changelog in place.
    /// </summary>
    public void Validate()
    {
        if (Format != 1)
            throw new UpdateSecurityException(
                $"Format de mise à jour inconnu ({Format}). Une version plus récente du launcher est nécessaire.");

        if (string.IsNullOrWhiteSpace(Product))
            throw new UpdateSecurityException("Description de mise à jour invalide : produit manquant.");

        if (!VersionUtil.TryParse(Version, out _))
            throw new UpdateSecurityException($"Description de mise à jour invalide : version « {Version} » illisible.");

        // Forbids backslashes and "..", so File stays relative to the launcher/ folder when
        // combined with the manifest URI.
        if (string.IsNullOrWhiteSpace(File) || File.Contains('\\') || File.Contains(".."))
            throw new UpdateSecurityException("Description de mise à jour invalide : fichier incorrect.");

        // Zero, negative and values above 1 GB are refused, so download and hashing work within a
        // known limit.
        if (Size <= 0 || Size > MaxExecutableSize)
            throw new UpdateSecurityException("Description de mise à jour invalide : taille incorrecte.");

        // The ?? "" covers a null from JSON; without it IsMatch would throw instead of refusing
        // cleanly.
        if (!Sha256Regex().IsMatch(Sha256 ?? ""))
            throw new UpdateSecurityException("Description de mise à jour invalide : empreinte SHA-256 incorrecte.");

        // A blank value becomes null, so later checks see "no priority" and not an unreadable
        // version.
        if (string.IsNullOrWhiteSpace(PriorityVersion))
            PriorityVersion = null;
        else if (!VersionUtil.TryParse(PriorityVersion, out var priority))
            throw new UpdateSecurityException(
                $"Description de mise à jour invalide : version prioritaire « {PriorityVersion} » illisible.");
        else if (priority > ParsedVersion)
            throw new UpdateSecurityException(
                $"Description de mise à jour invalide : version prioritaire {PriorityVersion} " +
                $"supérieure à la version publiée ({Version}).");

        // JSON can set the list to null.
        Notes ??= new List<string>();
        Changelog = ChangelogLimits.Normalize(Changelog);
    }

    /// <summary>
    /// Vue détaillée pour l'utilisateur : entrées strictement
    /// plus récentes que la version installée.
    /// </summary>
    public IReadOnlyList<ChangelogEntry> GetChangelogSince(Version currentVersion)
    {
        // Entries with an unreadable version are dropped instead of being shown.
        if (Changelog.Count > 0)
        {
            return Changelog
                .Where(e => VersionUtil.TryParse(e.Version, out var v) && v > currentVersion)
                .ToList();
        }

        var legacy = ToLegacyEntry();
        return legacy is null ? Array.Empty<ChangelogEntry>() : new[] { legacy };
    }

    /// <summary>Notes de l'ancien format réunies en une entrée du changelog détaillé.</summary>
    public ChangelogEntry? ToLegacyEntry()
    {
        var entry = new ChangelogEntry
        {
            Version = Version,
            Date = PublishedAt,
            Title = Title,
            Changes = Notes.ToList()
        };
        // Normalisation can drop the entry, for example if it is empty, and null is then returned.
        return ChangelogLimits.Normalize(new[] { entry }).FirstOrDefault();
    }

    /// <summary>
    /// Exactly 64 hex characters, in either case.
    /// </summary>
    [GeneratedRegex("^[0-9a-fA-F]{64}$")]
    private static partial Regex Sha256Regex();
}
