/*
 * Tests the player feedback window and form loading. Screenshots hands out queued pick results and
 * never has a clipboard image, and RecordingSender keeps what was sent and replies with reference
 * FB-0001. The tests walk a bug report from choosing the kind through validation, filling,
 * attaching and sending. They also check that unreadable or surplus captures are refused with a
 * message, and that FeedbackFormsService falls back on its cache when the download fails or is not
 * valid JSON.
 */
using System.Text;
using GameLauncher.Contracts.Feedback;
using GameLauncher.Modules.Feedback;

namespace GameLauncher.Modules.Tests;

public sealed class FeedbackFormTests
{
    /// <summary>PNG 16 × 16 avec un bloc de texte « Author » (métadonnée à retirer).</summary>
    private static readonly byte[] Png = Convert.FromBase64String(
        "iVBORw0KGgoAAAANSUhEUgAAABAAAAAQCAIAAACQkWg2AAAACnRFWHRBdXRob3IATW9peaCjaQAAABZJREFUeJxjOCEnRxJiGNUwqmH4agAA5GIEEOtHyMYAAAAASUVORK5CYII=");

    /// <summary>
    /// Each PickFile call takes the next queued result, and Dequeue throws once the queue is empty,
    /// so a test must queue at least as many results as it picks.
    /// </summary>
    private sealed class Screenshots(params ScreenshotResult?[] files) : IScreenshotSource
    {
        private readonly Queue<ScreenshotResult?> _files = new(files);
        public ScreenshotResult? PickFile() => _files.Dequeue();
        public ScreenshotResult? FromClipboard() => null;
    }

    private sealed class RecordingSender : IFeedbackSender
    {
        public FeedbackSubmission? Submission { get; private set; }
        public IReadOnlyList<byte[]> Attachments { get; private set; } = [];

        public Task<FeedbackSent> SendAsync(FeedbackSubmission submission, IReadOnlyList<byte[]> attachments, CancellationToken ct)
        {
            Submission = submission;
            Attachments = attachments;
            // The reply's count is the number of attachments received.
            return Task.FromResult(new FeedbackSent("FB-0001", attachments.Count, null));
        }
    }

    private static FeedbackFormViewModel NewWindow(IFeedbackSender sender, IScreenshotSource? screenshots = null) =>
        new(new FeedbackTarget("demo", "Démo", "1.2.0", "3.0.0"), sender, screenshots: screenshots);

    private static FeedbackFieldViewModel Field(FeedbackFormViewModel vm, string id) => vm.Fields.Single(f => f.Id == id);

    private static void Pick(FeedbackFormViewModel vm, string id, string option) =>
        Field(vm, id).SelectedOption = Field(vm, id).Options.Single(o => o.Id == option);

    [Fact]
    public async Task Le_joueur_choisit_un_type_remplit_les_champs_joint_une_capture_et_envoie()
    {
        var sender = new RecordingSender();
        using var vm = NewWindow(sender, new Screenshots(new ScreenshotResult(Png, "capture.png", null)));
        // The default kinds come in this order, and bug is the one chosen next.
        Assert.Equal(["review", "feature", "bug", "other"], vm.Kinds.Select(k => k.Form.Kind));

        vm.Kinds.Single(k => k.Form.Kind == "bug").SelectCommand.Execute(null);
        Assert.True(vm.IsFilling);
        // Choosing bug switches to the filling step, with technical details included by default.
        Assert.True(vm.IncludeTech);

        Assert.False(vm.Validate());
        Assert.Equal("Titre obligatoire.", vm.TitleError);
        Assert.Equal("Choix obligatoire.", Field(vm, "category").Error);
        // Required fields without a value get an error, while the optional expected field stays
        // clear.
        Assert.NotNull(Field(vm, "steps").Error);
        Assert.Null(Field(vm, "expected").Error);

        vm.Title = "Plantage à l'ouverture de l'inventaire";
        Pick(vm, "category", "crash");
        Pick(vm, "severity", "blocking");
        Pick(vm, "frequency", "always");
        Field(vm, "steps").Text = "1. Lancer une partie\n2. Ouvrir l'inventaire";
        Field(vm, "actual").Text = "Le jeu se ferme sans message.";
        vm.AddFileCommand.Execute(null);
        Assert.Null(vm.AttachmentError);
        Assert.Single(vm.Attachments);

        await vm.SendCommand.ExecuteAsync();

        Assert.Null(vm.ErrorMessage);
        Assert.True(vm.IsDone);
        Assert.Equal("FB-0001", vm.Reference);
        Assert.Equal("bug", sender.Submission!.Kind);
        Assert.Equal("crash", sender.Submission.Fields["category"]);
        // The optional expected field was left empty and is not sent at all.
        Assert.False(sender.Submission.Fields.ContainsKey("expected"));
        Assert.NotNull(sender.Submission.Tech);
        var sent = Assert.Single(sender.Attachments);
        // The sent bytes no longer contain the Author text from the source image.
        Assert.DoesNotContain("Author", Encoding.Latin1.GetString(sent));
    }

    [Fact]
    public void Les_captures_illisibles_ou_en_trop_sont_refusees_avec_un_message()
    {
        var good = new ScreenshotResult(Png, "ok.png", null);
        using var vm = NewWindow(new RecordingSender(),
            new Screenshots(new ScreenshotResult(Encoding.ASCII.GetBytes("pas une image"), "faux.png", null), good, good, good, good));
        vm.Kinds.Single(k => k.Form.Kind == "other").SelectCommand.Execute(null);

        vm.AddFileCommand.Execute(null);
        // A file that cannot be read as an image gives an error prefixed with its name and is not
        // added.
        Assert.StartsWith("faux.png : ", vm.AttachmentError);
        Assert.Empty(vm.Attachments);

        for (var i = 0; i < 3; i++) vm.AddFileCommand.Execute(null);
        Assert.Equal(3, vm.Attachments.Count);
        // After three attachments the add command is disabled, and a direct AddScreenshot call is
        // refused with a message.
        Assert.False(vm.AddFileCommand.CanExecute(null));
        vm.AddScreenshot(good);
        Assert.Equal("3 captures au plus.", vm.AttachmentError);

        // A null result taken from the clipboard means it holds no image.
        vm.AddScreenshot(null, fromClipboard: true);
        Assert.Equal("Le presse-papiers ne contient pas d'image.", vm.AttachmentError);
    }

    [Theory]
    [InlineData("timeout")]
    [InlineData("page illisible")]
    public async Task Sans_page_valide_les_formulaires_viennent_du_cache_deja_accepte(string failure)
    {
        using var dir = new TempDir();
        // The download delegate either fails with a cancellation or returns text that is not JSON,
        // and no trust service is given.
        var service = new FeedbackFormsService((_, _, _) => failure == "timeout"
                ? Task.FromException<byte[]>(new TaskCanceledException("délai dépassé"))
                : Task.FromResult(Encoding.UTF8.GetBytes("{ pas du json")),
            new Uri("https://cdn.example.test/feedback-forms.json"), dir.Path, trust: null);
        // The cache is seeded with the default forms at revision 7.
        var cached = FeedbackFormRules.Serialize(FeedbackFormRules.Defaults() with { Revision = 7 });
        Directory.CreateDirectory(Path.GetDirectoryName(service.CachePath)!);
        await File.WriteAllTextAsync(service.CachePath, cached);

        var forms = await service.LoadAsync(refresh: false, CancellationToken.None);

        Assert.Equal(7, forms?.Revision);
        // After the failed download the cache file is left byte-for-byte unchanged.
        Assert.Equal(cached, await File.ReadAllTextAsync(service.CachePath));
    }
}
