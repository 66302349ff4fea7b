namespace GameLauncher.Contracts.Security;

/// <summary>Permissions intégrées des administrateurs (« module.action »).</summary>
public static class AdminPermissions
{
    private static readonly Dictionary<string, string> Labels = new(StringComparer.Ordinal)
    {
        ["games.edit"] = "Jeux du catalogue",
        ["changelog.edit"] = "Notes de version",
        ["releases.publish"] = "Publier une version",
        ["files.manage"] = "Fichiers du serveur",
        ["maintenance.manage"] = "Maintenance",
        ["feedback.read"] = "Lire les demandes",
        ["feedback.manage"] = "Traiter les demandes",
        ["feedback.forms"] = "Formulaires des demandes",
        ["admins.manage"] = "Administrateurs",
        ["audit.read"] = "Journal d'audit",
    };

    /// <summary>Les permissions intégrées.</summary>
    public static IReadOnlyCollection<string> BuiltIn => Labels.Keys;

    /// <summary>Libellé français d'une permission intégrée ; null pour une permission personnalisée.</summary>
    public static string? BuiltInLabel(string permission) => Labels.GetValueOrDefault(permission);
}

/// <summary>
/// Rôles intégrés, pour les serveurs sans groupes : propriétaire (tout), administrateur (jeux,
/// notes de version, publication, journal d'audit), éditeur (jeux, notes de version).
/// </summary>
public static class AdminRoles
{
    public static readonly IReadOnlyList<string> All = new[] { "owner", "admin", "editor" };

    private static readonly string[] AdminPermissionSet = { "games.edit", "changelog.edit", "releases.publish", "audit.read" };
    private static readonly string[] EditorPermissionSet = { "games.edit", "changelog.edit" };

    /// <summary>Nom affiché ; un rôle inconnu s'affiche tel quel.</summary>
    public static string DisplayName(string? role) => role switch
    {
        "owner" => "Propriétaire",
        "admin" => "Administrateur",
        "editor" => "Éditeur",
        _ => role ?? "",
    };

    public static IReadOnlyList<string> PermissionsOf(string? role) => role switch
    {
        "owner" => AdminPermissions.BuiltIn.ToArray(),
        "admin" => AdminPermissionSet,
        "editor" => EditorPermissionSet,
        _ => Array.Empty<string>(),
    };

    public static bool Has(string? role, string permission) => PermissionsOf(role).Contains(permission, StringComparer.Ordinal);
}
