namespace GameLauncher.Contracts.Signing;

/// <summary>Requête de publication du trousseau.</summary>
public sealed record PublicationCommitRequest
{
    /// <summary>
    /// Null when publishing is requested without a signature.
    /// </summary>
    public ContentSignature? Signature { get; init; }
}
