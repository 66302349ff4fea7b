using System.Collections.ObjectModel;
using GameLauncher.Contracts.Changelog;
using GameLauncher.Mvvm;

namespace GameLauncher.Modules.Admin.Changelog;

// Panneau « notes de version » de l'administration.
//
// Lit et écrit les notes de chaque version publiée du jeu choisi via l'API
// d'administration.
//
// Quand le panneau est ouvert, une autre copie de l'administration peut publier
// sur ce même jeu : les notes affichées peuvent alors être périmées, ce qui se
// voit à l'enregistrement (conflit). Le rechargement repart du serveur.
public sealed class ChangelogPanelViewModel : AdminPanelViewModel
{
    public const string PanelId = "changelog.notes";
    private ChangelogState? _state;
    private VersionEditor? _selectedVersion;
    private bool _hasChanges;
    private bool _hasConflict;
    private string? _statusMessage;
    private int _skippedVersions;

    public ChangelogPanelViewModel(IAdminContext context) : base(context)
    {
        GameChoices = GameLauncher.Modules.Admin.ViewModels.GameTile.Choices(context);
        _selectedGame = GameLauncher.Modules.Admin.ViewModels.GameTile.Initial(GameChoices);
        GameTiles = GameLauncher.Modules.Admin.ViewModels.GameTile.For(context, GameChoices,
            choice => SelectedGame = choice);

        // Save stays disabled while a revision conflict is flagged; only a reload clears it,
        // because Apply resets HasConflict to false.
        SaveCommand = new AsyncRelayCommand(ScrollingToTop(SaveAsync), () => !IsBusy && HasChanges && !HasConflict && _state != null);
        ReloadCommand = new AsyncRelayCommand(ScrollingToTop(ReloadAsync), () => !IsBusy && _selectedGame != null);
    }

    public IReadOnlyList<Catalog.Choice> GameChoices { get; }
    public bool HasSeveralGames => GameChoices.Count > 1;
    public IReadOnlyList<GameLauncher.Modules.Admin.ViewModels.GameTile> GameTiles { get; }

    // Tâche de chargement du jeu choisi : surtout utile aux tests, afin
    // d'attendre la fin du chargement.
    internal Task GameLoad { get; private set; } = Task.CompletedTask;

    // Vrai une fois un jeu choisi (la page des notes ne s'affiche alors qu'après
    // que l'administrateur ait choisi un jeu).
    public bool HasSelectedGame => _selectedGame != null;

    // Le sélecteur de jeu du centre (avant de choisir un jeu) n'a pas lieu d'être
    // affiché dans la barre d'actions : il est remplacé par un bouton « changer
    // de jeu » une fois un jeu choisi.
    public bool ShowGamePicker => _selectedGame == null;
    public bool ShowGameSwitcher => HasSeveralGames && _selectedGame != null;
    public bool IsGameSwitchEnabled => !IsBusy;

    public string GamePickerText => GameChoices.Count == 0
        ? "Aucun jeu n'est déclaré dans launcher.json."
        : "Choisissez le jeu dont vous voulez modifier les notes de version.";

    // Un administrateur choisit d'abord le jeu dont il édite les notes (centre
    // vide). Tant qu'aucun jeu n'est retenu, rien d'autre n'est chargé.
    private GameLauncher.Modules.Admin.Catalog.Choice? _selectedGame;

    public GameLauncher.Modules.Admin.Catalog.Choice? SelectedGame
    {
        get => _selectedGame;
        set
        {
            // Null is ignored so that a cleared selection in the picker never unloads the current
            // game; reselecting the same game triggers no reload.
            if (value == null || Equals(value, _selectedGame))
            {
                return;
            }
            // While a load or save is running, the change is refused, and the notification makes
            // the bound selector snap back to the game still shown.
            if (IsBusy)
            {
                OnPropertyChanged();
                return;
            }
            if (HasChanges && !Context.Dialogs.Confirm("Abandonner les modifications ?",
                    "Les notes modifiées de ce jeu n'ont pas été enregistrées : elles seront perdues.",
                    "Abandonner et changer de jeu", "Annuler", false))
            {
                // When the administrator cancels, the old value is re-announced so the selector
                // shows the kept game again.
                OnPropertyChanged();
                return;
            }
            _selectedGame = value;
            OnPropertyChanged();
            foreach (var name in new[] { nameof(HasSelectedGame), nameof(ShowGamePicker), nameof(ShowGameSwitcher) })
            {
                OnPropertyChanged(name);
            }
            ReloadCommand.RaiseCanExecuteChanged();
            ErrorMessage = null;
            // The old game's versions are cleared before the new load starts, so the page never
            // shows the previous game's notes under the new name.
            Clear();
            // The task is kept so that tests can await the load started by the setter.
            GameLoad = LoadAsync();
        }
    }
    public ObservableCollection<VersionEditor> Versions { get; } = new();

    public VersionEditor? SelectedVersion
    {
        get => _selectedVersion;
        // Null is dropped, so a list that loses its selection while it is rebuilt keeps the
        // version being edited.
        set { if (value != null) { SetProperty(ref _selectedVersion, value); } }
    }

    public bool HasVersions => Versions.Count > 0;

    public override bool HasSplitLayout => HasVersions;

    public bool ShowNoVersions => _state != null && Versions.Count == 0;

    public string ManifestText
    {
        get
        {
            if (_state == null)
            {
                return "";
            }
            // Example: 3 entries, one of them skipped, gives "3 versions" with "(1 non modifiable
            // en ligne ...)" appended. Count = 1 gives the singular.
            var text = $"Version publiée : {_state.ManifestVersion} · {Versions.Count} version{(Versions.Count > 1 ? "s" : "")} avec des notes";
            return _skippedVersions > 0
                ? text + $" ({_skippedVersions} non modifiable{(_skippedVersions > 1 ? "s" : "")} en ligne : numéro avec caractères spéciaux ou en double)"
                : text;
        }
    }

    public bool HasChanges
    {
        get => _hasChanges;
        private set { if (SetProperty(ref _hasChanges, value)) { SaveCommand.RaiseCanExecuteChanged(); } }
    }

    public bool HasConflict
    {
        get => _hasConflict;
        private set { if (SetProperty(ref _hasConflict, value)) { SaveCommand.RaiseCanExecuteChanged(); } }
    }

    public string? StatusMessage
    {
        get => _statusMessage;
        private set { if (SetProperty(ref _statusMessage, value)) { OnPropertyChanged(nameof(HasStatus)); } }
    }

    public bool HasStatus => !string.IsNullOrEmpty(StatusMessage);

    public bool IsEditable => !IsBusy;

    public AsyncRelayCommand SaveCommand { get; }
    public AsyncRelayCommand ReloadCommand { get; }

    protected override void OnBusyChanged()
    {
        OnPropertyChanged(nameof(IsEditable));
        OnPropertyChanged(nameof(IsGameSwitchEnabled));
        SaveCommand.RaiseCanExecuteChanged();
        ReloadCommand.RaiseCanExecuteChanged();
    }

    protected override Task OnActivatedAsync(bool firstTime)
        => firstTime ? LoadAsync() : Task.CompletedTask;

    public Task LoadAsync() => RunAsync(async () =>
    {
        // The game id is captured before the await so that a switch made during the request can be
        // detected.
        var gameId = _selectedGame?.Value;
        if (gameId == null)
        {
            return;
        }
        var state = await Context.Session.GetChangelogAsync(gameId);
        // Rien n'est retenu si l'administrateur est passé à un autre jeu entre-temps.
        if (!string.Equals(_selectedGame?.Value, gameId, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }
        Apply(state);
        StatusMessage = null;
    });

    private async Task ReloadAsync()
    {
        if (HasChanges && !Context.Dialogs.Confirm("Abandonner les modifications ?",
                "Les notes non enregistrées seront perdues : la page affichera celles du manifest publié.",
                "Abandonner et recharger", "Annuler", false))
        {
            return;
        }
        await LoadAsync();
    }

    private void Apply(ChangelogState state)
    {
        // The selected version number is remembered so that the same version stays selected after
        // a reload or save, when it is still present.
        var selected = _selectedVersion?.Version;
        _state = state;
        HasConflict = false;
        Versions.Clear();

        // Seules les versions dont le numéro est modifiable en ligne sont
        // proposées. Les versions en double sont aussi écartées : une seule
        // entrée est retenue.
        var usable = state.Entries
            .Where(e => ChangelogLimits.IsEditableVersion(e.Version))
            .DistinctBy(e => e.Version, StringComparer.Ordinal)
            .ToList();
        // This counts entries dropped both for non-editable numbers and as duplicates. Example: 5
        // entries, one with special characters and one repeated, gives 2.
        _skippedVersions = state.Entries.Count - usable.Count;

        foreach (var entry in usable)
        {
            Versions.Add(new VersionEditor(entry, Confirm, RefreshChanges));
        }

        // If the previously selected version is gone, the first version is selected; with no
        // versions, nothing is.
        _selectedVersion = Versions.FirstOrDefault(v => v.Version == selected) ?? Versions.FirstOrDefault();
        foreach (var name in new[] { nameof(SelectedVersion), nameof(HasVersions), nameof(HasSplitLayout), nameof(ShowNoVersions), nameof(ManifestText) })
        {
            OnPropertyChanged(name);
        }
        RefreshChanges();
    }

    private Task SaveAsync() => RunAsync(async () =>
    {
        if (_state == null)
        {
            return;
        }
        var gameId = _selectedGame?.Value;
        if (gameId == null)
        {
            return;
        }
        // The dirty list is taken once, so the checks and the saves cover the same versions.
        var dirty = Versions.Where(v => v.IsDirty).ToList();
        // Every dirty version is checked before anything is sent. One failing version stops the
        // whole save, so nothing is partly sent because of a size or limit error.
        foreach (var version in dirty)
        {
            var entry = version.ToEntry();
            var errors = version.LimitErrors;
            if (errors.Count > 0)
            {
                // The faulty version is selected so the administrator lands on the notes that need
                // fixing.
                SelectedVersion = version;
                Context.Dialogs.ShowMessage("Notes de la version " + version.Version + " à corriger",
                    string.Join("\n", errors.Take(12)), ModuleMessageKind.Warning);
                return;
            }
            // Limite de taille en octets de la requête : au plus 60 Ko par version.
            var bytes = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(
                new ChangelogUpdateRequest { BaseSha256 = _state.ManifestSha256, Entry = entry },
                GameLauncher.Contracts.ApiJson.Options).Length;
            // 60 × 1024 = 61,440 bytes. The dialog rounds down, so 61,500 bytes shows as "60 Ko",
            // over the limit.
            if (bytes > 60 * 1024)
            {
                SelectedVersion = version;
                Context.Dialogs.ShowMessage("Notes trop longues pour l'édition en ligne",
                    $"Les notes de la version {version.Version} font {bytes / 1024} Ko (au plus {60} Ko par version). " +
                    "Raccourcissez-les, ou modifiez notes.txt puis republiez la version.",
                    ModuleMessageKind.Warning);
                return;
            }
        }
        var saved = new List<string>();
        try
        {
            // Une requête par version modifiée ; chaque enregistrement part de
            // l'empreinte du manifest renvoyée par le précédent, ce qui permet de
            // modifier plusieurs versions d'un coup.
            foreach (var version in dirty)
            {
                // Each response replaces _state, so the next request carries the new manifest
                // hash. Saving without it would trigger a conflict on this session's own previous
                // write.
                _state = await Context.Session.SaveChangelogEntryAsync(gameId, version.ToEntry(), _state.ManifestSha256);
                var stored = _state.Entries.FirstOrDefault(e => e.Version == version.Version);
                if (stored != null)
                {
                    // The editor is reloaded from what the server stored, so its dirty flag is
                    // reset against the saved text.
                    version.Load(stored);
                }
                saved.Add(version.Version);
            }
            StatusMessage = "Notes enregistrées (" + string.Join(", ", saved) + "). Les launchers les afficheront à leur prochaine recherche de mise à jour.";
            GameLauncher.Core.Utils.Log.Info($"Administration : notes de version modifiées ({gameId} {string.Join(", ", saved)}).");
        }
        catch (GameLauncher.ApiClient.ApiException ex) when (ex.Status == 409 && ex.Code == "revision_conflict")
        {
            HasConflict = true;
            // Versions saved before the conflict are on the server and are reported; the remaining
            // ones stay dirty.
            if (saved.Count > 0)
            {
                StatusMessage = "Notes enregistrées : " + string.Join(", ", saved) + ".";
            }
            Context.Dialogs.ShowMessage("Manifest modifié entre-temps",
                "Le manifest du jeu a changé sur le serveur (nouvelle version publiée ou autre administrateur). " +
                "Rechargez la page pour partir de la version publiée (les modifications non enregistrées seront perdues : notez-les si besoin).",
                ModuleMessageKind.Warning);
        }
    });

    // Liste remise à zéro au changement de jeu (sinon, la page affichait
    // d'abord l'ancien jeu).
    private void Clear()
    {
        _state = null;
        HasConflict = false;
        StatusMessage = null;
        Versions.Clear();
        _selectedVersion = null;
        _skippedVersions = 0;
        foreach (var name in new[] { nameof(SelectedVersion), nameof(HasVersions), nameof(HasSplitLayout), nameof(ShowNoVersions), nameof(ManifestText) })
        {
            OnPropertyChanged(name);
        }
        RefreshChanges();
        SaveCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Called by each editor whenever it changes, and after any list rebuild.
    /// </summary>
    private void RefreshChanges() => HasChanges = Versions.Any(v => v.IsDirty);

    /// <summary>
    /// The dialog is built with its last argument set to true, unlike the discard prompts above,
    /// which pass false.
    /// </summary>
    private bool Confirm(string title, string message)
        => Context.Dialogs.Confirm(title, message, "Retirer", "Annuler", true);
}
