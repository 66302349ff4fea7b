namespace GameLauncher.Core.SelfUpdate;

/// <summary>
/// Contenu signé : le champ <c>Payload</c> porte le contenu sous forme de chaîne,
/// la <c>Signature</c> est une signature <c>ECDSA-P256-SHA256</c> par défaut.
/// </summary>
public sealed class SignedEnvelope
{
    /// <summary>
    /// Format, Algorithm and KeyId default to the values the signed files are expected to carry.
    /// </summary>
    public int Format { get; set; } = 1;

    public string Algorithm { get; set; } = "ECDSA-P256-SHA256";

    public string KeyId { get; set; } = "";

    /// <summary>Contenu signé, en chaîne.</summary>
    public string Payload { get; set; } = "";

    /// <summary>Signature du contenu.</summary>
    public string Signature { get; set; } = "";
}

/// <summary>Refus d'une mise à jour pour raison de sécurité ou d'intégrité.</summary>
public sealed class UpdateSecurityException : Exception
{
    /// <summary>
    /// One type for every refusal, so callers can tell integrity failures from network errors.
    /// </summary>
    public UpdateSecurityException(string message, Exception? inner = null) : base(message, inner) { }
}
