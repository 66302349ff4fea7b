using System.Text.RegularExpressions;

namespace GameLauncher.Contracts.Security;

/// <summary>Groupes d'administrateurs et permissions personnalisées : formes acceptées.</summary>
public static partial class AdminGroups
{
    /// <summary>Le groupe système, qui détient toutes les permissions et ne se modifie pas.</summary>
    public const string SystemGroupId = "owner";

    public const int MaxNameLength = 40;
    public const int MaxPermissionNameLength = 64;

    [GeneratedRegex(@"\A[a-z0-9][a-z0-9_-]{0,63}\z")]
    private static partial Regex GroupIdRegex();

    [GeneratedRegex(@"\A[a-z0-9_-]+\.[a-z0-9_-]+\z")]
    private static partial Regex PermissionNameRegex();

    /// <summary>Minuscules, chiffres, « _ » et « - », 64 caractères au plus.</summary>
    public static bool IsValidGroupId(string? groupId) => groupId is not null && GroupIdRegex().IsMatch(groupId);

    /// <summary>
    /// « module.action » : un seul point, ni au début ni à la fin, en minuscules sans espace ni
    /// accent, 64 caractères au plus.
    /// </summary>
    public static bool IsValidPermissionName(string? name)
        => name is not null && name.Length <= MaxPermissionNameLength && PermissionNameRegex().IsMatch(name);

    public static bool IsSystem(string? groupId) => groupId == SystemGroupId;

    /// <summary>Nom d'un groupe nettoyé ; null s'il est vide ou invalide.</summary>
    public static string? CleanName(string? name) => ApiText.CleanLine(name, MaxNameLength);

    /// <summary>
    /// Description facultative d'une ligne : vide donne null et <paramref name="valid"/> vrai ;
    /// une description refusée donne null et <paramref name="valid"/> faux.
    /// </summary>
    public static string? CleanDescription(string? text, int maxLength, out bool valid)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            valid = true;
            return null;
        }
        var cleaned = ApiText.CleanLine(text, maxLength);
        valid = cleaned is not null;
        return cleaned;
    }
}
