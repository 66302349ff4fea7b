using GameLauncher.ApiClient;
using GameLauncher.Modules.Admin.Accounts;
using GameLauncher.Modules.Admin.ViewModels;

namespace GameLauncher.Server.Tests;

/// <summary>Connexion, appareils, administrateurs et groupes, par les pages de la console.</summary>
public class AccountsTests
{
    [Fact]
    public async Task NewDeviceEnrolledWithInvitationLogsInOnceApprovedByFingerprint()
    {
        await using var alice = await AdminConsole.StartOwnerAsync();
        var devices = await alice.OpenAsync<MyDevicesPanelViewModel>(MyDevicesPanelViewModel.PanelId);
        // Creates a device invitation for Alice's own account; the second PC enrolls with its
        // code.
        await devices.AddDeviceCommand.ExecuteAsync();
        var code = devices.CreatedInvitation!.Code;

        // A second console on the same server but in its own folder, so it creates a separate key
        // file.
        await using var laptop = AdminConsole.Create(alice.StandIn, "portable-alice");
        var enrolled = await laptop.EnrollAsync(code, "Portable");
        Assert.Equal("Alice", enrolled.AccountName);
        // The new key exists but waits for approval, so login is refused with a message containing
        // "attente".
        var refused = await laptop.LoginAsync(enrolled.CreatedKeyPath);
        Assert.Contains("attente", refused.ErrorMessage);

        await devices.RefreshCommand.ExecuteAsync();
        var pending = devices.Devices.Single(d => d.IsPending);
        // The fingerprint is typed in lowercase with spaces instead of dashes; approval is
        // expected to accept that form.
        pending.FingerprintInput = enrolled.Fingerprint.ToLowerInvariant().Replace("-", " ");
        await pending.ApproveCommand.ExecuteAsync();
        Assert.Null(devices.ErrorMessage);
        // After approval no device remains pending, the new one included.
        Assert.All(devices.Devices, d => Assert.True(d.IsActive));

        // The same key file now opens a session under Alice's account.
        await laptop.LoginAsync(enrolled.CreatedKeyPath);
        Assert.Equal("Alice", laptop.Workspace.DisplayName);
    }

    [Fact]
    public async Task WrongPassphraseOpensNoSession()
    {
        await using var alice = await AdminConsole.StartOwnerAsync();
        // Locking returns to the login screen so a login can be attempted with the existing key.
        await alice.Workspace.LockCommand.ExecuteAsync();

        var login = await alice.LoginAsync(alice.KeyPath, "mauvaise phrase de passe");

        Assert.Contains("Phrase de passe incorrecte", login.ErrorMessage);
        // A refused login leaves the login screen shown instead of opening a workspace.
        Assert.IsType<LoginViewModel>(alice.Shell.Screen);
    }

    [Fact]
    public async Task DashboardShowsServerAndPendingApprovals()
    {
        await using var alice = await AdminConsole.StartOwnerAsync();
        var admins = await alice.OpenAsync<AdminsPanelViewModel>(AdminsPanelViewModel.PanelId);
        admins.NewName = "Bob";
        await admins.InviteCommand.ExecuteAsync();
        await using var bob = AdminConsole.Create(alice.StandIn, "pc-bob");
        // Bob enrolls but is never approved, which is the one pending approval the dashboard must
        // count.
        await bob.EnrollAsync(admins.CreatedInvitation!.Code, "PC de Bob");

        var dashboard = await alice.OpenAsync<DashboardPanelViewModel>(DashboardPanelViewModel.PanelId);
        await dashboard.RefreshCommand.ExecuteAsync();

        // The dashboard shows a prefix of the server's full id, so the full id must start with it.
        Assert.StartsWith(dashboard.ServerId, alice.StandIn.Server.State.ServerId);
        Assert.Equal("stand-in 1.0", dashboard.ServerVersion);
        Assert.Equal(1, dashboard.PendingApprovals);
    }

    [Fact]
    public async Task AdministratorIsInvitedApprovedMovedToAnotherGroupThenRevoked()
    {
        await using var alice = await AdminConsole.StartOwnerAsync();
        var admins = await alice.OpenAsync<AdminsPanelViewModel>(AdminsPanelViewModel.PanelId);
        admins.NewName = "Bob";
        // New invitations default to the editor group.
        Assert.Equal("editor", admins.NewRole.Value);
        await admins.InviteCommand.ExecuteAsync();
        await using var bob = AdminConsole.Create(alice.StandIn, "pc-bob");
        var enrolled = await bob.EnrollAsync(admins.CreatedInvitation!.Code, "PC de Bob");

        await admins.RefreshCommand.ExecuteAsync();
        var key = admins.Admins.Single(a => a.DisplayName == "Bob").Keys.Single();
        // This time the fingerprint is entered exactly as enrollment displayed it.
        key.FingerprintInput = enrolled.Fingerprint;
        await key.ApproveCommand.ExecuteAsync();
        await bob.LoginAsync(enrolled.CreatedKeyPath);
        // As an editor, Bob's workspace does not offer the publish page.
        Assert.DoesNotContain(bob.Workspace.PanelItems, p => p.Descriptor.Id == "releases.publish");

        var account = admins.Admins.Single(a => a.DisplayName == "Bob");
        account.SelectedRole = account.RoleChoices.Single(c => c.Value == "admin");
        await account.ChangeRoleCommand.ExecuteAsync();
        Assert.Null(admins.ErrorMessage);
        // Bob's open session keeps its old profile until refreshed; after RefreshAsync the admin
        // group's releases.publish must appear.
        await bob.Workspace.Session.RefreshAsync();
        Assert.Contains("releases.publish", bob.Workspace.Session.Profile.Permissions);

        // Revocation removes Bob from the list, and his still-open session then gets 401
        // "unauthorized" on its next refresh.
        await admins.Admins.Single(a => a.DisplayName == "Bob").RevokeCommand.ExecuteAsync();
        Assert.DoesNotContain(admins.Admins, a => a.DisplayName == "Bob");
        var lost = await Assert.ThrowsAsync<ApiException>(() => bob.Workspace.Session.RefreshAsync());
        Assert.Equal((401, "unauthorized"), (lost.Status, lost.Code));
    }

    [Fact]
    public async Task GroupsAndCustomPermissionsAreCreatedEditedAndDeleted()
    {
        await using var alice = await AdminConsole.StartOwnerAsync();
        var groups = await alice.OpenAsync<GroupsPanelViewModel>(GroupsPanelViewModel.PanelId);
        // The custom permission is created first so the new group's editor offers a toggle for it.
        groups.NewPermissionName = "shop.edit";
        groups.NewPermissionLabel = "Boutique";
        await groups.CreatePermissionCommand.ExecuteAsync();
        Assert.Contains(groups.Permissions, p => p.Name == "shop.edit" && !p.IsBuiltIn);

        // NewGroupCommand sets Selected to a fresh group whose editor is filled in before saving.
        groups.NewGroupCommand.Execute(null);
        groups.Selected!.Editor.Name = "Support";
        foreach (var toggle in groups.Selected.Editor.Toggles.Where(t => t.Name is "feedback.read" or "shop.edit")) toggle.IsChecked = true;
        await groups.SaveCommand.ExecuteAsync();
        var support = groups.Groups.Single(g => g.Name == "Support");
        // Sorted before comparing, because the summary's permission order is not part of the
        // check.
        Assert.Equal(["feedback.read", "shop.edit"], support.Summary.Permissions.Order());

        // Deleting the permission also strips it from every group that held it, here Support.
        await groups.Permissions.Single(p => p.Name == "shop.edit").DeleteCommand.ExecuteAsync();
        Assert.Equal(["feedback.read"], groups.Groups.Single(g => g.Name == "Support").Summary.Permissions);

        await groups.Groups.Single(g => g.Name == "Support").Editor.DeleteCommand.ExecuteAsync();
        Assert.DoesNotContain(groups.Groups, g => g.Name == "Support");
        Assert.Null(groups.ErrorMessage);
    }

    [Fact]
    public async Task GroupChangedMeanwhileIsNotOverwritten()
    {
        await using var alice = await AdminConsole.StartOwnerAsync();
        var groups = await alice.OpenAsync<GroupsPanelViewModel>(GroupsPanelViewModel.PanelId);
        // Alice loads the editor group before Carole changes it, so her copy is stale when she
        // saves.
        var editor = groups.Groups.Single(g => g.Id == "editor");
        // Carole's console is disposed at the end of the block, after her save has gone through.
        await using (var carole = await AdminConsole.StartSecondOwnerAsync(alice, "pc-carole"))
        {
            var theirs = await carole.OpenAsync<GroupsPanelViewModel>(GroupsPanelViewModel.PanelId);
            theirs.Selected = theirs.Groups.Single(g => g.Id == "editor");
            theirs.Selected.Editor.Name = "Rédaction";
            await theirs.SaveCommand.ExecuteAsync();
        }

        groups.Selected = editor;
        editor.Editor.Name = "Éditeurs";
        // Saving the stale copy must be refused with a "Modifié entre-temps" message, leaving
        // Carole's name on the server.
        await groups.SaveCommand.ExecuteAsync();

        Assert.Contains(alice.Dialogs.Messages, m => m.StartsWith("Modifié entre-temps"));
        Assert.Equal("Rédaction", (await alice.Workspace.Session.GetGroupsAsync()).Groups.Single(g => g.Id == "editor").Name);
    }
}
