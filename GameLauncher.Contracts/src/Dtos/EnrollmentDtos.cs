namespace GameLauncher.Contracts.Dtos;

/// <summary>Inscription d'une nouvelle clé avec un code d'invitation.</summary>
public sealed record EnrollmentRequest
{
    /// <summary>Code normalisé (32 caractères Base32, sans tirets).</summary>
    public string InvitationCode { get; init; } = "";
    /// <summary>Clé publique ECDSA P-256 en Base64 (SPKI).</summary>
    public string PublicKey { get; init; } = "";
    public string KeyLabel { get; init; } = "";
    /// <summary>Signature en Base64 du message d'inscription, preuve de possession de la clé privée.</summary>
    public string Proof { get; init; } = "";
}

/// <summary>Clé inscrite, en attente d'approbation.</summary>
public sealed record EnrollmentResponse
{
    public Guid AdminId { get; init; }
    public string DisplayName { get; init; } = "";
    public string KeyId { get; init; } = "";
    public string Status { get; init; } = "";
    /// <summary>Empreinte à faire approuver (<see cref="Security.AdminKeys.ComputeFingerprint"/>).</summary>
    public string? Fingerprint { get; init; }
}
