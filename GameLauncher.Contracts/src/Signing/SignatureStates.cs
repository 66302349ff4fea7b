namespace GameLauncher.Contracts.Signing;

/// <summary>État de signature du catalogue publié.</summary>
public sealed record CatalogSignatureState
{
    public long Revision { get; init; }
    /// <summary>Empreinte actuelle du catalogue (<see cref="ContentSigning.CatalogDigest"/>).</summary>
    public string Digest { get; init; } = "";
    /// <summary>Null si le catalogue n'est pas signé.</summary>
    public ContentSignature? Signature { get; init; }
    /// <summary>Nom du signataire dans le trousseau, absent s'il n'y figure plus.</summary>
    public string? SignerName { get; init; }
}

/// <summary>État de signature des formulaires des demandes publiés.</summary>
public sealed record FeedbackFormsSignatureState
{
    /// <summary>Le fichier publié n'a pas pu être relu par le serveur.</summary>
    public bool Unreadable { get; init; }
    /// <summary>0 tant que les formulaires d'origine n'ont jamais été publiés.</summary>
    public long Revision { get; init; }
    public string Digest { get; init; } = "";
    public ContentSignature? Signature { get; init; }
    public string? SignerName { get; init; }
}

/// <summary>État de signature du mode maintenance publié.</summary>
public sealed record MaintenanceSignatureState
{
    /// <summary>Le fichier publié n'a pas pu être relu par le serveur.</summary>
    public bool Unreadable { get; init; }
    /// <summary>0 tant que la maintenance n'a jamais été activée.</summary>
    public long Revision { get; init; }
    public bool Enabled { get; init; }
    public string Digest { get; init; } = "";
    public ContentSignature? Signature { get; init; }
    public string? SignerName { get; init; }
}
