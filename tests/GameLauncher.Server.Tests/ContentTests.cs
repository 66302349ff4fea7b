using System.Text.Json;
using GameLauncher.Contracts;
using GameLauncher.Contracts.Catalog;
using GameLauncher.Contracts.Feedback;
using GameLauncher.Contracts.Maintenance;
using GameLauncher.Contracts.Signing;
using GameLauncher.Core.Catalog;
using GameLauncher.Core.Services;
using GameLauncher.Modules.Admin.Audit;
using GameLauncher.Modules.Admin.Catalog;
using GameLauncher.Modules.Admin.Changelog;
using GameLauncher.Modules.Admin.Feedback;
using GameLauncher.Modules.Admin.Files;
using GameLauncher.Modules.Admin.Maintenance;

namespace GameLauncher.Server.Tests;

/// <summary>Contenus publiés par les pages de la console et servis par le stand-in.</summary>
public class ContentTests
{
    /// <summary>
    /// Shared by all tests; it only reads public files, so no state carries between tests.
    /// </summary>
    private static readonly HttpClient Http = new();

    /// <summary>
    /// Downloads the served bytes at a public path and deserializes them with the API's JSON
    /// options.
    /// </summary>
    private static async Task<T> ServedAsync<T>(AdminConsole console, string path) =>
        JsonSerializer.Deserialize<T>(await Http.GetByteArrayAsync(console.StandIn.Public(path)), ApiJson.Options)!;

    [Fact]
    public async Task CatalogIsEditedWithAnImageAndPublished()
    {
        await using var alice = await AdminConsole.StartOwnerAsync();
        var games = await alice.OpenAsync<GamesPanelViewModel>("catalog.games");
        var game = games.Games.Single();
        game.GameName = "Mon Jeu de test";
        // A 64×64 PNG is written to Alice's folder and queued as the answer to the picker that
        // BrowseIconCommand opens.
        var icon = TestData.Png(64, 64);
        var iconPath = Path.Combine(alice.Dir, "icone.png");
        File.WriteAllBytes(iconPath, icon);
        alice.Dialogs.OpenFiles.Enqueue(iconPath);
        await game.BrowseIconCommand.ExecuteAsync();
        Assert.NotNull(game.IconPreview);

        await games.PublishCommand.ExecuteAsync();

        Assert.Null(games.ErrorMessage);
        // Reads the catalog through the player-side CatalogService, with its own folder, so the
        // check covers what players receive.
        var player = new CatalogService(new HttpDownloader(), Path.Combine(alice.Dir, "player"), alice.StandIn.Public("catalog/catalog.json"));
        var catalog = (await player.FetchAsync())!;
        // The first publication carries revision 1.
        Assert.Equal(1, catalog.Revision);
        Assert.Equal("Mon Jeu de test", catalog.Games[TestData.GameId].GameName);
        // The icon fetched through the catalog's image reference must equal the uploaded PNG byte
        // for byte.
        Assert.Equal(icon, File.ReadAllBytes((await player.GetImageAsync(catalog.Games[TestData.GameId].Icon))!));
    }

    [Fact]
    public async Task CatalogPublishedMeanwhileIsNotOverwritten()
    {
        await using var alice = await AdminConsole.StartOwnerAsync();
        var games = await alice.OpenAsync<GamesPanelViewModel>("catalog.games");
        // Carole publishes after Alice loaded the page, so Alice's pending copy is based on an
        // older revision.
        await using (var other = await AdminConsole.StartSecondOwnerAsync(alice, "pc-carole"))
        {
            var theirs = await other.OpenAsync<GamesPanelViewModel>("catalog.games");
            theirs.Games.Single().Tagline = "Publiée par Carole";
            await theirs.PublishCommand.ExecuteAsync();
        }

        games.Games.Single().Tagline = "Publiée par Alice";
        await games.PublishCommand.ExecuteAsync();

        // Alice's publication is refused with a "Publié entre-temps" message, and the served
        // catalog keeps Carole's tagline.
        Assert.Contains(alice.Dialogs.Messages, m => m.StartsWith("Publié entre-temps"));
        Assert.Equal("Publiée par Carole", (await ServedAsync<CatalogDocument>(alice, "catalog/catalog.json")).Games[TestData.GameId].Tagline);
    }

    [Fact]
    public async Task ReleaseIsPublishedThenItsOnlineManifestSigned()
    {
        await using var alice = await AdminConsole.StartOwnerAsync();
        var panel = await Publishing.ReleaseAsync(alice, "1.0.0", Publishing.V1);
        // Bytes of the online manifest before re-signing, kept for the digest comparison below.
        var published = await Http.GetByteArrayAsync(alice.StandIn.Public($"games/{TestData.GameId}/manifest.json"));
        // The manifest is already signed right after publication; signing it again must still
        // succeed and be audited.
        Assert.True(panel.IsOnlineSigned);

        await panel.SignOnlineCommand.ExecuteAsync();

        Assert.Null(panel.ErrorMessage);
        Assert.Contains(alice.StandIn.Server.State.Audit, e => e.Action == "release.sign");
        var resigned = await Http.GetByteArrayAsync(alice.StandIn.Public($"games/{TestData.GameId}/manifest.json"));
        // Re-signing replaces the signature but leaves ManifestDigest unchanged, so the signed
        // content itself did not change.
        Assert.Equal(ContentSigning.ManifestDigest(published), ContentSigning.ManifestDigest(resigned));
        foreach (var (path, content) in Publishing.V1)
        {
            var sha = TestData.Sha(content);
            // Each file's object must be served at objects/<first two hex chars>/<sha>.bin with
            // its exact bytes.
            Assert.Equal(content, await Http.GetByteArrayAsync(alice.StandIn.Public($"games/{TestData.GameId}/objects/{sha[..2]}/{sha}.bin")));
        }
    }

    [Fact]
    public async Task InterruptedPublicationIsResumed()
    {
        await using var alice = await AdminConsole.StartOwnerAsync();
        var manifest = TestData.Release(Path.Combine(alice.Dir, "release-1.0.0"), "1.0.0", Publishing.V1, "Notes");
        var bytes = File.ReadAllBytes(manifest);
        // Une première tentative coupée après l'envoi du manifeste.
        var session = alice.Workspace.Session;
        // Starts a publication by hand and sends only the first 100 manifest bytes at offset 0,
        // leaving it unfinished.
        var first = await session.StartPublicationAsync(TestData.GameId, new() { Version = "1.0.0", ManifestSha256 = TestData.Sha(bytes), ManifestSize = bytes.Length });
        await session.UploadManifestAsync(first.PublicationId, 0, bytes[..100]);

        var panel = await alice.OpenAsync<GameLauncher.Modules.Admin.Publishing.PublishPanelViewModel>("releases.publish");
        alice.Dialogs.OpenFiles.Enqueue(manifest);
        await panel.ChooseCommand.ExecuteAsync();
        // The panel publishes the same manifest after the interrupted attempt.
        await panel.PublishCommand.ExecuteAsync();

        Assert.Null(panel.ErrorMessage);
        Assert.Contains("Version 1.0.0", panel.StatusMessage);
        // A single release.start shows the panel resumed the earlier publication instead of
        // opening another, and none stays open afterwards.
        Assert.Single(alice.StandIn.Server.State.Audit, e => e.Action == "release.start");
        Assert.Empty(alice.StandIn.Server.State.Publications);
    }

    [Fact]
    public async Task ChangelogOfTheOnlineVersionIsEdited()
    {
        await using var alice = await AdminConsole.StartOwnerAsync();
        await Publishing.ReleaseAsync(alice, "1.0.0", Publishing.V1);
        var changelog = await alice.OpenAsync<ChangelogPanelViewModel>("changelog.notes");
        // After one release, the online version is the only one listed.
        changelog.Versions.Single().Title = "Première version publique";

        await changelog.SaveCommand.ExecuteAsync();

        Assert.Null(changelog.ErrorMessage);
        var manifest = JsonDocument.Parse(await Http.GetByteArrayAsync(alice.StandIn.Public($"games/{TestData.GameId}/manifest.json")));
        Assert.Equal("Première version publique", manifest.RootElement.GetProperty("changelog")[0].GetProperty("title").GetString());
        // The saved manifest must still carry a signature property.
        Assert.NotEqual(JsonValueKind.Undefined, manifest.RootElement.GetProperty("signature").ValueKind);
    }

    [Fact]
    public async Task ServerFilesListUnusedFilesAndPruneOrphanObjects()
    {
        await using var alice = await AdminConsole.StartOwnerAsync();
        await Publishing.ReleaseAsync(alice, "1.0.0", Publishing.V1);
        // The test expects data/texte.txt from V1 to become the one object no remaining version
        // uses.
        await Publishing.ReleaseAsync(alice, "1.1.0", Publishing.V2);
        var files = await alice.OpenAsync<FilesPanelViewModel>("files.manage");
        // Opens the games folder, then the game's own folder, as a user would.
        await files.Entries.Single(e => e.Name == "games").OpenCommand.ExecuteAsync();
        await files.Entries.Single(e => e.Name == TestData.GameId).OpenCommand.ExecuteAsync();
        // The manifest is protected and the current version's archive is reported as in use.
        Assert.Equal("protected", files.Entries.Single(e => e.Name == "manifest.json").Status);
        Assert.Equal("in_use", files.Entries.Single(e => e.Name == "MonJeu-1.1.0.zip").Status);

        // Deleting the 1.0.0 archive leaves its old object as the single orphan that analysis must
        // then report.
        await files.Entries.Single(e => e.Name == "MonJeu-1.0.0.zip").DeleteCommand.ExecuteAsync();
        Assert.DoesNotContain(files.Entries, e => e.Name == "MonJeu-1.0.0.zip");
        await files.AnalyzeCommand.ExecuteAsync();
        Assert.Equal(1, files.Prune!.OrphanCount);
        await files.PruneCommand.ExecuteAsync();

        Assert.Null(files.ErrorMessage);
        var old = TestData.Sha(Publishing.V1["data/texte.txt"]);
        var response = await Http.GetAsync(alice.StandIn.Public($"games/{TestData.GameId}/objects/{old[..2]}/{old}.bin"));
        // After pruning, the object used only by 1.0.0 is no longer served.
        Assert.Equal(System.Net.HttpStatusCode.NotFound, response.StatusCode);
    }

    [Fact]
    public async Task RootSignedKeyringIsPublished()
    {
        await using var alice = await AdminConsole.StartOwnerAsync();

        var panel = await Publishing.KeyringAsync(alice);

        Assert.True(panel.HasKeyring);
        var keyring = Keyring.Parse(await Http.GetByteArrayAsync(alice.StandIn.Public("catalog/keyring.json")))!;
        // Verified against the same root keys the console was built with.
        Assert.True(Keyring.VerifyRoot(keyring, alice.Shell.Environment.RootKeys, out _));
        // The published keyring holds one key, the one of Alice's open session.
        Assert.Equal(alice.Workspace.Session.Profile.KeyId, Assert.Single(keyring.Keys).KeyId);
    }

    [Fact]
    public async Task MaintenanceIsTurnedOnThenOff()
    {
        await using var alice = await AdminConsole.StartOwnerAsync();
        var maintenance = await alice.OpenAsync<MaintenancePanelViewModel>("maintenance");
        maintenance.Message = "Mise à jour du serveur.";

        await maintenance.EnableCommand.ExecuteAsync();
        Assert.True(maintenance.IsActive, maintenance.ErrorMessage);
        var on = await ServedAsync<MaintenanceDocument>(alice, "catalog/maintenance.json");
        Assert.True(on.Enabled);
        Assert.Equal("Mise à jour du serveur.", on.Message);

        await maintenance.DisableCommand.ExecuteAsync();
        Assert.False(maintenance.IsActive, maintenance.ErrorMessage);
        var off = await ServedAsync<MaintenanceDocument>(alice, "catalog/maintenance.json");
        // Turning maintenance on then off leaves revision 2 with maintenance disabled.
        Assert.Equal((2, false), (off.Revision, off.Enabled));
    }

    [Fact]
    public async Task FeedbackFormsArePublished()
    {
        await using var alice = await AdminConsole.StartOwnerAsync();
        var forms = await alice.OpenAsync<FeedbackFormsPanelViewModel>("feedback.forms");
        forms.Forms[0].Label = "Signaler un problème";

        await forms.PublishCommand.ExecuteAsync();

        Assert.Null(forms.ErrorMessage);
        var served = await ServedAsync<FeedbackFormsDocument>(alice, "catalog/feedback-forms.json");
        Assert.Equal(1, served.Revision);
        Assert.Equal("Signaler un problème", served.Forms[0].Label);
        // The signature must verify with Alice's session public key over FeedbackFormRules.Digest
        // of the served document, with "feedback-forms" as both kind and id.
        Assert.True(ContentSigning.VerifyWithKey("feedback-forms", "feedback-forms", FeedbackFormRules.Digest(served), served.Signature!,
            alice.Workspace.Session.PublicKey));
    }

    [Fact]
    public async Task AuditJournalIsReadAndExported()
    {
        await using var alice = await AdminConsole.StartOwnerAsync();
        var audit = await alice.OpenAsync<AuditPanelViewModel>("audit.read");
        // Alice's own login already appears in the journal when the page opens.
        Assert.Contains(audit.Entries, e => e.Entry.Action == "auth.login");
        var csv = Path.Combine(alice.Dir, "journal.csv");
        // The CSV path is queued as the save dialog's answer before exporting.
        alice.Dialogs.SaveFiles.Enqueue(csv);

        await audit.ExportCommand.ExecuteAsync();

        Assert.Contains("auth.login", File.ReadAllText(csv));
        // The export is itself recorded in the server's audit journal.
        Assert.Contains(alice.StandIn.Server.State.Audit, e => e.Action == "audit.export");
    }
}
