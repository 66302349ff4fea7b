/*
 * View model for the admin accounts panel: it lists admin accounts and pending invitations,
 * invites new admins, moves an account to another group and revokes accounts, all through
 * Context.Session calls. ReloadAsync loads the groups first, then the admins and invitations, and
 * rebuilds the displayed lists. Group names, hints and permission checks read the server group
 * list and fall back to AdminRoles, AdminTexts or AccountTexts when a group is absent or the
 * server answers 404. Granting owner rights or admin management asks for a destructive-style
 * confirmation first, and a refused or failed role change resets the account's selection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using GameLauncher.ApiClient;
using GameLauncher.Contracts.Dtos;
using GameLauncher.Contracts.Security;
using GameLauncher.Modules.Admin.Catalog;
using GameLauncher.Modules.Admin.Services;
using GameLauncher.Mvvm;

namespace GameLauncher.Modules.Admin.Accounts;

/// <summary>Gestion des comptes administrateurs : invitation, changement de groupe, révocation.</summary>
public sealed class AdminsPanelViewModel : AccountsPanelBase
{
    /// <summary>Identifiant de la permission de cette page.</summary>
    public const string PanelId = "admins.manage";

    /// <summary>
    /// Raw account list from the last reload; Admins, RevokedText and SummaryText are all derived
    /// from it.
    /// </summary>
    private List<AdminSummary> _summaries = new();

    private IReadOnlyList<AdminAccountItem> _admins = Array.Empty<AdminAccountItem>();
    private IReadOnlyList<InvitationItem> _invitations = Array.Empty<InvitationItem>();
    private bool _showRevoked;
    private string _newName = "";
    private Choice _newRole;
    private IReadOnlyList<Choice> _roleChoices;
    /// <summary>
    /// Server-defined groups; stays empty when the groups endpoint returns 404, so every lookup
    /// below falls back to the hard-coded roles.
    /// </summary>
    private IReadOnlyList<GroupSummary> _groupSummaries = Array.Empty<GroupSummary>();

    public AdminsPanelViewModel(IAdminContext context) : base(context)
    {
        // Initial choices come from the hard-coded role list; LoadGroupsAsync replaces them with
        // the server groups this operator may grant.
        _roleChoices = AdminRoles.All.Select(r => new Choice(r, AdminTexts.Role(r))).ToList();
        // First throws if AdminRoles.All holds no "editor" entry.
        _newRole = _roleChoices.First(c => c.Value == "editor");
        // Disabled while busy, once an invitation is being shown, with a blank name, or when the
        // placeholder choice with a null Value is selected.
        InviteCommand = new AsyncRelayCommand(InviteAsync,
            () => !IsBusy && !HasCreatedInvitation && !string.IsNullOrWhiteSpace(_newName) && _newRole.Value is not null);
    }

    /// <summary>Groupes pouvant être attribués par l'opérateur courant (sans dépasser ses propres droits).</summary>
    public IReadOnlyList<Choice> RoleChoices
    {
        get => _roleChoices;
        private set => SetProperty(ref _roleChoices, value);
    }

    /// <summary>Nom d'affichage d'un groupe (nom personnalisé, sinon le nom traduit côté client).</summary>
    internal string GroupName(string? groupId) =>
        _groupSummaries.FirstOrDefault(g => g.Id == groupId)?.Name ?? AdminTexts.Role(groupId);

    public IReadOnlyList<AdminAccountItem> Admins
    {
        get => _admins;
        private set => SetProperty(ref _admins, value);
    }

    public IReadOnlyList<InvitationItem> Invitations
    {
        get => _invitations;
        private set
        {
            // HasInvitations is computed, so it is notified only when the list actually changes.
            if (SetProperty(ref _invitations, value)) OnPropertyChanged(nameof(HasInvitations));
        }
    }

    public bool HasInvitations => _invitations.Count > 0;

    /// <summary>Afficher les comptes révoqués (masqués par défaut).</summary>
    public bool ShowRevoked
    {
        get => _showRevoked;
        set
        {
            // Toggling the filter rebuilds Admins from _summaries without a server call.
            if (SetProperty(ref _showRevoked, value)) BuildAdmins();
        }
    }

    public string RevokedText
    {
        get
        {
            // With two revoked entries this gives "Afficher les comptes révoqués (2)".
            int n = _summaries.Count(a => a.Status == "revoked");
            return n > 0 ? $"Afficher les comptes révoqués ({n})" : "Aucun compte révoqué";
        }
    }

    public string SummaryText
    {
        get
        {
            int active = _summaries.Count(a => a.Status == "active");
            // Keys on revoked accounts are not counted: one active account with two pending keys
            // plus a revoked one with one pending key gives "1 compte(s) actif(s) · 2
            // appareil(s)…".
            int pendingKeys = _summaries.Where(a => a.Status != "revoked")
                .SelectMany(a => a.Keys).Count(k => k.Status == "pending");
            return $"{active} compte(s) actif(s)" + (pendingKeys == 0 ? "" : $" · {pendingKeys} appareil(s) en attente d'approbation");
        }
    }

    public string NewName
    {
        get => _newName;
        set
        {
            // Null becomes "" so Trim and IsNullOrWhiteSpace never see null.
            if (SetProperty(ref _newName, value ?? "")) InviteCommand.RaiseCanExecuteChanged();
        }
    }

    public Choice NewRole
    {
        get => _newRole;
        set
        {
            // A null assignment is ignored, so _newRole is never null; the hint depends on the
            // role and is notified with it.
            if (value is null || !SetProperty(ref _newRole, value)) return;
            OnPropertyChanged(nameof(NewRoleHint));
            InviteCommand.RaiseCanExecuteChanged();
        }
    }

    /// <summary>
    /// A null Value only comes from the placeholder choice built in LoadGroupsAsync when no group
    /// can be granted.
    /// </summary>
    public string NewRoleHint => _newRole.Value is null
        ? "Aucun groupe disponible." : GroupName(_newRole.Value) + " : " + GroupHint(_newRole.Value);

    /// <summary>Description d'un groupe (personnalisée, sinon texte d'aide du rôle ou liste des permissions).</summary>
    internal string GroupHint(string? groupId)
    {
        GroupSummary? group = _groupSummaries.FirstOrDefault(g => g.Id == groupId);
        if (group is null)
        {
            // Unknown group: use the role hint text with a period appended, or "" when there is
            // none.
            string? fallback = AccountTexts.RoleHint(groupId);
            return string.IsNullOrEmpty(fallback) ? "" : fallback + ".";
        }
        // A custom description wins; otherwise the translated permissions are listed.
        if (!string.IsNullOrWhiteSpace(group.Description)) return group.Description!;
        return group.Permissions.Count == 0
            ? "aucune permission."
            : string.Join(", ", group.Permissions.Select(AdminTexts.Permission)) + ".";
    }

    /// <summary>Vrai si le groupe confère une permission donnée (repli sur les droits codés en dur).</summary>
    internal bool GroupHas(string? groupId, string permission)
    {
        var group = _groupSummaries.FirstOrDefault(g => g.Id == groupId);
        // Server group permissions are used when the group is known; otherwise the hard-coded role
        // rights decide.
        return group is null ? AdminRoles.Has(groupId, permission) : group.Permissions.Contains(permission);
    }

    public AsyncRelayCommand InviteCommand { get; }

    /// <summary>
    /// Re-evaluates InviteCommand whenever the base class signals that command state may have
    /// changed.
    /// </summary>
    protected override void OnCommandsChanged() => InviteCommand.RaiseCanExecuteChanged();

    private async Task InviteAsync()
    {
        // CanExecute has already rejected a blank name and a null role, so the trim and the
        // null-forgiving operator rely on it.
        string name = _newName.Trim();
        string role = _newRole.Value!;
        // Owner gets its own warning; the next check skips owner so only one dialog is shown.
        if (role == "owner" && !Context.Dialogs.Confirm(
                "Inviter un propriétaire ?",
                $"{name} aura tous les droits, dont celui de gérer les administrateurs (y compris de révoquer votre compte).",
                "Inviter", "Annuler", destructive: true))
            return;
        // Any other group holding the PanelId permission can manage admins, so it is confirmed
        // too.
        if (role != "owner" && GroupHas(role, PanelId) && !Context.Dialogs.Confirm(
                "Inviter un gestionnaire d'administrateurs ?",
                $"Le groupe « {GroupName(role)} » permet de gérer les administrateurs, les groupes et les permissions (sans dépasser ses propres droits).",
                "Inviter", "Annuler", destructive: true))
            return;
        StatusMessage = null;
        InvitationCreated? created = null;
        // created is assigned inside the lambda; the code after the ok check relies on it being
        // set whenever RunAsync reports success.
        bool ok = await RunAsync(async () =>
            created = await Context.Session.CreateInvitationAsync(
                new CreateInvitationRequest { DisplayName = name, Role = role }));
        if (!ok) return;
        // The name is cleared only on success, so a failed invitation keeps what was typed.
        NewName = "";
        // The role label uses the RoleName sent back with the invitation along with its id.
        ShowInvitation(created!, $"Invitation de {created!.Invitation.DisplayName} ({AdminTexts.Role(created.Invitation.Role, created.Invitation.RoleName)})",
            $"Transmettez ce code à {created.Invitation.DisplayName}. Dans le launcher : menu d'administration › « J'ai une invitation ». Le launcher lui affichera ensuite une empreinte : faites-la-vous dicter (téléphone, message), puis approuvez son appareil ci-dessous en la saisissant.");
        // Reload so the new invitation appears in Invitations.
        await RunAsync(ReloadAsync);
    }

    /// <summary>Changer de groupe d'un compte. Promouvoir un propriétaire (ou gérer les administrateurs) demande une confirmation explicite.</summary>
    internal async Task ChangeRoleAsync(AdminAccountItem admin)
    {
        string role = admin.SelectedRole!.Value!;
        // Reselecting the current group does nothing.
        if (role == admin.Role) return;
        string message = $"{admin.DisplayName} : {admin.RoleText} → {GroupName(role)}. Le changement s'applique "
            + "immédiatement, y compris à ses sessions ouvertes.";
        // Only owner or admin-managing groups mark the dialog as destructive; the owner text takes
        // precedence over the management text.
        bool dangerous = role == "owner" || GroupHas(role, PanelId);
        if (role == "owner") message += "\n\nUn propriétaire peut gérer tous les administrateurs, y compris révoquer votre compte.";
        else if (dangerous) message += "\n\nCe groupe permet de gérer les administrateurs, les groupes et les permissions.";
        if (!Context.Dialogs.Confirm("Changer de groupe ?", message,
                "Changer de groupe", "Annuler", destructive: dangerous))
        {
            // Cancelling puts the item's selection back through ResetRole.
            admin.ResetRole();
            return;
        }

        // A failed server call resets the selection the same way as a cancel.
        if (!await ApplyAsync(() => Context.Session.ChangeRoleAsync(admin.Id, role), $"{admin.DisplayName} est maintenant dans le groupe « {GroupName(role)} ».")) admin.ResetRole();
    }

    internal async Task RevokeAdminAsync(AdminAccountItem admin)
    {
        if (!Context.Dialogs.Confirm($"Révoquer le compte de {admin.DisplayName} ?",
                "Ses sessions sont fermées et tous ses appareils révoqués immédiatement ; ses invitations « nouvel appareil » sont supprimées. Un compte révoqué ne peut pas être réactivé : il faudrait l'inviter de nouveau.",
                "Révoquer le compte", "Annuler", destructive: true)) return;
        // The account list is not edited here; the server call and success text go to ApplyAsync.
        await ApplyAsync(() => Context.Session.RevokeAdminAsync(admin.Id), $"Compte de {admin.DisplayName} révoqué.");
    }

    protected override async Task ReloadAsync()
    {
        // Groups are loaded first because BuildAdmins reads RoleChoices, which LoadGroupsAsync
        // rebuilds.
        await LoadGroupsAsync();
        List<AdminSummary> admins = await Context.Session.ListAdminsAsync();
        List<InvitationSummary> invitations = await Context.Session.ListInvitationsAsync();
        // Assigned before BuildAdmins and the notifications below, which all read _summaries.
        _summaries = admins;
        BuildAdmins();
        // Each invitation item gets a reference back to this view model.
        Invitations = invitations.Select(i => new InvitationItem(this, i, withAudit: true)).ToList();
        // Computed from _summaries, so they are notified by hand after it is replaced.
        OnPropertyChanged(nameof(RevokedText));
        OnPropertyChanged(nameof(SummaryText));
    }

    /// <summary>Groupes du contrôle d'accès réel ; sur un serveur sans cette gestion, repli sur les rôles codés en dur.</summary>
    private async Task LoadGroupsAsync()
    {
        try
        {
            GroupsState state = await Context.Session.GetGroupsAsync();
            // Every group is kept, including those the operator cannot grant, so GroupName and
            // GroupHint still resolve them.
            _groupSummaries = state.Groups;
        }
        catch (ApiException ex) when (ex.Status == 404)
        {
            // On 404, RoleChoices and _newRole keep their current values; any other exception goes
            // to the caller.
            return; // serveurs antérieurs : repli sur les groupes codés en dur
        }
        AdminProfile me = Context.Session.Profile;
        // Ordinal set used to check that each group permission is held by the operator.
        var mine = me.Permissions.ToHashSet(StringComparer.Ordinal);
        // Un administrateur ne peut accorder que des groupes dont il détient toutes les permissions ; les groupes
        // système sont réservés au propriétaire.
        RoleChoices = _groupSummaries
            .Where(g => !g.System ? g.Permissions.All(mine.Contains) : me.Role == "owner")
            .Select(g => new Choice(g.Id, g.Name)).ToList();
        // Keep the current selection if still grantable, else "editor", else any non-owner group,
        // else the first, else a null-Value placeholder that disables InviteCommand; the field is
        // set directly, hence the manual notifications after it.
        _newRole = RoleChoices.FirstOrDefault(c => c.Value == _newRole.Value)
            ?? RoleChoices.FirstOrDefault(c => c.Value == "editor")
            ?? RoleChoices.FirstOrDefault(c => c.Value != "owner")
            ?? RoleChoices.FirstOrDefault()
            ?? new Choice(null!, "Aucun groupe");
        OnPropertyChanged(nameof(NewRole));
        OnPropertyChanged(nameof(NewRoleHint));
        InviteCommand.RaiseCanExecuteChanged();
    }

    private void BuildAdmins()
    {
        AdminProfile me = Context.Session.Profile;
        // Order: pending, then active, then everything else (revoked when shown); in each status
        // the operator's own account comes first, then names case-insensitively.
        Admins = _summaries
            .Where(a => _showRevoked || a.Status != "revoked")
            .OrderBy(a => a.Status switch
            {
                "pending" => 0,
                "active" => 1,
                _ => 2,
            })
            .ThenBy(a => a.Id == me.Id ? 0 : 1)
            .ThenBy(a => a.DisplayName, StringComparer.CurrentCultureIgnoreCase)
            .Select(a =>
            {
                // When an account's group is not grantable by this operator, its own entry is
                // prepended so the combo can still show its current group.
                IReadOnlyList<Choice> choices = RoleChoices.Any(c => c.Value == a.Role)
                    ? RoleChoices
                    : RoleChoices.Prepend(new Choice(a.Role, AdminTexts.Role(a.Role, a.RoleName))).ToList();
                // The operator's id and key id let the item recognise the operator's own account.
                return new AdminAccountItem(this, a, me.Id, me.KeyId, choices);
            })
            .ToList();
    }
}
