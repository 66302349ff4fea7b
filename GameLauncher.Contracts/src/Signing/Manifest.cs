namespace GameLauncher.Contracts.Signing;

/// <summary>
/// L'état de signature d'un manifeste.
/// </summary>
public sealed record ManifestSignatureState
{
    /// <summary>
    /// Identifies the game whose manifest this state describes.
    /// </summary>
    public string GameId { get; init; } = "";
    public string Version { get; init; } = "";
    /// <summary>Empreinte actuelle du manifeste.</summary>
    public string Digest { get; init; } = "";
    /// <summary>
    /// Null when the manifest has not been signed.
    /// </summary>
    public ContentSignature? Signature { get; init; }
    /// <summary>Nom du signataire résolu dans le trousseau, absent s'il n'y figure plus.</summary>
    public string? SignerName { get; init; }
}

/// <summary>Requête de signature d'un manifeste.</summary>
public sealed record ManifestSignRequest
{
    /// <summary>
    /// The manifest digest the signature was made over.
    /// </summary>
    public string Digest { get; init; } = "";
    public ContentSignature Signature { get; init; } = new();
}

/// <summary>État de publication du trousseau et des signatures.</summary>
public sealed record SigningState
{
    /// <summary>Le trousseau enregistré, absent s'il n'y en a pas.</summary>
    public KeyringDocument? Keyring { get; init; }
    /// <summary>La publication du trousseau est activée.</summary>
    public bool KeyringPublishingEnabled { get; init; }
    /// <summary>
    /// Public address of the published keyring, absent when publishing is disabled.
    /// </summary>
    public string? KeyringPublicUrl { get; init; }
    /// <summary>Le launcher refuse le contenu non signé par une clé du trousseau.</summary>
    public bool RequireSignatures { get; init; }
    /// <summary>
    /// One entry per manifest.
    /// </summary>
    public List<ManifestSignatureState> Manifests { get; init; } = new();
    /// <summary>
    /// Null when there is no catalog signing state.
    /// </summary>
    public CatalogSignatureState? Catalog { get; init; }
    public FeedbackFormsSignatureState? FeedbackForms { get; init; }
    public MaintenanceSignatureState? Maintenance { get; init; }
}
