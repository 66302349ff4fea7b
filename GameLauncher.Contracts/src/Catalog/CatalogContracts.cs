using System;
using System.Collections.Generic;
using GameLauncher.Contracts.Signing;

namespace GameLauncher.Contracts.Catalog;

/// <summary>
/// Catalogue des jeux proposés par le lanceur : format, révision, présentation du
/// lanceur, jeux et signature éventuelle.
/// </summary>
public sealed record CatalogDocument
{
    /// <summary>Nom de format. Un document d'un autre format n'est pas interprété.</summary>
    public const string FormatName = "gamelauncher-catalog";

    /// <summary>Version du schéma JSON.</summary>
    public const int CurrentVersion = 1;

    /// <summary>
    /// Defaults match the constants, so a newly constructed document already has the current format
    /// and version.
    /// </summary>
    public string Format { get; init; } = FormatName;
    public int Version { get; init; } = CurrentVersion;

    /// <summary>Compteur de révision, croissant avec chaque publication.</summary>
    public long Revision { get; init; }
    /// <summary>
    /// Optional; null when no time is given.
    /// </summary>
    public DateTimeOffset? UpdatedAt { get; init; }

    /// <summary>
    /// Never null by default, so readers can take GameOrder and DefaultGame directly.
    /// </summary>
    public CatalogLauncher Launcher { get; init; } = new();

    /// <summary>Identifiant stable → jeu. L'ordre d'affichage est porté par
    /// <see cref="CatalogLauncher.GameOrder"/> (les dictionnaires ne sont pas ordonnés).</summary>
    public Dictionary<string, CatalogGame> Games { get; init; } =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Signature du document. Optionnelle.</summary>
    public ContentSignature? Signature { get; init; }
}

/// <summary>Présentation du lanceur dans le sélecteur.</summary>
public sealed record CatalogLauncher
{
    /// <summary>Nom spécifiquement affiché dans le sélecteur.</summary>
    public string? LauncherName { get; init; }

    /// <summary>Jeu sélectionné par défaut dans le sélecteur.</summary>
    public string? DefaultGame { get; init; }

    /// <summary>Ordre exact d'affichage des jeux – <c>Games</c> est un dictionnaire donc
    /// non ordonné.</summary>
    public List<string>? GameOrder { get; init; }
}
