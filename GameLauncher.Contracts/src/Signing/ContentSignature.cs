namespace GameLauncher.Contracts.Signing;

/// <summary>
/// Signature d'un contenu publié (manifeste, catalogue, formulaires, maintenance) par une clé du
/// trousseau, sur le message <see cref="ContentSigning.Message"/>.
/// </summary>
public sealed record ContentSignature
{
    /// <summary>Identifiant de la clé signataire (16 caractères hexadécimaux).</summary>
    public string KeyId { get; init; } = "";
    /// <summary>Date de signature, à la seconde : le message signé la porte en secondes Unix.</summary>
    public DateTimeOffset SignedAt { get; init; }
    /// <summary>Signature ECDSA P-256 (r‖s, 64 octets) en Base64.</summary>
    public string Value { get; init; } = "";
}
