using System.Text.Json.Serialization;
using GameLauncher.Contracts.Signing;

namespace GameLauncher.Contracts.Maintenance;

/// <summary>document <c>maintenance.json</c> (servi par <c>GET /api/maintenance</c>).</summary>
public sealed record MaintenanceDocument
{
    /// <summary>format du document.</summary>
    public const string FormatName = "gamelauncher-maintenance";

    /// <summary>version du format écrite.</summary>
    public const int CurrentVersion = 1;

    /// <summary>format ; <c>gamelauncher-maintenance</c>.</summary>
    public string Format { get; init; } = FormatName;

    /// <summary>version du format.</summary>
    public int Version { get; init; } = CurrentVersion;

    /// <summary>révision de cette fiche (entier ≥ 1).</summary>
    public long Revision { get; init; }

    /// <summary>vrai si la maintenance est active.</summary>
    public bool Enabled { get; init; }

    /// <summary>message affiché au joueur (optionnel, nettoyé) ; <c>null</c> sinon. Texte brut.</summary>
    public string? Message { get; init; }

    /// <summary>début affiché (UTC, à la seconde près) ; absent tant que la maintenance n'est pas activée.</summary>
    public DateTimeOffset? Since { get; init; }

    /// <summary>quand le serveur a figé cette version.</summary>
    public DateTimeOffset? UpdatedAt { get; init; }

    /// <summary>signature du serveur (voir <see cref="MaintenanceRules"/>).</summary>
    [JsonPropertyOrder(10)]
    public ContentSignature? Signature { get; init; }
}
