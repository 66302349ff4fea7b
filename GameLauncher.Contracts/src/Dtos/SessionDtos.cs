namespace GameLauncher.Contracts.Dtos;

/// <summary>L'administrateur connecté, tel que le voit le serveur à cet instant.</summary>
public sealed record AdminProfile
{
    public Guid Id { get; init; }
    public string DisplayName { get; init; } = "";
    /// <summary>Identifiant du groupe de l'administrateur.</summary>
    public string Role { get; init; } = "";
    /// <summary>Nom du groupe ; null pour un serveur sans groupes.</summary>
    public string? RoleName { get; init; }
    /// <summary>Permissions effectives, recalculées par le serveur à chaque lecture.</summary>
    public IReadOnlyList<string> Permissions { get; init; } = Array.Empty<string>();
    /// <summary>Clé avec laquelle la session a été ouverte.</summary>
    public string KeyId { get; init; } = "";
    public string? KeyLabel { get; init; }
}

/// <summary>Réponse à une connexion réussie.</summary>
public sealed record LoginResponse
{
    /// <summary>Jeton opaque, envoyé uniquement dans l'en-tête Authorization.</summary>
    public string Token { get; init; } = "";
    /// <summary>Identifiant public de la session, repris dans chaque requête signée.</summary>
    public string SessionId { get; init; } = "";
    public AdminProfile Admin { get; init; } = new();
    /// <summary>Fin absolue de la session.</summary>
    public DateTimeOffset ExpiresAt { get; init; }
    /// <summary>Fin de la session faute d'activité, repoussée à chaque appel.</summary>
    public DateTimeOffset IdleExpiresAt { get; init; }
}

/// <summary>État de la session ouverte (v1/auth/me).</summary>
public sealed record SessionInfo
{
    public AdminProfile Admin { get; init; } = new();
    public DateTimeOffset IdleExpiresAt { get; init; }
}
