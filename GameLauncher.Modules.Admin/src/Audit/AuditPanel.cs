/*
 * Turns server audit entries into display rows and export text. AuditItem precomputes French time,
 * action, result, actor, detail and origin strings from an AuditEntry and matches free-text
 * searches against them. AuditTexts maps action and result codes to French labels, tests a code
 * against a filter category, and writes a semicolon-separated CSV in which every value passes
 * through Cell for quoting and formula neutralization. Codes without a label are shown as they
 * are.
 */
using System.Globalization;
using System.Text;
using GameLauncher.Contracts.Dtos;

namespace GameLauncher.Modules.Admin.Audit;

/// <summary>
/// Une ligne du journal, prête à afficher.
/// </summary>
public sealed class AuditItem
{
    internal AuditItem(AuditEntry entry)
    {
        Entry = entry;

        // Local time with seconds and invariant digits, unlike the minute precision of the account
        // pages.
        TimeText = entry.Timestamp.ToLocalTime().ToString("dd/MM/yyyy HH:mm:ss", CultureInfo.InvariantCulture);
        ActionText = AuditTexts.Action(entry.Action);
        ResultText = AuditTexts.Result(entry.Result);
        // Uses the actor's name when known. Otherwise it shows "Clé inconnue" if a key id was
        // recorded, and "Inconnu" if not.
        ActorText = entry.ActorName ?? (entry.KeyId is null ? "Inconnu" : "Clé inconnue");

        // Target and details are joined with an em dash, skipping empty parts: a target with no
        // details gives just the target, and neither gives "".
        var detail = new List<string>();
        if (!string.IsNullOrEmpty(entry.Target))
        {
            detail.Add(entry.Target);
        }
        if (!string.IsNullOrEmpty(entry.Details))
        {
            detail.Add(entry.Details);
        }
        DetailText = string.Join(" — ", detail);

        DeviceText = string.IsNullOrEmpty(entry.KeyLabel) ? "" : $"Appareil « {entry.KeyLabel} »";

        // Only the parts that are present are joined; a label and a key id with no IP give
        // "Appareil « X » · clé K".
        var origin = new List<string>();
        if (DeviceText.Length > 0)
        {
            origin.Add(DeviceText);
        }
        if (!string.IsNullOrEmpty(entry.Ip))
        {
            origin.Add($"IP {entry.Ip}");
        }
        if (!string.IsNullOrEmpty(entry.KeyId))
        {
            origin.Add($"clé {entry.KeyId}");
        }
        OriginText = string.Join(" · ", origin);
    }

    public AuditEntry Entry { get; }

    /// <summary>Date et heure, à l'heure locale du PC.</summary>
    public string TimeText { get; }

    /// <summary>Ce qui s'est passé, en français.</summary>
    public string ActionText { get; }

    /// <summary>Code de l'action (<c>release.publish</c>).</summary>
    public string ActionCode => Entry.Action;

    public string Result => Entry.Result;
    public string ResultText { get; }
    public bool IsOk => Entry.Result == "ok";
    public bool IsDenied => Entry.Result == "denied";
    public bool IsFailed => Entry.Result == "failed";

    public string ActorText { get; }

    /// <summary>Nom donné à la session : le PC utilisé.</summary>
    public string DeviceText { get; }

    /// <summary>Le jeu, le fichier, la version ; ou, pour un échec, ce que le serveur a refusé.</summary>
    public string DetailText { get; }
    public bool HasDetail => DetailText.Length > 0;

    /// <summary>Le nom de l'appareil, l'adresse IP et la clé.</summary>
    public string OriginText { get; }

    /// <summary>
    /// Checks both the French label and the raw action code, case-insensitively under the current
    /// culture. Since Contains("") is true, empty search text matches every row.
    /// </summary>
    internal bool Matches(string text) =>
        new[] { TimeText, ActionText, Entry.Action, ResultText, ActorText, DetailText, OriginText }
            .Any(value => value.Contains(text, StringComparison.CurrentCultureIgnoreCase));
}

/// <summary>Les libellés en français des actions et des résultats du journal.</summary>
public static class AuditTexts
{
    /// <summary>
    /// Any code not listed returns the code itself, so new server actions still appear.
    /// </summary>
    public static string Action(string action) => action switch
    {
        "auth.login" => "Connexion",
        "auth.logout" => "Déconnexion",
        "admins.enroll" => "Appareil enregistré avec une invitation",
        "admins.invite" => "Invitation créée",
        "admins.invite_deleted" => "Invitation supprimée",
        "admins.key_approve" => "Appareil approuvé",
        "admins.key_revoke" => "Appareil révoqué",
        "admins.role" => "Groupe d'un administrateur modifié",
        "admins.group_create" => "Groupe créé",
        "admins.group_update" => "Groupe modifié",
        "admins.group_delete" => "Groupe supprimé",
        "admins.permission_create" => "Permission créée",
        "admins.permission_delete" => "Permission supprimée",
        "admins.revoke" => "Compte révoqué",
        "cli.add_owner" => "Propriétaire ajouté sur le VPS",
        "cli.add_key" => "Clé ajoutée sur le VPS",
        "cli.revoke_admin" => "Compte révoqué sur le VPS",
        "cli.revoke_key" => "Clé révoquée sur le VPS",
        "catalog.publish" => "Informations des jeux publiées",
        "catalog.image_upload" => "Image du catalogue envoyée",
        "changelog.edit" => "Notes de version modifiées",
        "release.start" => "Publication d'une version commencée",
        "release.publish" => "Version mise en ligne",
        "release.cancel" => "Publication abandonnée",
        "release.sign" => "Version en ligne signée",
        "keyring.publish" => "Trousseau de signature publié",
        "feedback.submit" => "Demande de joueur reçue",
        "feedback.attachment" => "Capture d'écran reçue",
        "feedback.view" => "Demande de joueur consultée",
        "feedback.update" => "Demande de joueur traitée (statut ou note)",
        "feedback.delete" => "Demande de joueur supprimée",
        "feedback.purge" => "Anciennes demandes supprimées (conservation)",
        "feedback.forms" => "Formulaires des demandes publiés",
        "maintenance.enable" => "Mode maintenance activé",
        "maintenance.disable" => "Mode maintenance terminé",
        "maintenance.update" => "Message de la maintenance modifié",
        "files.delete" => "Fichier du serveur supprimé",
        "files.prune" => "Dossier « objects » nettoyé",
        "request.signature" => "Requête signée refusée",
        "audit.view" => "Journal d'audit consulté",
        "audit.export" => "Journal d'audit exporté (CSV)",
        "audit.suppressed" => "Tentatives refusées regroupées",
        "audit.purge" => "Anciens mois du journal supprimés (conservation)",
        _ => action,
    };

    /// <summary>
    /// Unknown results are shown raw; IsOk, IsDenied and IsFailed are all false for them.
    /// </summary>
    public static string Result(string result) => result switch
    {
        "ok" => "Réussi",
        "denied" => "Refusé",
        "failed" => "Échec",
        _ => result,
    };

    /// <summary>
    /// Le code (<c>release.publish</c>) appartient-il à la catégorie filtrée ?
    /// Les refus de signature (<c>request.signature</c>) sont une catégorie à part :
    /// ils suivent la sécurité, et non la ligne d'un autre module.
    /// </summary>
    public static bool InCategory(string action, string? category) => category switch
    {
        null => true,
        "security" => action is "request.signature" or "audit.suppressed",
        "audit." => action is "audit.view" or "audit.export" or "audit.purge",
        _ => action.StartsWith(category, StringComparison.Ordinal),
    };

    /// <summary>
    /// CSV pour Excel français : les champs entre guillemets, séparés par des points-virgules,
    /// les sauts de ligne remplacés par des espaces.
    /// </summary>
    public static string ToCsv(IEnumerable<AuditItem> items)
    {
        // Ten French headers, in the same order as the cells written for each row.
        var csv = new StringBuilder();
        csv.AppendLine("Date;Action;Code;Résultat;Administrateur;Appareil;IP;Clé;Cible;Détails");

        foreach (var item in items)
        {
            var entry = item.Entry;
            // The date here is a sortable year-first format, unlike TimeText. Raw fields are used,
            // so a missing actor gives an empty cell rather than "Inconnu".
            csv.AppendLine(string.Join(';', new string?[]
            {
                entry.Timestamp.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
                item.ActionText,
                entry.Action,
                item.ResultText,
                entry.ActorName,
                entry.KeyLabel,
                entry.Ip,
                entry.KeyId,
                entry.Target,
                entry.Details,
            }.Select(Cell)));
        }

        return csv.ToString();
    }

    private static string Cell(string? value)
    {
        // Null and empty give an unquoted empty cell; returning here also keeps value[0] below
        // from being out of range.
        if (string.IsNullOrEmpty(value))
        {
            return "";
        }

        // Line breaks become spaces before quoting, so every entry stays on one CSV line.
        value = value.Replace("\r", " ").Replace("\n", " ");

        // Excel exécute une cellule qui commence par + - = @ (après d'éventuels espaces),
        // ou par une tabulation.
        var trimmed = value.TrimStart(' ');
        // The tab test looks at the very first character, while the formula test skips leading
        // spaces first. For example "  =1+1" becomes "'  =1+1".
        if (value[0] is '\t' || trimmed.Length > 0 && trimmed[0] is '+' or '-' or '=' or '@')
        {
            value = "'" + value;
        }

        // Inner quotes are doubled and the whole cell is wrapped, so a"b becomes "a""b".
        return "\"" + value.Replace("\"", "\"\"") + "\"";
    }
}
