namespace GameLauncher.Contracts.Maintenance;

/// <summary>état complet de la page « Maintenance » de GestionServeur (<c>GET /api/admin/maintenance</c>).</summary>
public sealed record MaintenanceState
{
    /// <summary>dernière version du document.</summary>
    public MaintenanceDocument Document { get; init; } = new();

    /// <summary>vrai si la publication du document est activée.</summary>
    public bool PublishingEnabled { get; init; }

    /// <summary>URL publique du document publié — <c>null</c> si elle n'est pas connue.</summary>
    public string? PublicUrl { get; init; }

    /// <summary>auteur du dernier changement publié — <c>null</c> s'il n'y a jamais eu de changement.</summary>
    public string? UpdatedBy { get; init; }
}

/// <summary>requête de publication d'une nouvelle version envoyée par la page « Maintenance » de GestionServeur.</summary>
public sealed record MaintenancePublishRequest
{
    /// <summary>révision de la version actuellement affichée dans le panel.</summary>
    public long BaseRevision { get; init; }

    /// <summary>nouvelle version du document.</summary>
    public MaintenanceDocument Document { get; init; } = new();
}
