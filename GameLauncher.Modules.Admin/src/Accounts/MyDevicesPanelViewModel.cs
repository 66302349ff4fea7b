/*
 * View model for the signed-in admin's own devices and invitations. ReloadAsync fetches the
 * account and rebuilds two lists: device keys, with those awaiting approval first, and
 * invitations. Adding a device creates an invitation for your own profile, shows its code through
 * the base class, and then reloads. Both the invitation request and the reload go through the base
 * RunAsync.
 */
using GameLauncher.Contracts.Dtos;
using GameLauncher.Modules.Admin.Services;
using GameLauncher.Mvvm;

namespace GameLauncher.Modules.Admin.Accounts;

/// <summary>
/// Page « Mes appareils et invitations » : tout ce qui concerne votre propre compte,
/// rassemblé en un seul endroit.
/// </summary>
public sealed class MyDevicesPanelViewModel : AccountsPanelBase
{
    public const string PanelId = "admins.devices";

    private IReadOnlyList<AdminKeyItem> _devices = [];
    private IReadOnlyList<InvitationItem> _invitations = [];

    public MyDevicesPanelViewModel(IAdminContext context) : base(context)
    {
        // Adding a device is blocked while busy or while a created invitation is still on display.
        // OnCommandsChanged re-raises this condition.
        AddDeviceCommand = new AsyncRelayCommand(AddDeviceAsync, () => !IsBusy && !HasCreatedInvitation);
    }

    public string DisplayName => Context.Session.Profile.DisplayName;
    public string Initials => AdminTexts.Initials(DisplayName);
    public string RoleText => AdminTexts.Role(Context.Session.Profile.Role, Context.Session.Profile.RoleName);

    /// <summary>
    /// Revoking devices requires the "admins.manage" permission.
    /// </summary>
    public bool CanRevokeDevices => Context.Session.Has("admins.manage");

    public IReadOnlyList<AdminKeyItem> Devices
    {
        get => _devices;
        private set => SetProperty(ref _devices, value);
    }

    public IReadOnlyList<InvitationItem> Invitations
    {
        get => _invitations;
        private set { if (SetProperty(ref _invitations, value)) OnPropertyChanged(nameof(HasInvitations)); }
    }

    public bool HasInvitations => _invitations.Count > 0;

    public AsyncRelayCommand AddDeviceCommand { get; }

    protected override void OnCommandsChanged() => AddDeviceCommand.RaiseCanExecuteChanged();

    private async Task AddDeviceAsync()
    {
        StatusMessage = null;
        InvitationCreated? created = null;
        // When RunAsync reports failure, the method returns before anything is shown. Otherwise
        // created was set inside the lambda, which is why it is dereferenced with "!".
        if (!await RunAsync(async () => created = await Context.Session.CreateInvitationAsync(new CreateInvitationRequest
        {
            // Toujours pour vous-même.
            ForAdminId = Context.Session.Profile.Id
        }))) return;
        ShowInvitation(created!, "Invitation pour votre nouvel appareil",
            "Sur le nouveau PC : launcher › menu d'administration › « J'ai une invitation », puis collez ce code. Le nouveau PC affiche ensuite une empreinte : revenez ici, saisissez-la sous l'appareil en attente et approuvez-le.");
        // Reloads so the new invitation appears in the list.
        await RunAsync(ReloadAsync);
    }

    protected override async Task ReloadAsync()
    {
        var account = await Context.Session.GetMyAccountAsync();
        var me = Context.Session.Profile;

        // Keys are sorted pending, then active, then any other status, and newest first within
        // each group. For example, a revoked key comes after every active one.
        Devices = [.. account.Admin.Keys
            .OrderBy(k => k.Status switch { "pending" => 0, "active" => 1, _ => 2 })  // les appareils à valider d'abord
            .ThenByDescending(k => k.AddedAt)
            .Select(k => new AdminKeyItem(this, account.Admin.Id, account.Admin.DisplayName, k,
                k.KeyId == me.KeyId, true, null, CanRevokeDevices,
                "Empreinte affichée sur le nouveau PC : saisissez-la ci-dessous pour l'approuver."))];

        // You may revoke an invitation if you created it or if you can revoke devices.
        Invitations = [.. account.Invitations.Select(i => new InvitationItem(this, i,
            i.CreatedById == me.Id || CanRevokeDevices))];
    }
}
