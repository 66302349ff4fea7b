/*
 * Edits and publishes the server catalog: the launcher space plus one editor per declared game.
 * LoadAsync fetches the catalog state and Apply pushes it into the editors, reorders the games and
 * stores a JSON snapshot as the published baseline. Every edit calls OnEdited, which runs
 * RefreshDirty to compare fresh snapshots with that baseline, setting HasChanges and each editor's
 * IsDirty. PublishAsync builds, normalizes, size-checks, signs and sends the document with the
 * loaded revision, then runs Apply on the server's answer. BrowseImageAsync reads, checks and
 * uploads an image, then accepts the returned address only after validating it.
 */
using System.Collections.ObjectModel;
using System.Text.Json;
using GameLauncher.ApiClient;
using GameLauncher.Contracts;
using GameLauncher.Contracts.Catalog;
using GameLauncher.Contracts.Signing;
using GameLauncher.Core.Utils;
using GameLauncher.Mvvm;

namespace GameLauncher.Modules.Admin.Catalog;

/// <summary>Administration du catalogue : espace du launcher et des jeux, publiés dans l'ordre de la liste.</summary>
public sealed class GamesPanelViewModel : AdminPanelViewModel
{
    public const string PanelId = "catalog.games";

    /// <summary>
    /// Last catalog state received from the server; null until the first load, and while it is null
    /// publishing returns at once and image upload is refused.
    /// </summary>
    private CatalogState? _state;
    private CatalogEditor? _selected;
    private string? _statusMessage;
    /// <summary>
    /// True only while Apply is loading editors, so their change callbacks do not recompute dirty
    /// flags against the old baseline halfway through.
    /// </summary>
    private bool _loading;
    private bool _hasChanges;
    private bool _hasConflict;
    /// <summary>
    /// JSON of the catalog as the editors rebuilt it right after the last Apply; empty before any
    /// load, which RefreshDirty treats as no published document.
    /// </summary>
    private string _publishedSnapshot = "";

    private const string ImageFilter = "Images PNG ou JPEG (*.png;*.jpg;*.jpeg)|*.png;*.jpg;*.jpeg";

    public GamesPanelViewModel(IAdminContext context) : base(context)
    {
        Launcher = new LauncherEditor(context.LauncherName, context.DefaultGameId, context.Games, OnEdited);
        foreach (var declared in context.Games)
            Games.Add(new GameEditor(declared, context.Themes, OnEdited, BrowseImageAsync));
        // The commands are still unassigned at this point, which is why RebuildItems raises their
        // CanExecuteChanged through null-conditional calls.
        RebuildItems(select: Launcher);

        // Publishing needs all three conditions: not busy, something changed, and a server state
        // that allows publishing.
        PublishCommand = new AsyncRelayCommand(ScrollingToTop(PublishAsync), () => !IsBusy && HasChanges && PublishingEnabled);
        ReloadCommand = new AsyncRelayCommand(ScrollingToTop(ReloadAsync), () => !IsBusy);
        MoveUpCommand = new RelayCommand(() => Move(-1), () => CanMove(-1));
        MoveDownCommand = new RelayCommand(() => Move(1), () => CanMove(1));
    }

    /// <summary>Espace du launcher : nom, couleurs, barre latérale, ordre des jeux.</summary>
    public LauncherEditor Launcher { get; }

    /// <summary>Liste + formulaire côte à côte : le contenu défile seul pendant que la barre d'actions reste en bas.</summary>
    public override bool HasSplitLayout => true;

    public ObservableCollection<GameEditor> Games { get; } = [];
    public ObservableCollection<CatalogEditor> Items { get; } = [];

    /// <summary>Élément affiché (<c>null</c> : aucun).</summary>
    public CatalogEditor? Selected
    {
        get => _selected;
        set
        {
            // SetProperty returns false when the value is unchanged, so the move commands are
            // re-evaluated only on a real selection change.
            if (!SetProperty(ref _selected, value)) return;
            MoveUpCommand.RaiseCanExecuteChanged();
            MoveDownCommand.RaiseCanExecuteChanged();
        }
    }

    public bool PublishingEnabled => _state?.PublishingEnabled ?? false;

    /// <summary>Vrai quand le serveur ne peut pas recevoir de catalogue : l'administrateur le voit tout de suite, pas au premier clic à blanc.</summary>
    public bool ShowPublishingDisabled => _state is { PublishingEnabled: false };

    public string? PublicUrl => _state?.PublicUrl;

    /// <summary>
    /// A nonzero revision gives the revision text with an optional local publish time; revision 0
    /// with a loaded catalog means never published; no state gives an empty string.
    /// </summary>
    public string RevisionText => _state?.Catalog is { Revision: not 0L } cat
        ? $"Révision {cat.Revision}{(cat.UpdatedAt is { } at ? $", publiée le {at.ToLocalTime():dd/MM/yyyy à HH:mm}" : "")}."
        : _state?.Catalog != null ? "Jamais publié : le launcher utilise les valeurs de launcher.json." : "";

    public bool HasChanges
    {
        get => _hasChanges;
        private set { if (SetProperty(ref _hasChanges, value)) PublishCommand.RaiseCanExecuteChanged(); }
    }

    /// <summary>Le serveur a refusé la publication car un admin a publié entre-temps : il faut recharger.</summary>
    public bool HasConflict
    {
        get => _hasConflict;
        private set => SetProperty(ref _hasConflict, value);
    }

    public string? StatusMessage
    {
        get => _statusMessage;
        private set
        {
            if (SetProperty(ref _statusMessage, value)) OnPropertyChanged(nameof(HasStatus));
        }
    }

    public bool HasStatus => !string.IsNullOrEmpty(StatusMessage);

    public AsyncRelayCommand PublishCommand { get; }
    public AsyncRelayCommand ReloadCommand { get; }
    public RelayCommand MoveUpCommand { get; }
    public RelayCommand MoveDownCommand { get; }

    public bool IsEditable => !IsBusy;

    /// <summary>
    /// Busy state gates editing and both async commands, so all three must be refreshed together.
    /// </summary>
    protected override void OnBusyChanged()
    {
        OnPropertyChanged(nameof(IsEditable));
        PublishCommand.RaiseCanExecuteChanged();
        ReloadCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Only the first activation loads; coming back to the panel keeps unpublished edits instead of
    /// overwriting them.
    /// </summary>
    protected override Task OnActivatedAsync(bool firstTime)
        => firstTime ? LoadAsync() : Task.CompletedTask;

    public Task LoadAsync()
        => RunAsync(async () =>
        {
            var state = await Context.Session.GetCatalogAsync();
            Apply(state);
            StatusMessage = null;
        });

    private async Task ReloadAsync()
    {
        // Confirmation is asked only when there are unpublished changes; otherwise the reload runs
        // directly.
        if (HasChanges
            && !Context.Dialogs.Confirm(
                "Abandonner les modifications ?",
                "Les modifications non publiées seront perdues : la page affichera le catalogue actuellement publié.",
                "Abandonner et recharger"))
            return;
        await LoadAsync();
    }

    private void Apply(CatalogState state)
    {
        // The finally block resets the flag even if an editor's Load throws, so later edits are
        // not silenced.
        _loading = true;
        try
        {
            _state = state;
            var doc = state.Catalog;
            Launcher.Load(doc.Launcher);
            foreach (var g in Games)
                g.Load(doc.Games.TryGetValue(g.GameId, out var gameDoc) ? gameDoc : null);

            // L'ordre des lignes = l'ordre des boutons dans le launcher : il suit le document du serveur,
            // puis les jeux déclarés qu'il ne mentionne pas encore.
            var ordered = new List<GameEditor>();
            // Ids are matched case-insensitively; unknown ids and repeats are skipped. With
            // GameOrder ["b","A","b","x"] and declared games a, b, c, the result is b, a, c.
            foreach (var id in doc.Launcher?.GameOrder ?? [])
            {
                var editor = Games.FirstOrDefault(g => string.Equals(g.GameId, id, StringComparison.OrdinalIgnoreCase));
                if (editor != null && !ordered.Contains(editor)) ordered.Add(editor);
            }
            // Declared games not yet placed are appended in declaration order, found by reference
            // to the Declared object each editor received in the constructor.
            ordered.AddRange(Context.Games.Select(d => Games.First(g => g.Declared == d)).Where(g => !ordered.Contains(g)));
            // Editors are reused across reloads, so the captured selection can be restored by
            // instance after the list is rebuilt.
            var select = Selected;
            Games.Clear();
            foreach (var g in ordered) Games.Add(g);
            RebuildItems(select);
        }
        finally
        {
            _loading = false;
        }

        // The baseline is what the editors produce from the server document, not the raw document,
        // so a freshly loaded page compares equal and shows no changes; conversion errors are
        // discarded here.
        _publishedSnapshot = Snapshot(BuildCatalog([]));
        HasConflict = false;
        RefreshDirty();
        // These properties all derive from _state and have no setter that would raise the
        // notification.
        foreach (var p in new[] { nameof(PublishingEnabled), nameof(ShowPublishingDisabled), nameof(PublicUrl), nameof(RevisionText) }) OnPropertyChanged(p);
        PublishCommand.RaiseCanExecuteChanged();
    }

    private Task PublishAsync()
        => RunAsync(async () =>
        {
            if (_state is not { } state) return;
            var errors = new List<string>();
            var document = BuildCatalog(errors);
            // Host of the public URL for Normalize, or null when that URL is not absolute.
            var host = Uri.TryCreate(state.PublicUrl, UriKind.Absolute, out var url) ? url.Host : null;
            var normalized = CatalogRules.Normalize(document, host, errors);
            // The size limit is checked only when the document is otherwise valid; 49152 bytes is
            // the 48 KB in the message.
            if (errors.Count == 0 && CatalogRules.PublishedSize(normalized) > 49152)
                errors.Add("Catalogue trop volumineux (au plus 48 Ko) : raccourcissez les descriptions.");
            if (errors.Count > 0)
            {
                // Duplicate messages are removed and at most 12 are shown.
                Context.Dialogs.ShowMessage("Valeurs à corriger", string.Join("\n", errors.Distinct().Take(12)), ModuleMessageKind.Warning);
                return;
            }

            if (!await ConfirmPlayerSigningAsync("catalog", "Publier quand même")) return;

            try
            {
                // The digest covers the normalized document without a signature; the signature is
                // then attached with a copy via the with expression. The loaded revision is sent
                // so the server can detect a concurrent publication.
                var signature = await Context.Session.SignContentAsync("catalog", "catalog", ContentSigning.CatalogDigest(normalized));
                var published = await Context.Session.PublishCatalogAsync(
                    normalized with { Signature = signature }, state.Catalog.Revision);
                // Apply resets the baseline, clears HasConflict and takes the new revision, so the
                // next publish uses it.
                Apply(published);
                StatusMessage = $"Catalogue publié (révision {published.Catalog.Revision}). Les launchers l'appliquent à leur prochain démarrage.";
                Log.Info($"Administration : catalogue publié (révision {published.Catalog.Revision}).");
            }
            catch (ApiException e) when (e.Status == 409 && e.Code == "revision_conflict")
            {
                HasConflict = true;
                Context.Dialogs.ShowMessage("Publié entre-temps",
                    "Quelqu'un a publié le catalogue pendant vos modifications. Rechargez la page pour partir de sa version (vos modifications non publiées seront perdues : notez-les si besoin).",
                    ModuleMessageKind.Warning);
            }
        });

    private async Task BrowseImageAsync(GameEditor editor, string kind)
    {
        var label = CatalogImages.KindLabel(kind);
        // Returns quietly while another operation is running, before any dialog opens.
        if (IsBusy) return;
        // Local copy, so the host check after the upload uses the same state that allowed it.
        var state = _state;
        if (state is not { PublishingEnabled: true })
        {
            Context.Dialogs.ShowMessage("Envoi impossible",
                "La publication du catalogue n'est pas configurée sur le serveur : les images ne peuvent pas y être envoyées.",
                ModuleMessageKind.Warning);
            return;
        }

        var path = Context.Dialogs.PickOpenFile($"Choisir l'{label} de « {editor.Title} »", ImageFilter);
        if (path == null) return;

        await RunAsync(async () =>
        {
            StatusMessage = null;
            var file = new FileInfo(path);
            if (!file.Exists) throw new FileNotFoundException("Fichier introuvable.", path);
            // 4194304 bytes is 4 MB; a 5242880-byte file is reported as 5.0 MB.
            if (file.Length > 4194304L)
            {
                Context.Dialogs.ShowMessage("Image trop volumineuse",
                    $"« {file.Name} » fait {file.Length / 1048576.0:0.0} Mo : 4 Mo au plus.",
                    ModuleMessageKind.Warning);
                return;
            }

            // Le fichier est relu d'un trait et vérifié en mémoire : c'est l'image vérifiée qui est envoyée,
            // un échange du fichier pendant l'opération ne peut pas passer la vérification.
            byte[] bytes;
            try
            {
                // FileShare.Read lets others read but not write the file while it is being read.
                await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
                // The length is checked again on the opened stream because the file may have grown
                // since FileInfo read it.
                if (stream.Length > 4194304L)
                    throw new IOException("Le fichier a changé pendant sa lecture.");
                bytes = new byte[stream.Length];
                // A file that shrank makes ReadExactlyAsync throw EndOfStreamException, an
                // IOException, which the catch below turns into a message.
                await stream.ReadExactlyAsync(bytes);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                Context.Dialogs.ShowMessage("Lecture impossible", $"Impossible de lire « {Path.GetFileName(path)} » : {e.Message}", ModuleMessageKind.Error);
                return;
            }

            // Check returns a message describing the problem, or null when the image is
            // acceptable.
            var problem = CatalogImages.Check(kind, bytes, out _);
            if (problem != null)
            {
                Context.Dialogs.ShowMessage("Image refusée", problem, ModuleMessageKind.Warning);
                return;
            }

            var uploaded = await Context.Session.UploadCatalogImageAsync(kind, bytes);
            // Lowercase hex SHA-256 of the exact bytes that were checked and uploaded, compared
            // below with the hash the returned URL carries.
            var sha = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes)).ToLowerInvariant();
            var ownHost = Uri.TryCreate(state.PublicUrl, UriKind.Absolute, out var publicUrl) ? publicUrl.Host : null;
            // En https (http:// seulement sur la machine), sur l'hôte d'API et avec le nom du contenu : l'adresse renvoyée
            // par le serveur ne peut pas détourner les joueurs vers une image qui n'est pas celle de ce catalogue.
            if (!Uri.TryCreate(uploaded.Url, UriKind.Absolute, out var uploadedUrl)
                || (uploadedUrl.Scheme != Uri.UriSchemeHttps && (uploadedUrl.Scheme != Uri.UriSchemeHttp || !uploadedUrl.IsLoopback))
                || !string.Equals(uploadedUrl.Host, ownHost, StringComparison.OrdinalIgnoreCase)
                || CatalogImages.ExpectedSha256(uploadedUrl) != sha)
                throw new InvalidOperationException("Le serveur a renvoyé une adresse d'image inattendue : elle n'a pas été utilisée.");

            // The preview uses the local bytes and the server-reported dimensions, so nothing is
            // downloaded back.
            editor.SetUploadedImage(kind, new UploadedImagePreview(uploadedUrl.AbsoluteUri, bytes, uploaded.Width, uploaded.Height, bytes.Length, Path.GetFileName(path)));
            // Selecting the editor shows the form where the new image appears.
            Selected = editor;
            // Only the label's first character is uppercased so the label can begin the sentence.
            StatusMessage = $"{char.ToUpperInvariant(label[0])}{label[1..]} de « {editor.Title} » envoyée sur le serveur"
                + (uploaded.AlreadyPresent ? " (elle y était déjà)" : "") + ". Cliquez sur « Publier » pour l'appliquer aux launchers des joueurs.";
            Log.Info($"Administration : {label} envoyée pour {editor.GameId} ({uploaded.FileName}).");
        });
    }

    /// <summary>
    /// Games whose ToCatalog returns null are left out and their problems accumulate in errors.
    /// Keys are case-insensitive, so a later editor with the same id overwrites an earlier one. The
    /// launcher receives both the current order and the declared order.
    /// </summary>
    private CatalogDocument BuildCatalog(List<string> errors)
    {
        var games = new Dictionary<string, CatalogGame>(StringComparer.OrdinalIgnoreCase);
        foreach (var g in Games)
        {
            var converted = g.ToCatalog(errors);
            if (converted != null) games[g.GameId] = converted;
        }
        return new CatalogDocument
        {
            Launcher = Launcher.ToCatalog(Games.Select(g => g.GameId).ToList(), Context.Games.Select(g => g.GameId).ToList()),
            Games = games,
        };
    }

    /// <summary>Recalcule les indicateurs de modification, par page et pour tout le catalogue.</summary>
    private void OnEdited()
    {
        // Suppressed during Apply, which calls RefreshDirty itself once loading is complete.
        if (_loading) return;
        RefreshDirty();
    }

    private void RefreshDirty()
    {
        var errors = new List<string>();
        var document = BuildCatalog(errors);
        // Any conversion error also counts as a change, so Publish stays enabled and clicking it
        // reports the errors.
        HasChanges = Snapshot(document) != _publishedSnapshot || errors.Count > 0;

        // The baseline is deserialized on each call so the launcher and each game can be compared
        // separately.
        var published = string.IsNullOrEmpty(_publishedSnapshot)
            ? null : JsonSerializer.Deserialize<CatalogDocument>(_publishedSnapshot, ApiJson.Options);
        Launcher.IsDirty = Snapshot(document.Launcher) != Snapshot(published?.Launcher);
        foreach (var g in Games)
        {
            document.Games.TryGetValue(g.GameId, out var doc);
            CatalogGame? pub = null;
            published?.Games.TryGetValue(g.GameId, out pub);
            // A game missing from both documents gives two empty snapshots and stays clean.
            g.IsDirty = Snapshot(doc) != Snapshot(pub);
        }
    }

    private bool CanMove(int delta)
    {
        if (Selected is not GameEditor g) return false;
        var index = Games.IndexOf(g);
        // Only games move; the launcher item is not a GameEditor. Index 0 with delta -1, or the
        // last index with delta 1, returns false.
        return index >= 0 && index + delta >= 0 && index + delta < Games.Count;
    }

    private void Move(int delta)
    {
        if (Selected is not GameEditor g || !CanMove(delta)) return;
        var index = Games.IndexOf(g);
        // Moving changes the game order that BuildCatalog passes to the launcher, so Items is
        // rebuilt and OnEdited marks the order as a change.
        Games.Move(index, index + delta);
        RebuildItems(g);
        OnEdited();
    }

    private void RebuildItems(CatalogEditor? select)
    {
        Items.Clear();
        Items.Add(Launcher);
        foreach (var g in Games) Items.Add(g);
        // Falls back to the first item, the launcher, when the previous selection is gone.
        // Assigning the field bypasses the setter, so the notification and command refreshes are
        // raised by hand.
        _selected = select != null && Items.Contains(select) ? select : Items.FirstOrDefault();
        OnPropertyChanged(nameof(Selected));
        MoveUpCommand?.RaiseCanExecuteChanged();
        MoveDownCommand?.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Null maps to an empty string, so a null value compares equal only to another null value.
    /// </summary>
    private static string Snapshot(object? value)
        => value == null ? "" : JsonSerializer.Serialize(value, ApiJson.Options);
}
