/*
 * Turns permission codes, roles, names and durations into French display labels. When no better
 * label exists, it falls back to the raw code or a placeholder.
 */
using GameLauncher.Contracts.Security;

namespace GameLauncher.Modules.Admin.Services;

/// <summary>Libellés affichés (français).</summary>
public static class AdminTexts
{
    /// <summary>
    /// Libellé d'un code de permission, par le dictionnaire partagé (AdminPermissions.BuiltInLabel) ;
    /// à défaut, le code technique.
    /// </summary>
    public static string Permission(string permission) => AdminPermissions.BuiltInLabel(permission) ?? permission;

    public static string Role(string role, string? roleName = null) => !string.IsNullOrWhiteSpace(roleName)
        ? roleName
        : AdminRoles.DisplayName(role);

    public static string Initials(string name)
    {
        var parts = (name ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // Takes the first letter of at most two words, so "alpha beta gamma" gives "AB". A null or
        // blank name yields "?".
        var initials = string.Concat(parts.Take(2).Select(p => char.ToUpperInvariant(p[0])));
        return initials.Length > 0 ? initials : "?";
    }

    public static string Duration(TimeSpan duration)
    {
        if (duration < TimeSpan.FromMinutes(1)) return "moins d'une minute";
        if (duration < TimeSpan.FromHours(1)) return $"{(int)duration.TotalMinutes} min";
        // Hours are truncated and minutes are zero-padded, so 90.5 minutes gives "1 h 30".
        return $"{(int)duration.TotalHours} h {duration.Minutes:00}";
    }
}
