/*
 * Turns one administrator summary into a list row: display texts, whether the row is the signed-in
 * administrator, a sorted list of key rows with their approve and revoke rules, and role-change
 * and revoke commands that call back into the owning AdminsPanelViewModel. The role drop-down
 * starts on the stored role. Changing it notifies RoleChanged and re-evaluates ChangeRoleCommand.
 * ResetRole puts the drop-down back on the stored role.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GameLauncher.Contracts.Dtos;
using GameLauncher.Modules.Admin.Catalog;
using GameLauncher.Modules.Admin.Services;
using GameLauncher.Mvvm;

namespace GameLauncher.Modules.Admin.Accounts;

/// <summary>
/// Un compte administrateur dans la liste, et ses propres actions.
/// </summary>
public sealed class AdminAccountItem : ObservableObject
{
    private readonly IReadOnlyList<Choice> _roles;
    private Choice _selectedRole;

    internal AdminAccountItem(AdminsPanelViewModel page, AdminSummary admin, Guid myId, string myKeyId,
                              IReadOnlyList<Choice> roles)
    {
        _roles = roles;
        Id = admin.Id;
        DisplayName = admin.DisplayName;
        Initials = AdminTexts.Initials(admin.DisplayName);
        Role = admin.Role;
        RoleText = AdminTexts.Role(admin.Role, admin.RoleName);
        Status = admin.Status;
        IsYou = admin.Id == myId;
        CreatedText = "Invité le " + AccountTexts.Date(admin.CreatedAt);

        // Falls back to the last choice when no choice matches the stored role, so RoleChanged is
        // true from the start. roles must not be empty, or the ^1 index throws.
        _selectedRole = roles.FirstOrDefault(r => r.Value == admin.Role) ?? roles[^1];

        // True when at least one of the account's keys is active; it only chooses which hint text
        // another active account's keys show.
        var hasActiveOther = admin.Keys.Any(k => k.Status == "active");
        string? hint = null;
        // Keys can be approved only on a non-revoked account that is pending or is your own.
        // Example: another admin's active account with no active key gets no approval and the hint
        // about "add-key" or re-inviting.
        var canApprove = !IsRevoked && (Status == "pending" || IsYou);
        if (!canApprove && Status == "active")
            hint = hasActiveOther
                ? $"Nouvel appareil : {DisplayName} l'approuve lui-même depuis un de ses appareils actifs (page « Mes appareils »)."
                : $"{DisplayName} n'a plus aucun appareil actif : restaurez son accès sur le VPS (« add-key »), ou révoquez ce compte et invitez-le de nouveau.";

        // Pending keys come first, then active, then every other status, each group newest AddedAt
        // first. Only your own key whose KeyId equals myKeyId is flagged as the current session.
        Keys = [.. admin.Keys
            .OrderBy(k => k.Status switch { "pending" => 0, "active" => 1, _ => 2 })
            .ThenByDescending(k => k.AddedAt)
            .Select(k => new AdminKeyItem(page, admin.Id, admin.DisplayName, k,
                isCurrentSession: IsYou && k.KeyId == myKeyId,
                canApprove, approveHint: hint, canRevoke: !IsRevoked,
                pendingText: IsYou
                    ? "Empreinte affichée sur le nouveau PC : saisissez-la ci-dessous pour l'approuver."
                    : $"Empreinte affichée sur le nouvel appareil : faites-la-vous dicter par {admin.DisplayName}."))];

        // Enabled only when the role may be changed and the drop-down differs from the stored
        // role.
        ChangeRoleCommand = new AsyncRelayCommand(() => page.ChangeRoleAsync(this),
            () => CanChangeRole && RoleChanged);
        RevokeCommand = new AsyncRelayCommand(() => page.RevokeAdminAsync(this), () => CanRevoke);
    }

    public Guid Id { get; }
    public string DisplayName { get; }
    public string Initials { get; }
    public string Role { get; }
    public string RoleText { get; }
    public string Status { get; }
    public string StatusText => AccountTexts.Status(Status);
    public bool IsPending => Status == "pending";
    public bool IsRevoked => Status == "revoked";
    public bool IsYou { get; }
    public string CreatedText { get; }
    public IReadOnlyList<AdminKeyItem> Keys { get; }

    /// <summary>
    /// Modifier le rôle, même d'un compte invité sans appareil, mais jamais le sien ni
    /// celui d'un compte révoqué.
    /// </summary>
    public bool CanChangeRole => !IsYou && !IsRevoked;

    public bool CanRevoke => !IsYou && !IsRevoked;

    public IReadOnlyList<Choice> RoleChoices => _roles;

    public Choice SelectedRole
    {
        get => _selectedRole;
        set
        {
            // A null selection is ignored. Picking the same choice makes SetProperty return false,
            // so nothing is raised.
            if (value is null || !SetProperty(ref _selectedRole, value)) return;
            OnPropertyChanged(nameof(RoleChanged));
            ChangeRoleCommand.RaiseCanExecuteChanged();
        }
    }

    /// <summary>
    /// Role is fixed for the life of this item, so this only turns false again by selecting the
    /// stored role back.
    /// </summary>
    public bool RoleChanged => _selectedRole.Value != Role;

    public AsyncRelayCommand ChangeRoleCommand { get; }
    public AsyncRelayCommand RevokeCommand { get; }

    /// <summary>Remet la liste déroulante sur le rôle enregistré (après un échec).</summary>
    internal void ResetRole()
        => SelectedRole = _roles.FirstOrDefault(r => r.Value == Role) ?? _selectedRole;
}
