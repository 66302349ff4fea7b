/*
 * View models for the group editing page. Each GroupItem wraps a server GroupSummary and owns a
 * GroupEditor, which holds one PermissionToggle per permission passed in. Editing a field or
 * ticking a box calls GroupEditor.Changed, which compares the edit with the summary and sets
 * IsDirty. IsDirty then refreshes CanSave and the page's SaveCommand, and GroupItem passes it on
 * as its own IsDirty. The editor also validates the edit, builds the GroupRequest, and can
 * snapshot and restore a draft. PermissionItem describes one catalogue permission. Deletion, the
 * busy state and the check of which permissions you hold all come from GroupsPanelViewModel.
 */
using GameLauncher.Contracts.Dtos;
using GameLauncher.Contracts.Security;
using GameLauncher.Mvvm;

namespace GameLauncher.Modules.Admin.Accounts;

public sealed class GroupItem : ObservableObject
{
    internal GroupItem(GroupsPanelViewModel page, GroupSummary summary, IReadOnlyList<PermissionSummary> permissions, bool isNew = false)
    {
        Summary = summary;
        IsNew = isNew;
        // The editor is created last because its constructor reads Summary and IsNew from this
        // item, so both must already be set.
        Editor = new GroupEditor(page, this, permissions);

        // Passes editor changes upward so a bound list refreshes the item's dirty marker and, for
        // a draft, its title.
        Editor.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(GroupEditor.IsDirty)) OnPropertyChanged(nameof(IsDirty));
            if (e.PropertyName == nameof(GroupEditor.Name)) OnPropertyChanged(nameof(Title));
        };
    }

    /// <summary>
    /// A draft has an empty Id and Name, so its editor starts with empty fields and no ticked
    /// boxes.
    /// </summary>
    internal static GroupItem NewDraft(GroupsPanelViewModel page, IReadOnlyList<PermissionSummary> permissions) => new(page, new GroupSummary { Id = "", Name = "" }, permissions, isNew: true);

    public GroupSummary Summary { get; }
    public GroupEditor Editor { get; }
    public bool IsNew { get; }

    public string Id => Summary.Id;
    public string Name => Summary.Name;
    public bool IsSystem => Summary.System;

    /// <summary>
    /// A draft shows the name being typed, trimmed, so "  Testeurs " shows as "Testeurs". A saved
    /// group keeps showing its server name until it is reloaded.
    /// </summary>
    public string Title => IsNew ? (string.IsNullOrWhiteSpace(Editor.Name) ? "Nouveau groupe" : Editor.Name.Trim()) : Summary.Name;

    public string Subtitle => IsNew
        ? "Pas encore enregistré"
        : IsSystem ? $"{Members(Summary.MemberCount)} · toutes les permissions" : $"{Members(Summary.MemberCount)} · {Summary.Permissions.Count} permission(s)";

    /// <summary>
    /// The system check comes first, so a system group always gets the shield icon.
    /// </summary>
    public string IconKey => IsSystem ? "ShieldAccount" : IsNew ? "Plus" : "AccountGroup";

    public bool IsDirty => Editor.IsDirty;

    /// <summary>
    /// Picks singular or plural wording. For example, 0 gives "aucun membre" and 3 gives "3
    /// membres".
    /// </summary>
    private static string Members(int count) => count switch
    {
        0 => "aucun membre",
        1 => "1 membre",
        _ => $"{count} membres"
    };
}

/// <summary>
/// Le groupe en cours d'édition : ses champs et ses cases à cocher.
/// </summary>
public sealed class GroupEditor : ObservableObject
{
    private readonly GroupsPanelViewModel _page;
    private readonly GroupItem _group;

    private string _name;
    private string _description;
    private bool _isDirty;

    internal GroupEditor(GroupsPanelViewModel page, GroupItem group, IReadOnlyList<PermissionSummary> permissions)
    {
        _page = page;
        _group = group;

        var summary = group.Summary;
        _name = summary.Name;
        _description = summary.Description ?? "";
        // The IsNew check stops a draft, whose Id is empty, from ever counting as your group.
        // CanToggle reads this value, so it must be set before the toggles are built.
        IsYourGroup = !group.IsNew && summary.Id == page.MyGroupId;

        // Each box starts ticked if the summary already grants that permission. CanToggle decides
        // whether the user may change it.
        Toggles = [.. permissions.Select(p => new PermissionToggle(this, p, summary.Permissions.Contains(p.Name), CanToggle(p.Name, summary)))];

        // The predicate reads page.IsBusy and CanDelete each time it is queried, so availability
        // follows their current values.
        DeleteCommand = new AsyncRelayCommand(() => page.DeleteGroupAsync(group), () => !page.IsBusy && CanDelete);
    }

    public bool IsNew => _group.IsNew;
    public bool IsSystem => _group.IsSystem;

    /// <summary>
    /// C'est le groupe du compte : on peut changer son nom et sa description,
    /// pas ses permissions.
    /// </summary>
    public bool IsYourGroup { get; }

    public bool CanEditText => !IsSystem;

    public string Name
    {
        get => _name;
        // Null is stored as "", and Changed runs only when the value really changed.
        set { if (SetProperty(ref _name, value ?? "")) Changed(); }
    }

    public string Description
    {
        get => _description;
        set { if (SetProperty(ref _description, value ?? "")) Changed(); }
    }

    public IReadOnlyList<PermissionToggle> Toggles { get; }

    public bool IsDirty
    {
        get => _isDirty;
        // Only Changed sets this. CanSave and the page's SaveCommand both depend on it, so both
        // are refreshed here.
        private set
        {
            if (!SetProperty(ref _isDirty, value)) return;
            OnPropertyChanged(nameof(CanSave));
            _page.SaveCommand.RaiseCanExecuteChanged();
        }
    }

    /// <summary>
    /// A draft stays saveable even when untouched, and Validate then reports a missing name. A
    /// system group is never saveable.
    /// </summary>
    public bool CanSave => !IsSystem && (IsDirty || IsNew);

    public string Header => IsNew ? "Nouveau groupe" : _group.Summary.Name;

    public string IdText => IsNew ? "Identifiant attribué à l'enregistrement, d'après le nom." : "Identifiant : " + _group.Id;

    public string MembersText
    {
        get
        {
            if (IsNew) return "";
            var summary = _group.Summary;
            var text = summary.MemberCount switch
            {
                0 => "Aucun membre",
                1 => "1 membre",
                _ => $"{summary.MemberCount} membres"
            };
            if (summary.InvitationCount > 0) text += $" · {summary.InvitationCount} invitation(s) en cours";
            // The update date is added only when the server sent one, and the author only when
            // known.
            if (summary.UpdatedAt is { } modified) text += " · modifié le " + AccountTexts.Date(modified) + (summary.UpdatedBy is null ? "" : " par " + summary.UpdatedBy);
            return text;
        }
    }

    public string? Notice
    {
        get
        {
            if (IsSystem) return "Groupe système : il a toujours TOUTES les permissions, y compris celles créées plus tard. Il ne peut être ni modifié ni supprimé, pour qu'il reste toujours quelqu'un capable de tout réparer.";
            if (IsYourGroup) return "C'est votre groupe : vous pouvez changer son nom et sa description, mais pas ses permissions (demandez-le à un autre administrateur, comme pour changer de groupe).";
            return null;
        }
    }

    public bool HasNotice => Notice is not null;

    /// <summary>
    /// A draft can always be cancelled unless it is system or yours. A saved group can be deleted
    /// only with zero members and zero invitations.
    /// </summary>
    public bool CanDelete => !IsSystem && !IsYourGroup && (IsNew || _group.Summary.MemberCount == 0 && _group.Summary.InvitationCount == 0);

    public string DeleteText => IsNew ? "Annuler ce nouveau groupe" : "Supprimer le groupe";

    /// <summary>
    /// Gives no hint for system groups, drafts, or groups with no members and no invitations. In
    /// those cases the button is either hidden by other rules or already allowed.
    /// </summary>
    public string? DeleteHint => IsSystem || IsNew ? null :
        IsYourGroup ? "Votre propre groupe ne peut pas être supprimé." :
        _group.Summary.MemberCount <= 0 && _group.Summary.InvitationCount <= 0 ? null :
        "Pour le supprimer, placez d'abord ses membres dans un autre groupe et supprimez ses invitations (page « Administrateurs »).";

    public AsyncRelayCommand DeleteCommand { get; }

    /// <summary>
    /// Lets the page re-query the delete command. Its availability depends on page.IsBusy, which
    /// the editor does not observe.
    /// </summary>
    internal void RaiseCommands() => DeleteCommand.RaiseCanExecuteChanged();

    /// <summary>
    /// You may tick only permissions you hold. A permission the group already has stays enabled
    /// even if you lack it, so you can still remove it.
    /// </summary>
    private bool CanToggle(string permission, GroupSummary summary) =>
        !summary.System && !IsYourGroup && (_page.IHave(permission) || summary.Permissions.Contains(permission));

    /// <summary>
    /// A draft is dirty as soon as it has any text or any ticked box. A saved group is compared
    /// after normalizing: a blank description counts as null. For example, "  " against a null
    /// baseline is not a change.
    /// </summary>
    internal void Changed()
    {
        var baseline = _group.Summary;
        IsDirty = IsNew
            ? !string.IsNullOrWhiteSpace(_name) || !string.IsNullOrWhiteSpace(_description) || Toggles.Any(t => t.IsChecked)
            : _name.Trim() != baseline.Name ||
              (_description.Trim() is { Length: > 0 } d ? d : null) != baseline.Description ||
              AddedPermissions().Count > 0 || RemovedPermissions().Count > 0;

        if (IsNew) OnPropertyChanged(nameof(Header));
    }

    internal List<string> Checked() => [.. Toggles.Where(t => t.IsChecked).Select(t => t.Name)];
    /// <summary>
    /// Except works on sets, so duplicates are dropped. For a draft every ticked permission counts
    /// as added.
    /// </summary>
    internal List<string> AddedPermissions() => [.. Checked().Except(IsNew ? [] : _group.Summary.Permissions)];
    internal List<string> RemovedPermissions() => IsNew ? [] : [.. _group.Summary.Permissions.Except(Checked())];

    /// <summary>
    /// Garde-fous avant l'envoi : nom d'une ligne, et on ne peut pas accorder une permission qu'on n'a pas.
    /// </summary>
    internal List<string> Validate()
    {
        var errors = new List<string>();
        // CleanName returns null when the name is rejected. The description limit of 200 is passed
        // in and repeated in the message.
        if (AdminGroups.CleanName(_name) is null) errors.Add($"Nom du groupe : obligatoire, une ligne, {40} caractères au plus.");
        AdminGroups.CleanDescription(_description, 200, out var valid);
        if (!valid) errors.Add($"Description : une ligne, {200} caractères au plus.");

        // Only newly added permissions are checked, so keeping one the group already had is
        // allowed even if you do not hold it.
        var notMine = AddedPermissions().Where(p => !_page.IHave(p)).ToList();
        if (notMine.Count > 0) errors.Add("Vous ne pouvez pas accorder des permissions que vous n'avez pas : " + string.Join(", ", notMine) + ".");
        return errors;
    }

    /// <summary>
    /// Sends the full list of ticked permissions, not a diff, together with the summary's revision.
    /// </summary>
    internal GroupRequest ToRequest() => new()
    {
        Name = _name.Trim(),
        Description = string.IsNullOrWhiteSpace(_description) ? null : _description.Trim(),
        Permissions = Checked(),
        Revision = _group.Summary.Revision
    };

    /// <summary>Nom, description et cases cochées.</summary>
    internal (string Name, string Description, List<string> Permissions) Snapshot() => (_name, _description, Checked());

    /// <summary>
    /// Writes the fields directly, skipping the setters, then raises their notifications by hand
    /// and recomputes dirtiness. Only enabled boxes are restored, so a disabled box keeps its
    /// current state.
    /// </summary>
    internal void Restore((string Name, string Description, List<string> Permissions) draft)
    {
        _name = draft.Name;
        _description = draft.Description;
        foreach (var toggle in Toggles.Where(t => t.IsEnabled)) toggle.SetChecked(draft.Permissions.Contains(toggle.Name));

        OnPropertyChanged(nameof(Name));
        OnPropertyChanged(nameof(Description));
        Changed();
    }
}

public sealed class PermissionToggle : ObservableObject
{
    private readonly GroupEditor _editor;
    private bool _isChecked;

    internal PermissionToggle(GroupEditor editor, PermissionSummary permission, bool isChecked, bool isEnabled)
    {
        _editor = editor;
        Name = permission.Name;
        Label = permission.Label;
        Description = permission.Description;
        IsBuiltIn = permission.BuiltIn;
        _isChecked = isChecked;
        IsEnabled = isEnabled;
        // Only "admins.manage" is flagged as sensitive.
        IsSensitive = permission.Name == "admins.manage";
    }

    public string Name { get; }
    public string Label { get; }
    public string Description { get; }
    public bool HasDescription => !string.IsNullOrEmpty(Description);
    public bool IsBuiltIn { get; }
    public string KindText => IsBuiltIn ? "Intégrée" : "Personnalisée";

    public bool IsSensitive { get; }

    public bool IsEnabled { get; }

    /// <summary>
    /// The reasons follow the same order as CanToggle: system group, then your own group, then a
    /// permission you do not hold.
    /// </summary>
    public string? DisabledReason => IsEnabled ? null :
        _editor.IsSystem ? "Le groupe « Propriétaire » a toutes les permissions." :
        _editor.IsYourGroup ? "Vous ne pouvez pas modifier les permissions de votre propre groupe." :
        "Vous n'avez pas cette permission : vous ne pouvez pas l'accorder.";

    public bool IsChecked
    {
        get => _isChecked;
        // Changes coming from the view are ignored while the box is disabled.
        set { if (IsEnabled && SetProperty(ref _isChecked, value)) _editor.Changed(); }
    }

    /// <summary>Modifie la case, même désactivée.</summary>
    internal void SetChecked(bool value)
    {
        // Skips the IsEnabled check, but still notifies the editor when the value changes.
        if (SetProperty(ref _isChecked, value)) _editor.Changed();
    }
}

/// <summary>
/// Une permission du catalogue : nom, libellé, et comment vous pouvez agir dessus.
/// On ne supprime que les personnalisées, et seulement celles dont vous disposez.
/// </summary>
public sealed class PermissionItem : ObservableObject
{
    internal PermissionItem(GroupsPanelViewModel page, PermissionSummary permission)
    {
        Summary = permission;
        // The command is created before CanDelete is set. This works because its predicate reads
        // CanDelete only when queried.
        DeleteCommand = new AsyncRelayCommand(() => page.DeletePermissionAsync(this), () => !page.IsBusy && CanDelete);
        // Only custom permissions that you hold yourself can be deleted.
        CanDelete = !permission.BuiltIn && page.IHave(permission.Name);
    }

    public PermissionSummary Summary { get; }
    public string Name => Summary.Name;
    public string Label => Summary.Label;
    public string Description => Summary.Description;
    public bool HasDescription => !string.IsNullOrEmpty(Description);
    public bool IsBuiltIn => Summary.BuiltIn;

    public string KindText => IsBuiltIn ? "Intégrée" : "Personnalisée";

    public string UsageText
    {
        get
        {
            // A count of 1 or less is shown as the owner group only. For example, 3 shows "3
            // groupes (Propriétaire compris)".
            var text = Summary.GroupCount <= 1 ? "Groupe « Propriétaire » uniquement" : $"{Summary.GroupCount} groupes (Propriétaire compris)";
            if (Summary.CreatedAt is { } created) text += " · créée le " + AccountTexts.Date(created) + (Summary.CreatedBy is null ? "" : " par " + Summary.CreatedBy);
            return text;
        }
    }

    public bool CanDelete { get; }

    public AsyncRelayCommand DeleteCommand { get; }
}
