using System.Collections.ObjectModel;
using GameLauncher.ApiClient;
using GameLauncher.Contracts.Feedback;
using GameLauncher.Modules.Admin.Catalog;
using GameLauncher.Mvvm;

namespace GameLauncher.Modules.Admin.Feedback;

/// <summary>
/// Bo de la messagerie serveur : handoff 10 — « Feedback (messagerie du jeu) ».
/// Un jeu à la fois (sélection par tuiles). Les demandes se lisent une à une
/// (GET …/feedback/{id}) : payload complet, puis les images une à une au retour. Changer de
/// demande — type, statut — ou de jeu jette le brouillon affiché (confirmation si modifié).
/// Chargement en deux temps : la page sans les payloads (aperçus), puis la demande choisie.
/// </summary>
public sealed class FeedbackPanelViewModel : AdminPanelViewModel
{
    public const string PanelId = "feedback.requests";

    /// <summary>100 métadonnées par requête.</summary>
    private const int PageSize = 100;

    private readonly List<FeedbackItem> _loaded = new();
    private readonly Dictionary<string, FeedbackGameTile> _tiles;
    private Dictionary<string, FeedbackForm> _publishedForms = new(StringComparer.Ordinal);
    private FeedbackOverview? _overview;
    private Choice? _selectedGame;
    private Choice _kind;
    private Choice _status;
    private string _searchText = "";
    private string? _nextCursor;
    private int _total;
    private FeedbackItem? _selectedItem;
    private FeedbackDetailView? _detail;
    private string? _statusMessage;
    private bool _hasConflict;
    private int _loadVersion;

    public FeedbackPanelViewModel(IAdminContext context) : base(context)
    {
        GameChoices = context.Games.Select(g => new Choice(g.GameId, $"{g.GameName} ({g.GameId})")).ToList();
        // With exactly one game it is preselected and the picker is never shown; with none, the
        // list stays empty.
        _selectedGame = GameChoices.Count == 1 ? GameChoices[0] : null;
        // Tiles are keyed case-insensitively to match the overview lookup in ApplyOverview, which
        // compares game ids ignoring case.
        _tiles = GameChoices.ToDictionary(
            c => c.Value,
            c => new FeedbackGameTile(c, context.Games.First(g => g.GameId == c.Value).GameName, choice => SelectedGame = choice),
            StringComparer.OrdinalIgnoreCase);
        GameTiles = [.. _tiles.Values];

        Kinds = new ObservableCollection<Choice>([new Choice(null, "Tous les types"), .. FeedbackForms.All.Select(f => new Choice(f.Kind, f.Label))]);
        Statuses =
        [
            new Choice("open", "À traiter (nouvelles et en cours)"),
            new Choice("new", "Nouvelles"),
            new Choice("in_progress", "En cours"),
            new Choice("closed", "Closes (traitées, rejetées, doublons)"),
            new Choice("done", "Traitées"),
            new Choice("rejected", "Rejetées"),
            new Choice("duplicate", "Doublons"),
            new Choice(null, "Toutes"),
        ];
        _kind = Kinds[0];
        _status = Statuses[0];

        ReloadCommand = new AsyncRelayCommand(ScrollingToTop(ReloadAsync), () => !IsBusy);
        LoadMoreCommand = new AsyncRelayCommand(LoadMoreAsync, () => !IsBusy && _nextCursor is not null);
        // Saving needs manage rights, unsaved changes and no pending conflict; SaveCommand is
        // re-evaluated from the detail's change callback.
        SaveCommand = new AsyncRelayCommand(SaveAsync, () => !IsBusy && _detail is { CanManage: true, HasChanges: true } && !_hasConflict);
        DeleteCommand = new AsyncRelayCommand(DeleteAsync, () => !IsBusy && _detail is { CanManage: true });
    }

    public bool CanManage => Context.Session.Has("feedback.manage");

    /// <summary>Les jeux déclarés : première liste de choix du panneau, puis les tuiles.</summary>
    public IReadOnlyList<Choice> GameChoices { get; }
    public IReadOnlyList<FeedbackGameTile> GameTiles { get; }

    /// <summary>Un jeu seul : la sélection est automatique, pas de sélecteur de jeu.</summary>
    public bool HasSeveralGames => GameChoices.Count > 1;

    /// <summary>Aucun jeu choisi : première page du panneau, aucune page métier.</summary>
    public bool ShowGamePicker => _selectedGame is null;

    /// <summary>Plusieurs jeux : le bouton en tête des pages pour changer de jeu.</summary>
    public bool ShowGameSwitcher => HasSeveralGames && _selectedGame is not null;

    public bool HasSelectedGame => _selectedGame is not null;

    public bool IsGameSwitchEnabled => !IsBusy;

    public string GamePickerText => GameChoices.Count == 0
        ? "Aucun jeu n'est déclaré dans launcher.json."
        : "Choisissez le jeu dont vous voulez lire les demandes : les demandes d'un jeu ne se mélangent jamais à celles d'un autre.";

    public Choice? SelectedGame
    {
        get => _selectedGame;
        set
        {
            if (value is null || Equals(value, _selectedGame)) return;
            // Refusing the change re-raises the property so the bound selector snaps back to the
            // current game.
            if (IsBusy || !ConfirmDiscard()) { OnPropertyChanged(); return; }
            _selectedGame = value;
            OnPropertyChanged();
            foreach (var name in new[] { nameof(ShowGamePicker), nameof(ShowGameSwitcher), nameof(HasSelectedGame) })
                OnPropertyChanged(name);
            ClearList();
            ErrorMessage = null;
            StatusMessage = null;
            GameLoad = LoadAsync();
        }
    }

    public bool ShowDisabled => _overview is { Enabled: false };

    public bool ShowStorageFull => _overview is { StorageFull: true };

    public string RetentionText => _overview is null
        ? ""
        : $"Conservation : {_overview.RetentionClosedMonths} mois après la clôture d'une demande, {_overview.RetentionMaxMonths} mois au plus (purge automatique).";

    /// <summary>Types de formulaires proposés au filtre.</summary>
    public ObservableCollection<Choice> Kinds { get; }

    /// <summary>Formulaire d'une demande : la version PUBLIÉE par son jeu (une demande est
    /// reçue au format du client qui l'a envoyée, librement renommée ou dépubliée depuis)
    /// d'abord, le catalogue livré (client à jour) ensuite.</summary>
    private FeedbackForm FormOf(string kind)
        => _publishedForms.TryGetValue(kind, out var form) ? form : FeedbackForms.Find(kind);

    /// <summary>Libellés du panneau = libellés des formulaires publiés du jeu (handoff 10).</summary>
    private async Task LoadKindsAsync()
    {
        try
        {
            var state = await Context.Session.GetFeedbackFormsAsync();
            // Revision 0 means the game has never published forms: the shipped catalogue stays in
            // use and the kind list is not rebuilt.
            if (state.Document.Revision == 0) return; // jeu jamais synchronisé : catalogue local
            _publishedForms = state.Document.Forms.ToDictionary(f => f.Kind, StringComparer.Ordinal);
        }
        catch (ApiException)
        {
            return; // catalogue local par défaut
        }
        // The current filter is kept by value, since the rebuilt list holds new Choice objects; if
        // that kind no longer exists it falls back to all types.
        var selected = _kind.Value;
        var kinds = Kinds;
        var entries = new[] { new Choice(null, "Tous les types") }
            .Concat(_publishedForms.Values.Select(f => new Choice(f.Kind, f.Hidden ? $"{f.Label} (masqué)" : f.Label)))
            // Types V1 encore atteignables (client jamais remis à jour) et demandes reçues pour
            // un type depuis retiré : `GET …/feedback?kind=` les accepte encore en filtre direct.
            .Concat(FeedbackForms.All.Where(f => !_publishedForms.ContainsKey(f.Kind)).Select(f => new Choice(f.Kind, $"{f.Label} (supprimé)")))
            .ToList();
        kinds.Clear();
        foreach (var kind in entries)
            kinds.Add(kind);
        // The backing field is assigned directly, bypassing the Kind setter, so rebuilding the
        // list does not start a load or ask to discard a draft.
        _kind = kinds.FirstOrDefault(k => k.Value == selected) ?? kinds[0];
        OnPropertyChanged(nameof(Kind));
        // Les demandes déjà lues portent le formulaire du catalogue livré : les mettre à
        // niveau avec la version publiée.
        foreach (var item in _loaded)
            item.Form = FormOf(item.Kind);
    }

    public IReadOnlyList<Choice> Statuses { get; }

    public Choice Kind
    {
        get => _kind;
        set
        {
            if (value is null || Equals(value, _kind)) return;
            if (IsBusy || !ConfirmDiscard()) { OnPropertyChanged(); return; }
            _kind = value;
            OnPropertyChanged();
            GameLoad = LoadAsync();
        }
    }

    public Choice Status
    {
        get => _status;
        set
        {
            if (value is null || Equals(value, _status)) return;
            if (IsBusy || !ConfirmDiscard()) { OnPropertyChanged(); return; }
            _status = value;
            OnPropertyChanged();
            GameLoad = LoadAsync();
        }
    }

    /// <summary>Recherche locale sur les pages chargées.</summary>
    public string SearchText
    {
        get => _searchText;
        set
        {
            if (SetProperty(ref _searchText, value ?? "")) ApplySearch();
        }
    }

    public ObservableCollection<FeedbackItem> Items { get; } = [];

    /// <summary>Le chargement du jeu en cours (lancé par le sélecteur). Exposé pour les tests : <see cref="RunAsync"/> n'est pas awaitable de l'extérieur.</summary>
    internal Task GameLoad { get; private set; } = Task.CompletedTask;

    /// <summary>Le chargement de la demande en cours (lancé par la sélection). Exposé pour les tests.</summary>
    internal Task DetailLoad { get; private set; } = Task.CompletedTask;

    public FeedbackItem? SelectedItem
    {
        get => _selectedItem;
        set
        {
            if (value is null || ReferenceEquals(value, _selectedItem)) return;
            if (IsBusy || !ConfirmDiscard()) { OnPropertyChanged(); return; }
            _selectedItem = value;
            OnPropertyChanged();
            DetailLoad = LoadDetailAsync(value);
        }
    }

    public FeedbackDetailView? Detail
    {
        get => _detail;
        private set
        {
            if (!SetProperty(ref _detail, value)) return;
            OnPropertyChanged(nameof(HasDetail));
            OnPropertyChanged(nameof(ShowNoSelection));
            // Any new or cleared detail resets the conflict flag, so a 409 only blocks saving the
            // draft that received it.
            HasConflict = false; // un seul verdict de conflit par demande chargée
            RaiseCommands();
        }
    }

    public bool HasDetail => _detail is not null;

    /// <summary>Liste non vide, rien sélectionné (vue scindée) : invite à ouvrir une demande.</summary>
    public bool ShowNoSelection => _detail is null && Items.Count > 0;

    public bool HasItems => Items.Count > 0;

    /// <summary>Vue scindée : liste à gauche, détail à droite, dès que la liste n'est pas vide.</summary>
    public override bool HasSplitLayout => HasItems;

    /// <summary>Texte de liste vide pour le jeu choisi : rien ne correspond à la recherche ou aux filtres.</summary>
    public string? EmptyText => _selectedGame is not null && !IsBusy && Items.Count <= 0
        ? (_loaded.Count > 0 ? "Aucune demande ne correspond à la recherche." : "Aucune demande pour ces filtres.")
        : null;

    public string CountText => _selectedGame is null
        ? ""
        : FeedbackGameTile.Plural(_total, "demande", "demandes") + (_loaded.Count < _total ? $" · {_loaded.Count} chargées" : "");

    public bool CanLoadMore => _nextCursor is not null;

    public string? StatusMessage
    {
        get => _statusMessage;
        private set { if (SetProperty(ref _statusMessage, value)) OnPropertyChanged(nameof(HasStatus)); }
    }

    public bool HasStatus => !string.IsNullOrEmpty(_statusMessage);

    /// <summary>Le brouillon affiché a été refusé (409) : recharger au lieu d'enregistrer encore.</summary>
    public bool HasConflict
    {
        get => _hasConflict;
        private set { if (SetProperty(ref _hasConflict, value)) SaveCommand.RaiseCanExecuteChanged(); }
    }

    public bool IsEditable => !IsBusy;

    public AsyncRelayCommand ReloadCommand { get; }

    public AsyncRelayCommand LoadMoreCommand { get; }

    public AsyncRelayCommand SaveCommand { get; }

    public AsyncRelayCommand DeleteCommand { get; }

    protected override void OnBusyChanged()
    {
        OnPropertyChanged(nameof(IsEditable));
        OnPropertyChanged(nameof(IsGameSwitchEnabled));
        OnPropertyChanged(nameof(EmptyText));
        RaiseCommands();
    }

    private void RaiseCommands()
    {
        ReloadCommand.RaiseCanExecuteChanged();
        LoadMoreCommand.RaiseCanExecuteChanged();
        SaveCommand.RaiseCanExecuteChanged();
        DeleteCommand.RaiseCanExecuteChanged();
    }

    protected override async Task OnActivatedAsync(bool firstTime)
    {
        if (firstTime)
        {
            // Kinds are loaded first so that the first page's items take their form from the
            // published version.
            await LoadKindsAsync();
            await LoadAsync();
        }
    }

    // -- chargement ------------------------------------------------------------------------

    /// <summary>Recharge le jeu choisi (compteurs + première page des demandes). Vide tant qu'aucun jeu n'est choisi.</summary>
    public Task LoadAsync() => RunAsync(async () =>
    {
        // The counter is bumped before any await so that a later game, kind or status change, or a
        // reload, makes this run stale; the check after the page request then drops the result
        // instead of mixing two games' lists.
        var version = ++_loadVersion; // un changement de jeu dans l'intervalle abandonne ce chargement
        var overview = await Context.Session.GetFeedbackOverviewAsync();
        ApplyOverview(overview);
        if (_selectedGame?.Value is not { } gameId) return;
        var page = await Context.Session.GetFeedbackPageAsync(gameId, _kind.Value, _status.Value, null, PageSize);
        // The overview is still applied from a stale run, since counts for every tile are
        // game-independent; only the page is discarded.
        if (version != _loadVersion) return;
        ClearList();
        AddPage(page);
    });

    private async Task ReloadAsync()
    {
        // Confirmation happens before the load because LoadAsync clears the detail; without it a
        // modified draft would be lost silently.
        if (!ConfirmDiscard()) return;
        // The id is kept because the reload replaces every item object; the matching new item is
        // reselected by id and its detail reloaded.
        var selectedId = _selectedItem?.Id;
        StatusMessage = null;
        await LoadAsync();
        if (selectedId is not null)
        {
            var match = Items.FirstOrDefault(i => i.Id == selectedId);
            if (match is not null)
            {
                // The backing field is set directly so the SelectedItem setter's discard prompt
                // and its own detail load are not triggered a second time.
                _selectedItem = match;
                OnPropertyChanged(nameof(SelectedItem));
                await LoadDetailAsync(match);
            }
        }
    }

    private Task LoadMoreAsync() => RunAsync(async () =>
    {
        if (_selectedGame?.Value is not { } gameId || _nextCursor is null) return;
        // The version is read, not bumped: a load more never cancels a full reload, but a reload
        // started meanwhile makes this page stale, and appending it would pair an old cursor's
        // items with the new list.
        var version = _loadVersion;
        var page = await Context.Session.GetFeedbackPageAsync(gameId, _kind.Value, _status.Value, _nextCursor, PageSize);
        if (version != _loadVersion) return;
        AddPage(page);
    });

    /// <summary>La demande complète, puis ses images une à une au retour.</summary>
    private Task LoadDetailAsync(FeedbackItem item) => RunAsync(async () =>
    {
        if (_selectedGame?.Value is not { } gameId) return;
        var detail = await Context.Session.GetFeedbackAsync(gameId, item.Id);
        // Selection is compared by reference because the list is rebuilt on every load, so an item
        // with the same id from an older page is not the current selection.
        if (!ReferenceEquals(item, _selectedItem)) return; // changement de sélection pendant le chargement
        item.Summary = detail.Summary;
        var view = NewDetail(detail);
        Detail = view;
        await LoadAttachmentsAsync(gameId, view);
    });

    private async Task LoadAttachmentsAsync(string gameId, FeedbackDetailView view)
    {
        foreach (var attachment in view.Attachments)
        {
            // Checked before each image, not once: saving or selecting another request replaces
            // the detail view, and images for the old view must stop being fetched.
            if (!ReferenceEquals(view, _detail)) return; // demande changée en cours de route
            try
            {
                var image = await Context.Session.GetFeedbackAttachmentAsync(gameId, view.Id, attachment.Info.Index);
                attachment.Load(image);
            }
            catch (ApiException ex) when (!ApiErrorText.IsSessionLost(ex))
            {
                attachment.Fail(ApiErrorText.Describe(ex, false));
            }
        }
    }

    private FeedbackDetailView NewDetail(FeedbackDetail detail)
        => new(detail, CanManage, () => SaveCommand.RaiseCanExecuteChanged(),
            reference => Context.Dialogs.CopyToClipboard(reference));

    private void ApplyOverview(FeedbackOverview overview)
    {
        _overview = overview;
        foreach (var (gameId, tile) in _tiles)
            tile.Apply(overview.Games.FirstOrDefault(g => string.Equals(g.GameId, gameId, StringComparison.OrdinalIgnoreCase)));
        foreach (var name in new[] { nameof(ShowDisabled), nameof(ShowStorageFull), nameof(RetentionText) })
            OnPropertyChanged(name);
    }

    private void ClearList()
    {
        _loaded.Clear();
        _nextCursor = null;
        _total = 0;
        _selectedItem = null;
        OnPropertyChanged(nameof(SelectedItem));
        // Clearing Detail also resets the conflict flag and raises command state through its
        // setter.
        Detail = null;
        // ApplySearch rebuilds the visible list and refreshes the count and empty-state texts from
        // the emptied buffer.
        ApplySearch();
    }

    private void AddPage(FeedbackPage page)
    {
        // Each summary gets its form here, from the published version when known, otherwise from
        // the shipped catalogue.
        _loaded.AddRange(page.Items.Select(s => new FeedbackItem(s) { Form = FormOf(s.Kind) }));
        _nextCursor = page.NextCursor;
        _total = page.Total;
        ApplySearch();
    }

    private void ApplySearch()
    {
        // Search filters only the pages already loaded; items not yet fetched never appear until
        // Load more brings them in.
        Items.Clear();
        foreach (var item in _loaded.Where(i => i.Matches(_searchText)))
            Items.Add(item);
        foreach (var name in new[] { nameof(HasItems), nameof(HasSplitLayout), nameof(EmptyText), nameof(CountText), nameof(CanLoadMore), nameof(ShowNoSelection) })
            OnPropertyChanged(name);
        LoadMoreCommand.RaiseCanExecuteChanged();
    }

    // -- édition -----------------------------------------------------------------------------

    private Task SaveAsync() => RunAsync(async () =>
    {
        if (_selectedGame?.Value is not { } gameId || _detail is not { } detail) return;
        StatusMessage = null;
        // Aligné sur la validation du serveur : note interne multiligne, ≤ 500 caractères.
        if (FeedbackRules.CleanMultiline(detail.Note, 500, out var noteError) is null && noteError is not null)
        {
            ErrorMessage = $"Note interne : {noteError}";
            return;
        }
        try
        {
            var saved = await Context.Session.UpdateFeedbackAsync(
                gameId, detail.Id, detail.Revision, detail.Status.Value, detail.NoteToSend);
            // The saved summary is pushed into the loaded item so the list row shows the new
            // status without a reload.
            var match = _loaded.FirstOrDefault(i => i.Id == saved.Summary.Id);
            if (match is not null) match.Summary = saved.Summary;
            Detail = NewDetail(saved);
            // The detail is rebuilt from the saved response, which carries the new revision for
            // the next save, so its images are fetched again.
            await LoadAttachmentsAsync(gameId, _detail!);
            StatusMessage = $"Demande {saved.Summary.Reference} enregistrée : {FeedbackStatuses.Label(saved.Summary.Status)}.";
            await RefreshCountsAsync();
        }
        catch (ApiException ex) when (ex.Code == "revision_conflict")
        {
            HasConflict = true;
            // The flag is set before rethrowing so the save button stays disabled while the error
            // is still shown by the runner; only loading a new detail clears it.
            throw;
        }
    });

    private async Task DeleteAsync()
    {
        if (_detail is not { } detail || _selectedGame?.Value is not { } gameId) return;
        if (!Context.Dialogs.Confirm(
                "Supprimer la demande ?",
                $"La demande {detail.Reference} (« {detail.Title} ») sera supprimée définitivement du serveur. Cette action est inscrite au journal d'audit.",
                "Supprimer",
                "Annuler",
                true))
            return;
        await RunAsync(async () =>
        {
            await Context.Session.DeleteFeedbackAsync(gameId, detail.Id);
            // The item is removed by id after the server call succeeds; if the call fails the
            // runner surfaces the error and the list stays untouched.
            _loaded.RemoveAll(i => i.Id == detail.Id);
            // The total is lowered locally without going below zero, so the count text stays
            // consistent until the next full load.
            _total = Math.Max(0, _total - 1);
            _selectedItem = null;
            OnPropertyChanged(nameof(SelectedItem));
            Detail = null;
            ApplySearch();
            StatusMessage = $"Demande {detail.Reference} supprimée.";
            await RefreshCountsAsync();
        });
    }

    private async Task RefreshCountsAsync()
    {
        try
        {
            var overview = await Context.Session.GetFeedbackOverviewAsync();
            ApplyOverview(overview);
        }
        catch (ApiException)
        {
            // compteurs périmés sans gravité
        }
    }

    /// <summary>Le brouillon affiché a-t-il des changements non enregistrés ? Propose l'abandon.</summary>
    private bool ConfirmDiscard()
        => _detail is not { HasChanges: true }
           || Context.Dialogs.Confirm(
               "Abandonner les modifications ?",
               "Le statut ou la note interne de la demande affichée n'ont pas été enregistrés : ils seront perdus.",
               "Abandonner",
               "Annuler",
               false);
}
