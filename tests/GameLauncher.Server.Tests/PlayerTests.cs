/*
 * Exercises the player side end to end against an in-process server started through AdminConsole.
 * In the first test, a help request sent from the feedback form is read, updated and deleted in
 * the admin inbox. In the second, content the console publishes with signatures required is
 * fetched and checked by the core services, and a game is installed and then updated. In the
 * third, a launcher update signed with the root key is checked and downloaded. Each test owns its
 * server and disposes it with await using, so no state passes between tests; Publishing and
 * TestData do the console-side work and build the files.
 */
using GameLauncher.ApiClient;
using GameLauncher.Contracts.Feedback;
using GameLauncher.Core.Catalog;
using GameLauncher.Core.Maintenance;
using GameLauncher.Core.Models;
using GameLauncher.Core.SelfUpdate;
using GameLauncher.Core.Services;
using GameLauncher.Core.Trust;
using GameLauncher.Modules.Admin.Catalog;
using GameLauncher.Modules.Admin.Feedback;
using GameLauncher.Modules.Admin.Maintenance;
using GameLauncher.Modules.Feedback;

namespace GameLauncher.Server.Tests;

/// <summary>Le côté joueur : le formulaire d'aide envoie au stand-in, le cœur lit et installe ce que la
/// console a publié, signatures exigées.</summary>
public class PlayerTests
{
    /// <summary>« Ajouter un fichier » : le fichier choisi par le joueur.</summary>
    private sealed class PickedScreenshot : IScreenshotSource
    {
        /// <summary>
        /// Every pick returns the same 40 by 30 PNG, whose size the inbox test later reads back
        /// from the attachment info. The clipboard path yields nothing.
        /// </summary>
        public ScreenshotResult? PickFile() => new(TestData.Png(40, 30), "capture.png", null);
        public ScreenshotResult? FromClipboard() => null;
    }

    /// <summary>Formulaire d'aide rempli comme un joueur : type de demande, titre, champs obligatoires, une capture.</summary>
    private static async Task<FeedbackFormViewModel> SendRequestAsync(AdminConsole console)
    {
        // The client is disposed when this method returns, which is after the send has completed.
        using var client = new LauncherApiClient(console.StandIn.ApiUrl, "GameLauncher/1.0.0");
        var form = new FeedbackFormViewModel(new FeedbackTarget(TestData.GameId, "Mon Jeu", "1.0.0", "1.0.0"), new ApiFeedbackSender(client),
            screenshots: new PickedScreenshot());
        // Takes the first request kind that both accepts attachments and has a choice field, so
        // the screenshot and the Choice branch below apply. First throws if the published forms
        // offer no such kind.
        form.Kinds.First(k => k.Form.AllowAttachments && k.Form.Fields.Any(f => f.Kind == FeedbackFieldKind.Choice)).SelectCommand.Execute(null);
        form.Title = "Le jeu plante au démarrage";
        // Only required fields are filled, each with a value of its kind. A required Checkboxes
        // field must offer at least one option, since index 0 is checked.
        foreach (var field in form.Fields.Where(f => f.Field.Required))
            switch (field.Field.Kind)
            {
                case FeedbackFieldKind.Choice: field.SelectedOption = field.Options.Last(); break;
                case FeedbackFieldKind.Rating: field.Rating = 4; break;
                case FeedbackFieldKind.YesNo: field.IsChecked = true; break;
                case FeedbackFieldKind.Checkboxes: field.CheckOptions[0].IsChecked = true; break;
                // Every other kind, such as free text, gets the same sentence.
                default: field.Text = "Le jeu se ferme dès l'écran titre, à chaque lancement."; break;
            }
        form.AddFileCommand.Execute(null);
        // If the picked file was refused, AttachmentError becomes the failure message.
        Assert.True(form.Attachments.Count == 1, form.AttachmentError);
        await form.SendCommand.ExecuteAsync();
        // IsDone is set by a successful send, and ErrorMessage explains a failure. A null
        // AttachmentWarning means the screenshot went with the request.
        Assert.True(form.IsDone, form.ErrorMessage);
        Assert.Null(form.AttachmentWarning);
        return form;
    }

    [Fact]
    public async Task PlayerRequestWithScreenshotIsHandledInTheInbox()
    {
        await using var alice = await AdminConsole.StartOwnerAsync();
        var sent = await SendRequestAsync(alice);

        var inbox = await alice.OpenAsync<FeedbackPanelViewModel>("feedback.requests");
        // The inbox must hold exactly the request just sent, matched by the reference the form got
        // back.
        var item = inbox.Items.Single();
        Assert.Equal(sent.Reference, item.Summary.Reference);
        inbox.SelectedItem = item;
        await AdminConsole.Idle(inbox);
        // Selecting an item loads its detail in the background. After Idle, this loop polls up to
        // 500 times 10 ms, about five seconds, until every attachment has its content.
        for (var i = 0; i < 500 && inbox.Detail?.Attachments.All(a => a.HasContent) != true; i++) await Task.Delay(10);
        var detail = inbox.Detail!;
        // The expected 40 and 30 come from PickedScreenshot and show the image survived the round
        // trip.
        Assert.Equal((40, 30), (detail.Attachments.Single().Info.Width, detail.Attachments.Single().Info.Height));

        detail.Status = detail.Statuses.Single(s => s.Value == FeedbackStatuses.InProgress);
        detail.Note = "Reproduit sur la version 1.0.0.";
        await inbox.SaveCommand.ExecuteAsync();
        Assert.Null(inbox.ErrorMessage);
        // Reads the server's own state rather than going through the API, to check that the save
        // stored the status, the note and the console user's name.
        var stored = alice.StandIn.Server.State.Feedback.Single();
        Assert.Equal((FeedbackStatuses.InProgress, "Reproduit sur la version 1.0.0.", "Alice"),
            (stored.Summary.Status, stored.AdminNote, stored.StatusChangedBy));

        // Delete must remove the item from both the inbox list and the server state.
        await inbox.DeleteCommand.ExecuteAsync();
        Assert.Empty(inbox.Items);
        Assert.Empty(alice.StandIn.Server.State.Feedback);
    }

    [Fact]
    public async Task CoreReadsSignedContentAndInstallsUpdatesAndVerifiesThePublishedGame()
    {
        // The server requires signatures, so the keyring has to be signed and published before the
        // catalog, maintenance flag, forms and releases that follow.
        await using var alice = await AdminConsole.StartOwnerAsync(requireSignatures: true);
        await Publishing.KeyringAsync(alice);
        var games = await alice.OpenAsync<GamesPanelViewModel>("catalog.games");
        games.Games.Single().GameName = "Mon Jeu signé";
        await games.PublishCommand.ExecuteAsync();
        var maintenance = await alice.OpenAsync<MaintenancePanelViewModel>("maintenance");
        await maintenance.EnableCommand.ExecuteAsync();
        var formsPanel = await alice.OpenAsync<FeedbackFormsPanelViewModel>("feedback.forms");
        formsPanel.Forms[0].Label = "Signaler un bug";
        await formsPanel.PublishCommand.ExecuteAsync();
        await Publishing.ReleaseAsync(alice, "1.0.0", Publishing.V1);

        var http = new HttpDownloader();
        var data = Path.Combine(alice.StandIn.Root, "player");
        var keyringUrl = alice.StandIn.Public("catalog/keyring.json");
        // From here the core services act as the player. Each shares this ContentTrustService in
        // Require mode, which is built from the keyring URL and the console's root keys.
        var trust = new ContentTrustService(http.GetBytesAsync, data, keyringUrl, alice.Shell.Environment.RootKeys, ContentSigningMode.Require);
        var catalog = await new CatalogService(http, data, alice.StandIn.Public("catalog/catalog.json"), trust).FetchAsync();
        Assert.Equal("Mon Jeu signé", catalog!.Games[TestData.GameId].GameName);
        // The maintenance flag URL is derived from the keyring URL. IsActive shows that the flag
        // enabled in the console was read.
        var flag = new MaintenanceService(http.GetBytesAsync, MaintenanceService.PublishedUrl(keyringUrl.ToString(), null), trust);
        await flag.RefreshAsync();
        Assert.True(flag.IsActive);
        var forms = await new FeedbackFormsService(http.GetBytesAsync, FeedbackFormsService.PublishedUrl(keyringUrl.ToString(), null)!, data, trust)
            .LoadAsync(true, default);
        Assert.Equal("Signaler un bug", forms!.Forms[0].Label);

        var manifests = new ManifestClient(http, alice.StandIn.Public($"games/{TestData.GameId}/manifest.json"), trust, TestData.GameId);
        var installer = new GameInstaller(http);
        var game = Path.Combine(data, "Mon Jeu");
        // The first install uses the 1.0.0 manifest. Publishing 1.1.0 afterwards lets the same
        // ManifestClient fetch the newer one.
        await installer.InstallAsync(await manifests.FetchAsync(default), game, null, default);
        await Publishing.ReleaseAsync(alice, "1.1.0", Publishing.V2);
        var v2 = await manifests.FetchAsync(default);
        // UpdateAsync works on the folder installed from V1; V2 differs from V1 only in
        // data/texte.txt.
        var state = await installer.UpdateAsync(v2, game, null, default);

        Assert.Equal("1.1.0", state.Version);
        // Every V2 file on disk must match byte for byte. Then VerifyAsync against the returned
        // state must report the install as valid.
        foreach (var (path, content) in Publishing.V2) Assert.Equal(content, File.ReadAllBytes(Path.Combine(game, path)));
        Assert.True((await installer.VerifyAsync(v2, game, state, false, null, default)).IsValid);
    }

    [Fact]
    public async Task LauncherUpdateSignedByTheRootKeyIsDownloaded()
    {
        // Only the bare server is needed here, because the update is signed by the server's
        // sign-update command, not through the console.
        await using var standIn = await StandIn.StartAsync();
        var exe = Path.Combine(standIn.Root, "MonJeuLauncher.exe");
        // The executable is 200 000 bytes cycling through 0 to 255. Main must return 0 for
        // sign-update.
        File.WriteAllBytes(exe, Enumerable.Range(0, 200_000).Select(i => (byte)i).ToArray());
        Assert.Equal(0, LauncherApiServer.Server.Main(["sign-update", exe, "--version", "1.2.0", "--product", "MonJeuLauncher",
            "--data", Path.Combine(standIn.Root, "server")]));

        var installed = Directory.CreateDirectory(Path.Combine(standIn.Root, "installed")).FullName;
        using var root = TestData.RootKey();
        // The root public key is exported as a SubjectPublicKeyInfo PEM and parsed the same way a
        // configured key list is.
        var keys = UpdateSignature.ParsePublicKeys(new string(System.Security.Cryptography.PemEncoding.Write("PUBLIC KEY", root.ExportSubjectPublicKeyInfo())));
        var client = new LauncherUpdateClient(new HttpDownloader(), standIn.Public("launcher/update.json"), "MonJeuLauncher",
            new Version(1, 0, 0), keys, Path.Combine(installed, "MonJeuLauncher.exe"));
        var check = await client.CheckAsync();
        var downloaded = await client.DownloadAsync(check, null, default);

        Assert.Equal("1.2.0", check.Release!.Version);
        // The downloaded file must be byte-identical to the exe that was signed.
        Assert.Equal(File.ReadAllBytes(exe), File.ReadAllBytes(downloaded));
    }
}
