/*
 * Manages the groups-and-permissions page. On first activation it loads the server's groups state
 * and wraps each group and permission in item objects through Apply; the selected group's editor
 * drives saving. Saving validates, asks for confirmation before granting admins.manage or removing
 * rights from a group with members, calls create or update, refreshes the signed-in profile, then
 * reapplies the returned state with the saved group selected. Creating or deleting a permission
 * reapplies state through KeepDraftsAndApply, which carries unsaved group edits over to the
 * rebuilt editors. Busy changes re-evaluate every command, down to each group editor and
 * permission row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using GameLauncher.ApiClient;
using GameLauncher.Contracts;
using GameLauncher.Contracts.Dtos;
using GameLauncher.Contracts.Security;
using GameLauncher.Core.Utils;
using GameLauncher.Modules.Admin.Services;
using GameLauncher.Mvvm;

namespace GameLauncher.Modules.Admin.Accounts;

/// <summary>
/// Groupes et leurs permissions : page d'administration<b> / </b>groupes et permissions.
/// Un groupe regroupe des administrateurs qui ont les mêmes droits ; chaque administrateur
/// appartient à au plus un groupe, d'où lui viennent ses permissions.
/// </summary>
public sealed class GroupsPanelViewModel : AdminPanelViewModel
{
    public const string PanelId = "admins.groups";

    /// <summary>
    /// Last state received from the server. SummaryText and LabelOf read it, so they ignore unsaved
    /// drafts; only Apply replaces it.
    /// </summary>
    private GroupsState _state = new();
    private IReadOnlyList<GroupItem> _groups = [];
    private IReadOnlyList<PermissionItem> _permissions = [];
    private GroupItem? _selected;
    private string? _statusMessage;
    private string _newPermissionName = "";
    private string _newPermissionLabel = "";
    private string _newPermissionDescription = "";

    public GroupsPanelViewModel(IAdminContext context) : base(context)
    {
        RefreshCommand = new AsyncRelayCommand(ScrollingToTop(ReloadWithConfirmationAsync), () => !IsBusy);
        // False when nothing is selected; otherwise the selected group's editor decides.
        SaveCommand = new AsyncRelayCommand(ScrollingToTop(SaveAsync), () => !IsBusy && (_selected?.Editor.CanSave ?? false));
        // Only one unsaved new group at a time, and none once 50 groups are listed.
        NewGroupCommand = new RelayCommand(NewGroup, () => !IsBusy && !_groups.Any(g => g.IsNew) && _groups.Count < 50);
        // Name and label must be non-blank; the description is optional.
        CreatePermissionCommand = new AsyncRelayCommand(CreatePermissionAsync,
            () => !IsBusy && !string.IsNullOrWhiteSpace(_newPermissionName) && !string.IsNullOrWhiteSpace(_newPermissionLabel));
    }

    public override bool HasSplitLayout => true;

    /// <summary>Les groupes du serveur, système en tête et le reste par ordre alphabétique.</summary>
    public IReadOnlyList<GroupItem> Groups
    {
        get => _groups;
        private set => SetProperty(ref _groups, value);
    }

    public IReadOnlyList<PermissionItem> Permissions
    {
        get => _permissions;
        private set => SetProperty(ref _permissions, value);
    }

    public GroupItem? Selected
    {
        get => _selected;
        set
        {
            // Null is ignored, so the view cannot clear the selection. SaveCommand depends on the
            // selected editor, hence the re-evaluation.
            if (value is null || !SetProperty(ref _selected, value)) return;
            SaveCommand.RaiseCanExecuteChanged();
        }
    }

    public string? StatusMessage
    {
        get => _statusMessage;
        // HasStatus is derived from the message, so it is notified only when the message actually
        // changes.
        private set { if (SetProperty(ref _statusMessage, value)) OnPropertyChanged(nameof(HasStatus)); }
    }

    public bool HasStatus => !string.IsNullOrEmpty(StatusMessage);
    public bool IsEditable => !IsBusy;

    /// <summary>
    /// Example: 3 groups, 10 built-in and 2 custom permissions give "3 groupe(s) · 10 permission(s)
    /// intégrée(s), 2 personnalisée(s)". It is notified only from Apply.
    /// </summary>
    public string SummaryText => $"{_state.Groups.Count} groupe(s) · {_state.Permissions.Count(p => p.BuiltIn)} permission(s) intégrée(s), "
        + $"{_state.Permissions.Count(p => !p.BuiltIn)} personnalisée(s)";

    public AsyncRelayCommand RefreshCommand { get; }
    public AsyncRelayCommand SaveCommand { get; }
    public RelayCommand NewGroupCommand { get; }
    public AsyncRelayCommand CreatePermissionCommand { get; }

    public string NewPermissionName
    {
        get => _newPermissionName;
        // Null becomes "" so the later Trim never fails; every change re-evaluates
        // CreatePermissionCommand.
        set { if (SetProperty(ref _newPermissionName, value ?? "")) CreatePermissionCommand.RaiseCanExecuteChanged(); }
    }

    public string NewPermissionLabel
    {
        get => _newPermissionLabel;
        set { if (SetProperty(ref _newPermissionLabel, value ?? "")) CreatePermissionCommand.RaiseCanExecuteChanged(); }
    }

    public string NewPermissionDescription
    {
        get => _newPermissionDescription;
        set => SetProperty(ref _newPermissionDescription, value ?? "");
    }

    /// <summary>Le groupe de l'administrateur connecté, et ses permissions.</summary>
    internal string MyGroupId => Context.Session.Profile.Role;
    /// <summary>
    /// True when the signed-in administrator's role is a system group according to
    /// AdminGroups.IsSystem.
    /// </summary>
    internal bool IAmOwner => AdminGroups.IsSystem(MyGroupId);
    internal bool IHave(string permission) => Context.Session.Has(permission);

    /// <summary>
    /// Falls back to AdminTexts.Permission when the name is not in the current state, for example a
    /// permission already deleted on the server.
    /// </summary>
    internal string LabelOf(string permission)
        => _state.Permissions.FirstOrDefault(p => p.Name == permission)?.Label ?? AdminTexts.Permission(permission);

    protected override void OnBusyChanged()
    {
        OnPropertyChanged(nameof(IsEditable));
        RefreshCommand.RaiseCanExecuteChanged();
        RaiseCommands();
    }

    /// <summary>
    /// Must run after Groups or Permissions are replaced, because the new group editors and
    /// permission delete commands need their own can-execute re-evaluated.
    /// </summary>
    internal void RaiseCommands()
    {
        SaveCommand.RaiseCanExecuteChanged();
        NewGroupCommand.RaiseCanExecuteChanged();
        CreatePermissionCommand.RaiseCanExecuteChanged();
        foreach (var group in _groups) group.Editor.RaiseCommands();
        foreach (var permission in _permissions) permission.DeleteCommand.RaiseCanExecuteChanged();
    }

    protected override Task OnActivatedAsync(bool firstTime)
    {
        // Later activations load nothing, so unsaved edits survive leaving and returning to the
        // page.
        if (!firstTime) return Task.CompletedTask;
        return RunAsync(LoadAsync);
    }

    private async Task LoadAsync()
    {
        // The groups are fetched first and the profile refresh cannot fail this load, so the page
        // still shows groups if the refresh throws an ApiException.
        var state = await Context.Session.GetGroupsAsync();
        // Le profil porte les permissions du groupe : on le resynchronise pour que la page
        // reflète ses propres droits à l'instant même de l'ouverture.
        await RefreshOwnProfileAsync();
        Apply(state);
    }

    private async Task ReloadWithConfirmationAsync()
    {
        // Asks only when some group editor has unsaved changes; cancelling leaves everything
        // untouched.
        if (_groups.Any(g => g.Editor.IsDirty)
            && !Context.Dialogs.Confirm("Abandonner les modifications ?",
                "Les modifications non enregistrées des groupes seront perdues : la page affichera les groupes enregistrés sur le serveur.",
                "Abandonner et recharger", "Annuler"))
            return;
        StatusMessage = null;
        await RunAsync(LoadAsync);
    }

    /// <summary>
    /// Applique un état venu du serveur. <paramref name="selectId"/> désigne le groupe à
    /// sélectionner (un nouveau, identifié par son nom) ; sinon on reprend le groupe déjà
    /// choisi, faute de quoi le premier groupe personnalisé.
    /// </summary>
    private void Apply(GroupsState state, string? selectId = null)
    {
        _state = state;
        // An explicit selectId wins. Otherwise the current selection is kept, unless it is an
        // unsaved draft, whose id means nothing on the server.
        selectId ??= _selected is { IsNew: false } current ? current.Id : null;

        // Builds fresh items and editors each time, so unsaved edits are lost unless
        // KeepDraftsAndApply restores them afterwards.
        var items = state.Groups.Select(g => new GroupItem(this, g, state.Permissions)).ToList();
        Groups = items;
        Permissions = state.Permissions.Select(p => new PermissionItem(this, p)).ToList();

        // Example: no selectId and the first group is a system group, so the first custom group is
        // chosen. If all groups are system groups, the first one is chosen; an empty list gives
        // null. The field is set directly so null is allowed; RaiseCommands below re-evaluates
        // SaveCommand.
        _selected = items.FirstOrDefault(g => g.Id == selectId)
            ?? items.FirstOrDefault(g => !g.IsSystem)
            ?? items.FirstOrDefault();
        OnPropertyChanged(nameof(Selected));
        OnPropertyChanged(nameof(SummaryText));
        RaiseCommands();
    }

    private void NewGroup()
    {
        // The draft is appended last and selected; the command guard allows only one draft at a
        // time.
        var draft = GroupItem.NewDraft(this, _state.Permissions);
        Groups = [.. _groups, draft];
        Selected = draft;
        StatusMessage = null;
        RaiseCommands();
    }

    /// <summary>Abandonne un groupe pas encore enregistré.</summary>
    internal void DiscardDraft(GroupItem draft)
    {
        // Selection does not return to the previously chosen group but to the first custom group,
        // or the first group.
        Groups = [.. _groups.Where(g => g != draft)];
        _selected = _groups.FirstOrDefault(g => !g.IsSystem) ?? _groups.FirstOrDefault();
        OnPropertyChanged(nameof(Selected));
        RaiseCommands();
    }

    private Task SaveAsync() => RunAsync(async () =>
    {
        if (_selected is not { } group) return;
        var editor = group.Editor;

        // All validation errors are shown together, one per line, and nothing is sent.
        var errors = editor.Validate();
        if (errors.Count > 0)
        {
            Context.Dialogs.ShowMessage("Valeurs à corriger", string.Join("\n", errors), ModuleMessageKind.Warning);
            return;
        }

        // Donner « admins.manage », c'est donner le contrôle de l'administration : on le
        // dit clairement.
        var granting = editor.AddedPermissions();
        // Only a newly added admins.manage triggers this; a group that already had it saves
        // without asking.
        if (granting.Contains("admins.manage")
            && !Context.Dialogs.Confirm("Donner la gestion des administrateurs ?",
                $"Les membres de « {editor.Name.Trim()} » pourront inviter et révoquer des administrateurs, et gérer les groupes et les permissions (sans jamais dépasser leurs propres droits). C'est presque un droit de propriétaire.",
                "Donner ce droit", "Annuler", destructive: true))
            return;

        // Retirer une permission coupe l'accès de leurs sessions ouvertes : on le dit
        // quand il y a du monde dans le groupe.
        var removing = editor.RemovedPermissions();
        // Skipped for a new group or a group with no members. Example: 2 members losing one right
        // see a list of the removed permissions by label.
        if (!group.IsNew && removing.Count > 0 && group.Summary.MemberCount > 0
            && !Context.Dialogs.Confirm("Retirer des permissions ?",
                $"Les {group.Summary.MemberCount} membre(s) de « {group.Name} » perdent immédiatement ces droits, y compris dans leurs sessions ouvertes :\n• "
                + string.Join("\n• ", removing.Select(LabelOf)),
                "Retirer", "Annuler", destructive: false))
            return;

        // The request is built only after every confirmation has passed.
        var request = editor.ToRequest();
        StatusMessage = null;
        try
        {
            if (group.IsNew)
            {
                var state = await Context.Session.CreateGroupAsync(request);
                // Le propriétaire peut se donner à lui-même des permissions d'un nouveau
                // groupe : son profil change, sa page aussi.
                await RefreshOwnProfileAsync();
                // The created group is found by a case-insensitive match on the trimmed name. If
                // none matches, Apply gets null, the draft is not reselected, and the first custom
                // group is shown.
                var created = state.Groups.FirstOrDefault(g => string.Equals(g.Name, request.Name.Trim(), StringComparison.CurrentCultureIgnoreCase));
                Apply(state, created?.Id);
                StatusMessage = $"Groupe « {request.Name.Trim()} » créé. Placez-y des administrateurs depuis la page « Administrateurs ».";
                Log.Info($"Administration : groupe « {created?.Id} » créé.");
            }
            else
            {
                // Both branches refresh the profile before Apply, because editing one's own group
                // can change one's own rights.
                var state = await Context.Session.UpdateGroupAsync(group.Id, request);
                await RefreshOwnProfileAsync();
                Apply(state, group.Id);
                StatusMessage = $"Groupe « {request.Name.Trim()} » enregistré. Les droits de ses membres changent immédiatement.";
                Log.Info($"Administration : groupe « {group.Id} » modifié.");
            }
        }
        catch (ApiException ex) when (ex.Status == 409 && ex.Code == "revision_conflict")
        {
            // Only a revision conflict is handled here; the page is not reloaded, so the user's
            // edits stay on screen. Other exceptions propagate to RunAsync.
            Context.Dialogs.ShowMessage("Modifié entre-temps",
                "Ce groupe a été modifié par un autre administrateur pendant vos modifications. Rechargez la page pour partir de sa version (vos modifications non enregistrées seront perdues : notez-les si besoin).",
                ModuleMessageKind.Warning);
        }
    });

    internal async Task DeleteGroupAsync(GroupItem group)
    {
        // An unsaved draft is dropped without confirmation and without a server call.
        if (group.IsNew) { DiscardDraft(group); return; }
        if (!Context.Dialogs.Confirm($"Supprimer le groupe « {group.Name} » ?",
            "Il n'a plus de membre ni d'invitation en cours. La suppression est définitive (inscrite au journal d'audit).",
            "Supprimer le groupe", "Annuler", destructive: true)) return;

        StatusMessage = null;
        // The success message is set only when RunAsync returns true.
        if (await RunAsync(async () =>
        {
            var state = await Context.Session.DeleteGroupAsync(group.Id);
            Apply(state);
        })) StatusMessage = $"Groupe « {group.Name} » supprimé.";
    }

    private Task CreatePermissionAsync() => RunAsync(async () =>
    {
        // Trimmed and lower-cased before validation and the duplicate check, so " News.Edit "
        // becomes "news.edit".
        var name = _newPermissionName.Trim().ToLowerInvariant();
        var errors = new List<string>();
        if (!AdminGroups.IsValidPermissionName(name))
            errors.Add("Nom : format « module.action » en minuscules, sans espace ni accent (ex. « news.edit »).");
        else if (_state.Permissions.Any(p => p.Name == name))
            errors.Add("Cette permission existe déjà.");
        // A null from CleanLine means the label is rejected; errors are collected so they are all
        // shown at once.
        if (ApiText.CleanLine(_newPermissionLabel, 40) is null)
            errors.Add($"Libellé : une ligne, {40} caractères au plus.");
        // Only the validity flag is used; the cleaned description value is discarded and the
        // trimmed raw text is sent instead.
        AdminGroups.CleanDescription(_newPermissionDescription, 200, out var descriptionValid);
        if (!descriptionValid)
            errors.Add($"Description : une ligne, {200} caractères au plus.");
        if (errors.Count > 0)
        {
            Context.Dialogs.ShowMessage("Valeurs à corriger", string.Join("\n", errors), ModuleMessageKind.Warning);
            return;
        }

        var label = _newPermissionLabel.Trim();
        // A blank description is sent as null rather than as an empty string.
        var description = string.IsNullOrWhiteSpace(_newPermissionDescription) ? null : _newPermissionDescription.Trim();
        var state = await Context.Session.CreatePermissionAsync(new CreatePermissionRequest
        {
            Name = name,
            Label = label,
            Description = description
        });
        await RefreshOwnProfileAsync();
        // Unlike Apply, this keeps unsaved group edits, so creating a permission mid-edit loses
        // nothing.
        KeepDraftsAndApply(state);
        // Each setter re-evaluates CreatePermissionCommand, which ends up disabled once the fields
        // are empty.
        NewPermissionName = NewPermissionLabel = NewPermissionDescription = "";
        StatusMessage = $"Permission « {name} » créée. Cochez-la dans les groupes qui doivent l'avoir. Elle n'a d'effet que si un module du launcher ou du serveur la vérifie.";
    });

    internal async Task DeletePermissionAsync(PermissionItem permission)
    {
        // System groups are left out of the list shown in the confirmation.
        var using_ = _state.Groups.Where(g => !g.System && g.Permissions.Contains(permission.Name)).Select(g => g.Name).ToList();
        if (!Context.Dialogs.Confirm($"Supprimer la permission « {permission.Name} » ?",
            (using_.Count == 0 ? "Aucun groupe ne l'a (hors « Propriétaire »)." : $"Elle sera retirée de : {string.Join(", ", using_)}.")
            + "\n\nUn module qui la vérifierait refuserait alors l'accès à tous, sauf aux propriétaires. Suppression définitive.",
            "Supprimer la permission", "Annuler", destructive: true)) return;

        StatusMessage = null;
        if (await RunAsync(async () =>
        {
            var state = await Context.Session.DeletePermissionAsync(permission.Name);
            await RefreshOwnProfileAsync();
            KeepDraftsAndApply(state);
        })) StatusMessage = $"Permission « {permission.Name} » supprimée.";
    }

    /// <summary>
    /// Applique un état rechargé après un changement de permissions, en gardant les
    /// modifications non enregistrées des groupes (et le groupe nouveau en cours).
    /// </summary>
    private void KeepDraftsAndApply(GroupsState state)
    {
        // Snapshots must be taken before Apply replaces the editors. A new draft is keyed by "",
        // which is safe because only one draft can exist at a time.
        var drafts = _groups.Where(g => g.Editor.IsDirty).ToDictionary(g => g.IsNew ? "" : g.Id, g => g.Editor.Snapshot());
        var previous = _selected;
        // An unsaved draft's id is not passed, so Apply's fallback picks the selection until the
        // draft is re-added below.
        Apply(state, previous is { IsNew: false } ? previous.Id : null);
        foreach (var group in _groups)
            if (drafts.TryGetValue(group.Id, out var snap)) group.Editor.Restore(snap);
        if (drafts.TryGetValue("", out var newDraft))
        {
            // The draft is rebuilt from the new permission list before its snapshot is restored.
            // It is reselected only if it was the selection before.
            var draft = GroupItem.NewDraft(this, state.Permissions);
            draft.Editor.Restore(newDraft);
            Groups = [.. _groups, draft];
            if (previous is { IsNew: true }) Selected = draft;
        }
        RaiseCommands();
    }

    /// <summary>Relit son propre compte et son profil, pour refléter un droit modifié.</summary>
    private async Task RefreshOwnProfileAsync()
    {
        // Only ApiException is swallowed; any other exception still propagates to the caller.
        try { await Context.Session.RefreshAsync(); }
        catch (ApiException) { /* la page reste utile même si le rappel échoue */ }
    }
}
