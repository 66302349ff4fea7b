namespace GameLauncher.Contracts.Security;

/// <summary>
/// En-têtes portés par toute requête HTTP signée.
/// </summary>
public static class SignedRequestHeaders
{
    /// <summary>Horodatage signé ; rejeté au-delà de <see cref="MaxClockSkew"/>.</summary>
    public const string Timestamp = "X-GL-Timestamp";

    /// <summary>Nonce aléatoire, consommé par le serveur pour empêcher le rejeu.</summary>
    public const string Nonce = "X-GL-Nonce";

    /// <summary>Signature du message canonique de <see cref="SignedMessages.Request"/>.</summary>
    public const string Signature = "X-GL-Signature";

    /// <summary>Décalage maximal toléré entre l'horodatage signé et l'horloge du serveur.</summary>
    public static readonly TimeSpan MaxClockSkew = TimeSpan.FromMinutes(2);
}
