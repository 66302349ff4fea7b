namespace GameLauncher.Contracts.Signing;

/// <summary>Types de contenu signés, tels qu'ils figurent dans le message signé.</summary>
public static class ContentKinds
{
    public const string Manifest = "manifest";
    public const string Catalog = "catalog";
    public const string FeedbackForms = "feedback-forms";
    public const string Maintenance = "maintenance";

    /// <summary>
    /// Autorisation du trousseau qui permet de signer ce type : elle porte le même nom. Un type
    /// inconnu donne une chaîne vide, qu'aucune clé d'un trousseau valide ne porte.
    /// </summary>
    public static string ScopeOf(string kind) => kind switch
    {
        Manifest or Catalog or FeedbackForms or Maintenance => kind,
        _ => "",
    };
}

/// <summary>
/// Autorisations d'une clé du trousseau. Les mêmes chaînes servent au serveur et à l'outil de
/// signature hors ligne du trousseau.
/// </summary>
public static class SigningScopes
{
    /// <summary>Autorisations connues, dans l'ordre d'affichage.</summary>
    public static readonly IReadOnlyList<string> All =
        new[] { ContentKinds.Manifest, ContentKinds.Catalog, ContentKinds.FeedbackForms, ContentKinds.Maintenance };

    public static bool IsWellFormed(string scope) => All.Contains(scope, StringComparer.Ordinal);

    /// <summary>Libellé français ; une autorisation inconnue s'affiche telle quelle.</summary>
    public static string DisplayName(string scope) => scope switch
    {
        ContentKinds.Manifest => "Versions des jeux",
        ContentKinds.Catalog => "Catalogue",
        ContentKinds.FeedbackForms => "Formulaires des demandes",
        ContentKinds.Maintenance => "Mode maintenance",
        _ => scope,
    };

    /// <summary>
    /// Autorisations de signature qui découlent des permissions d'un administrateur : publier une
    /// version, modifier les jeux, les formulaires des demandes, la maintenance.
    /// </summary>
    public static IEnumerable<string> FromPermissions(IEnumerable<string> permissions)
    {
        var held = permissions.ToHashSet(StringComparer.Ordinal);
        return All.Where(scope => held.Contains(PermissionOf(scope)));
    }

    private static string PermissionOf(string scope) => scope switch
    {
        ContentKinds.Manifest => "releases.publish",
        ContentKinds.Catalog => "games.edit",
        ContentKinds.FeedbackForms => "feedback.forms",
        _ => "maintenance.manage",
    };
}
