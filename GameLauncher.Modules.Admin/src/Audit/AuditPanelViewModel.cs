using System.Globalization;
using System.Text;
using GameLauncher.Contracts.Dtos;
using GameLauncher.Modules.Admin.Catalog;
using GameLauncher.Mvvm;

namespace GameLauncher.Modules.Admin.Audit;

/// <summary>
/// Journal d'audit du serveur : qui a fait quoi, quand, et avec quel résultat. Le client ne
/// fait que le lire.
/// </summary>
/// <remarks>
/// Le journal est lu par pages, des entrées les plus récentes aux plus anciennes (au plus
/// <see cref="MaxLoaded"/> entrées). Les filtres s'appliquent ensuite localement :
/// recherche, catégorie, résultat et période.
/// </remarks>
public sealed partial class AuditPanelViewModel : AdminPanelViewModel
{
    public const string PanelId = "audit.read";

    public AuditPanelViewModel(IAdminContext context) : base(context)
    {
        Categories =
        [
            new Choice(null, "Toutes les actions"),
            new Choice("auth.", "Connexions"),
            new Choice("admins.", "Administrateurs"),
            new Choice("cli.", "Outil du VPS (ligne de commande)"),
            new Choice("catalog.", "Informations des jeux"),
            new Choice("changelog.", "Notes de version"),
            new Choice("release.", "Publications"),
            new Choice("files.", "Fichiers du serveur"),
            new Choice("keyring.", "Signature (trousseau)"),
            new Choice("feedback.", "Demandes des joueurs"),
            new Choice("maintenance.", "Mode maintenance"),
            new Choice("audit.", "Journal d'audit (consultations, exports, purges)"),
            new Choice("security", "Refus de sécurité"),
        ];
        Results =
        [
            new Choice(null, "Tous les résultats"),
            new Choice("ok", "Réussis"),
            new Choice("denied", "Refusés"),
        ];

        Periods =
        [
            new Choice(null, "Toutes les dates"),
            new Choice(PeriodToday, "Aujourd'hui"),
            new Choice(PeriodWeek, "7 derniers jours"),
            new Choice(PeriodMonth, "30 derniers jours"),
            new Choice(PeriodThisMonth, "Ce mois-ci"),
            new Choice(PeriodLastMonth, "Mois précédent"),
            new Choice(PeriodCustom, "Dates choisies"),
        ];

        // These defaults are the "all" choices, each with a null Value, which HasFilters treats as
        // no filter.
        _category = Categories[0];
        _result = Results[0];
        _period = Periods[0];

        RefreshCommand = new AsyncRelayCommand(ScrollingToTop(() => RunAsync(() => LoadAsync(reset: true))), () => !IsBusy);
        LoadMoreCommand = new AsyncRelayCommand(() => RunAsync(() => LoadAsync(reset: false)), () => !IsBusy && CanLoadMore);
        ClearFiltersCommand = new RelayCommand(ClearFilters, () => HasFilters);
        ExportCommand = new AsyncRelayCommand(ExportAsync, () => !IsBusy && _entries.Count > 0);
    }

    public IReadOnlyList<Choice> Categories { get; }
    public IReadOnlyList<Choice> Results { get; }
    public IReadOnlyList<Choice> Periods { get; }

    /// <summary>
    /// Raccourcis de période. « Aujourd'hui », « 7 derniers jours », « 30 derniers jours »,
    /// « Ce mois-ci » et « Mois précédent » reposent sur la date du jour ; « Toutes les
    /// dates » veut dire « pas de filtre de date ». « Dates choisies » laisse les champs de
    /// dates tels quels et ne change pas ce qui est filtré.
    /// </summary>
    public Choice Period
    {
        get => _period;
        set
        {
            // A null value, or re-selecting the current shortcut, leaves the date fields
            // untouched.
            if (value is null || !SetProperty(ref _period, value)) return;
            if (value.Value == PeriodCustom) return;

            var today = Today().Date;
            var (from, to) = value.Value switch
            {
                PeriodToday => ((DateTime?)today, (DateTime?)today),
                PeriodWeek => (today.AddDays(-6), today),
                PeriodMonth => (today.AddDays(-29), today),
                PeriodThisMonth => (new DateTime(today.Year, today.Month, 1), today),
                PeriodLastMonth => (new DateTime(today.Year, today.Month, 1).AddMonths(-1), new DateTime(today.Year, today.Month, 1).AddDays(-1)),
                _ => (null, null),
            };

            // This flag stops the FromText/ToText setters from calling OnDateEdited. Without it,
            // the shortcut would switch itself to "custom" and the period would be applied three
            // times.
            _settingPeriod = true;
            FromText = from?.ToString(DateFormat, CultureInfo.InvariantCulture) ?? "";
            ToText = to?.ToString(DateFormat, CultureInfo.InvariantCulture) ?? "";
            _settingPeriod = false;
            ApplyPeriod();
        }
    }

    public string FromText
    {
        get => _fromText;
        // Null is stored as an empty string. Programmatic writes from the Period setter skip
        // OnDateEdited.
        set { if (SetProperty(ref _fromText, value ?? "") && !_settingPeriod) OnDateEdited(); }
    }

    public string ToText
    {
        get => _toText;
        set { if (SetProperty(ref _toText, value ?? "") && !_settingPeriod) OnDateEdited(); }
    }

    public string? DateError
    {
        get => _dateError;
        private set
        {
            if (SetProperty(ref _dateError, value))
                OnPropertyChanged(nameof(HasDateError));
        }
    }

    public bool HasDateError => !string.IsNullOrEmpty(DateError);

    /// <summary>
    /// Toute saisie d'un champ de date repasse le raccourci sur « Dates choisies »,
    /// avant de rejouer le filtre.
    /// </summary>
    private void OnDateEdited()
    {
        if (_period.Value != PeriodCustom)
        {
            // The backing field is assigned directly. Going through the Period setter would
            // rewrite the date fields that the user is typing in.
            _period = Periods.First(p => p.Value == PeriodCustom);
            OnPropertyChanged(nameof(Period));
        }
        ApplyPeriod();
    }

    /// <summary>
    /// Interprète les champs de dates (format jj/mm/aaaa) et rejoue le filtre. Un champ
    /// vide ne borne rien ; les deux dates sont incluses, le jour de fin se réfère à
    /// l'heure locale. Une date illisible affiche un message et ne touche pas au filtre.
    /// </summary>
    private void ApplyPeriod()
    {
        if (!TryParseDate(_fromText, out var from) || !TryParseDate(_toText, out var to))
        {
            DateError = "Date attendue au format jj/mm/aaaa (ex. 07/11/2026).";
            return;
        }
        if (from is { } f && to is { } t && f > t)
        {
            DateError = "La date de début est postérieure à la date de fin.";
            return;
        }
        DateError = null;
        // When the parsed bounds are unchanged, for example after reformatting 7/11/2026 as
        // 07/11/2026, nothing is refiltered or reloaded.
        if (from == _from && to == _to) return;

        _from = from;
        _to = to;
        OnPropertyChanged(nameof(HasPeriod));
        OnPropertyChanged(nameof(HasFilters));
        ClearFiltersCommand.RaiseCanExecuteChanged();
        ApplyFilters();
        // A single pending flag is kept, so several edits during one load produce only one reload,
        // using the latest dates.
        if (IsBusy)
        {
            // Un chargement est déjà en cours : on le relance une fois terminé, avec les
            // dates à jour, plutôt que de superposer deux lectures du journal.
            _periodReloadPending = true;
        }
        else if (_hasLoaded)
        {
            // Before the first load, nothing is reloaded; activation will load with the current
            // dates.
            PeriodReload = RunAsync(() => LoadAsync(reset: true));
        }
    }

    /// <summary>Accepte jj/mm/aaaa et j/m/aaaa ; une année antérieure à 2000 est refusée.</summary>
    private static bool TryParseDate(string text, out DateTime? date)
    {
        date = null;
        // An empty or blank field is valid and means no bound, so date stays null.
        if (string.IsNullOrWhiteSpace(text)) return true;
        if (!DateTime.TryParseExact(text.Trim(), [DateFormat, "d/M/yyyy"], CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var parsed) || parsed.Year < 2000)
            return false;
        // Only the day is kept, which makes comparisons against other dates day-based.
        date = parsed.Date;
        return true;
    }

    /// <summary>
    /// Le journal se lit à rebours : on ne demande au serveur que ce qui est à portée de
    /// main, les pages suivantes s'arrêtent dès qu'une entrée trop ancienne apparaît.
    /// </summary>
    DateTimeOffset? Before => _to is { } to ? new DateTimeOffset(to.AddDays(1), TimeZoneInfo.Local.GetUtcOffset(to.AddDays(1))) : null;
    /// <summary>
    /// This is an inclusive lower bound: local midnight at the start of _from.
    /// </summary>
    DateTimeOffset? After => _from is { } from ? new DateTimeOffset(from, TimeZoneInfo.Local.GetUtcOffset(from)) : null;

    /// <summary>
    /// Entrées réellement affichées (au plus <see cref="MaxDisplayed"/>) parmi les
    /// <see cref="_filtered"/> ; <see cref="TruncatedText"/> signale la différence.
    /// </summary>
    public IReadOnlyList<AuditItem> Entries
    {
        get => _entries;
        private set
        {
            if (!SetProperty(ref _entries, value)) return;
            OnPropertyChanged(nameof(HasEntries));
            OnPropertyChanged(nameof(EmptyText));
            OnPropertyChanged(nameof(TruncatedText));
            OnPropertyChanged(nameof(IsTruncated));
            ExportCommand.RaiseCanExecuteChanged();
        }
    }

    public bool HasEntries => _entries.Count > 0;

    public bool IsTruncated => _filtered.Count > _entries.Count;

    public string TruncatedText => IsTruncated
        ? $"Seules les {MaxDisplayed} premières entrées sont affichées : affinez la recherche, ou exportez les {_filtered.Count} entrées filtrées."
        : "";

    /// <summary>
    /// An empty list has two cases: the journal itself is empty, or only the filters exclude
    /// everything. Older entries are suggested only while more can be loaded.
    /// </summary>
    public string EmptyText => _hasLoaded && !HasEntries
        ? _loaded.Count == 0
            ? "Le journal est vide."
            : "Aucune entrée chargée ne correspond aux filtres"
              + (CanLoadMore ? " : chargez des entrées plus anciennes." : ".")
        : "";

    public string SearchText
    {
        get => _searchText;
        set { if (SetProperty(ref _searchText, value ?? "")) ApplyFilters(); }
    }

    public Choice Category
    {
        get => _category;
        set { if (value is not null && SetProperty(ref _category, value)) ApplyFilters(); }
    }

    public Choice Result
    {
        get => _result;
        set { if (value is not null && SetProperty(ref _result, value)) ApplyFilters(); }
    }

    public bool HasFilters => _searchText.Length > 0 || _category.Value is not null || _result.Value is not null || HasPeriod;

    public string SummaryText
    {
        get
        {
            if (_loaded.Count == 0) return "";
            // _loaded is ordered newest first, so the last entry is the oldest one loaded.
            var oldest = _loaded[^1].Timestamp.ToLocalTime().ToString("dd/MM/yyyy 'à' HH:mm", CultureInfo.InvariantCulture);
            var count = HasFilters
                ? $"{_filtered.Count} entrée(s) sur {_loaded.Count} chargée(s)"
                : $"{_loaded.Count} entrée(s) chargée(s)";
            var until = _to is { } to ? " jusqu'au " + to.ToString(DateFormat, CultureInfo.InvariantCulture) : "";
            // A null cursor means the last page reached the start of the journal.
            var end = _nextCursor is null
                ? " (début du journal)."
                : _loaded.Count >= MaxLoaded
                    ? $". Limite de {MaxLoaded} entrées atteinte : les plus anciennes restent dans les fichiers du journal sur le VPS."
                    : ".";
            return count + until + ", depuis le " + oldest + end;
        }
    }

    /// <summary>
    /// Paging stops at the start of the journal or once MaxLoaded entries are held.
    /// </summary>
    public bool CanLoadMore => _nextCursor is not null && _loaded.Count < MaxLoaded;

    /// <summary>Taille des pages demandées au serveur.</summary>
    public const int PageSize = 200;

    /// <summary>Plafond du chargement : au-delà, les pages plus anciennes ne se demandent plus.</summary>
    public const int MaxLoaded = 5000;

    /// <summary>
    /// Plafond d'affichage : la synthèse et l'export portent sur toutes les
    /// <see cref="_filtered"/> ; la liste n'en montre que le haut.
    /// </summary>
    public const int MaxDisplayed = 500;

    private string? _nextCursor;
    private readonly List<AuditEntry> _loaded = [];
    private IReadOnlyList<AuditItem> _filtered = [];
    private IReadOnlyList<AuditItem> _entries = [];
    private string _searchText = "";
    private Choice _category;
    private Choice _result;
    private string? _lastRefresh;
    private bool _hasLoaded;

    private const string PeriodToday = "today";
    private const string PeriodWeek = "7d";
    private const string PeriodMonth = "30d";
    private const string PeriodThisMonth = "this-month";
    private const string PeriodLastMonth = "last-month";
    private const string PeriodCustom = "custom";
    private const string DateFormat = "dd/MM/yyyy";

    private string _fromText = "";
    private string _toText = "";
    private Choice _period;
    private DateTime? _from;
    private DateTime? _to;

    /// <summary>Une période (début, fin ou les deux) est choisie.</summary>
    public bool HasPeriod => _from is not null || _to is not null;

    private bool _settingPeriod;
    private bool _periodReloadPending;
    private string? _dateError;

    /// <summary>
    /// La date du jour est une source d'état : remplaçable, la période reste
    /// testable sans dépendre de l'heure de la machine.
    /// </summary>
    internal Func<DateTime> Today { get; set; } = () => DateTime.Today;

    /// <summary>
    /// Rechargement déclenché par un changement de dates, immédiat ou différé après le
    /// chargement en cours. Les tests attendent ce qu'il a effectivement lancé.
    /// </summary>
    internal Task PeriodReload { get; private set; } = Task.CompletedTask;

    public string? LastRefresh
    {
        get => _lastRefresh;
        private set => SetProperty(ref _lastRefresh, value);
    }

    public AsyncRelayCommand RefreshCommand { get; }
    public AsyncRelayCommand LoadMoreCommand { get; }
    public RelayCommand ClearFiltersCommand { get; }
    public AsyncRelayCommand ExportCommand { get; }

    protected override void OnBusyChanged()
    {
        RefreshCommand.RaiseCanExecuteChanged();
        LoadMoreCommand.RaiseCanExecuteChanged();
        ExportCommand.RaiseCanExecuteChanged();
        // When the load finishes, the deferred reload from a date change runs.
        if (!IsBusy && _periodReloadPending)
        {
            _periodReloadPending = false;
            PeriodReload = ReloadAfterCurrentAsync();
        }
    }

    /// <summary>
    /// Laisse l'OnBusyChanged du chargement en cours finir avant de relancer, sinon
    /// RunAsync verrait le chargement toujours actif et laisserait tomber la nouvelle
    /// lecture — dates de la période comprises.
    /// </summary>
    private async Task ReloadAfterCurrentAsync()
    {
        // Yielding lets the current busy state finish clearing first.
        await Task.Yield();
        await RunAsync(() => LoadAsync(reset: true));
    }

    protected override Task OnActivatedAsync(bool firstTime)
        => firstTime ? RunAsync(() => LoadAsync(reset: true)) : Task.CompletedTask;

    private async Task LoadAsync(bool reset)
    {
        // The upper bound is read once so every page of this load asks for the same range, even if
        // the dates are edited while requests are in flight.
        var before = Before;
        var page = await Context.Session.GetAuditAsync(PageSize, reset ? null : _nextCursor, before);
        // The list is cleared only after the first page arrives. If the request throws, the
        // previous entries stay in place.
        if (reset) _loaded.Clear();
        _loaded.AddRange(page.Entries);
        _nextCursor = page.NextCursor;

        // Journal à rebours à travers une période : page par page jusqu'à atteindre sa
        // borne basse, sans quoi une période plus ancienne que la première page ne
        // montrerait rien.
        if (reset)
        {
            // The loop stops at the first page whose oldest entry is older than the lower bound,
            // or at the start of the journal, or at the cap. Whole pages are appended, so _loaded
            // can pass MaxLoaded by up to PageSize - 1 entries. Entries older than the bound are
            // dropped later by ApplyFilters.
            while (After is { } floor && _nextCursor is not null && _loaded.Count < MaxLoaded
                   && _loaded[^1].Timestamp >= floor)
            {
                page = await Context.Session.GetAuditAsync(PageSize, _nextCursor, before);
                _loaded.AddRange(page.Entries);
                _nextCursor = page.NextCursor;
            }
        }

        _hasLoaded = true;
        LastRefresh = $"Actualisé à {DateTime.Now:HH:mm}";
        OnPropertyChanged(nameof(CanLoadMore));
        LoadMoreCommand.RaiseCanExecuteChanged();
        ApplyFilters();
    }

    private void ClearFilters()
    {
        _searchText = "";
        _category = Categories[0];
        _result = Results[0];
        OnPropertyChanged(nameof(SearchText));
        OnPropertyChanged(nameof(Category));
        OnPropertyChanged(nameof(Result));
        // Resetting through the setter also clears the date fields and any date error, and reloads
        // when the bounds change.
        if (HasPeriod || _period.Value is not null || HasDateError)
            Period = Periods[0];
        // The fields above were set without their setters, so filtering has to be rerun here.
        ApplyFilters();
    }

    private void ApplyFilters()
    {
        var text = _searchText.Trim();
        var after = After;
        var before = Before;
        // Dates are filtered again locally because the server only applies the upper bound, and
        // pages can reach past the lower one.
        _filtered = _loaded
            .Where(e => after is not { } f || e.Timestamp >= f)
            .Where(e => before is not { } t || e.Timestamp < t)
            .Where(e => AuditTexts.InCategory(e.Action, _category.Value))
            .Where(e => _result.Value is null || e.Result == _result.Value)
            .Select(e => new AuditItem(e))
            .Where(item => text.Length == 0 || item.Matches(text))
            .ToList();
        // Only the display is capped; _filtered keeps every match for the summary and the export.
        Entries = _filtered.Count <= MaxDisplayed ? _filtered : _filtered.Take(MaxDisplayed).ToList();
        OnPropertyChanged(nameof(HasFilters));
        OnPropertyChanged(nameof(SummaryText));
        OnPropertyChanged(nameof(EmptyText));
        ClearFiltersCommand.RaiseCanExecuteChanged();
    }

    private string? ExportFiltersText()
    {
        var parts = new List<string>();
        if (_category.Value is not null) parts.Add($"catégorie « {_category.Label} »");
        if (_result.Value is not null) parts.Add($"résultat « {_result.Label} »");
        var text = _searchText.Trim();
        // Search text longer than 80 characters is cut in the export record, for example 120
        // characters become the first 80 followed by "…".
        if (text.Length > 0) parts.Add($"recherche « {(text.Length > 80 ? text[..80] + "…" : text)} »");
        return parts.Count == 0 ? null : string.Join(", ", parts);
    }

    private async Task ExportAsync()
    {
        // The file name records the date range, and an open side is written as "depuis" or
        // "jusqu-au".
        var suffix = (_from, _to) switch
        {
            (null, null) => "",
            (null, _) => $"-jusqu-au-{_to!.Value:yyyy-MM-dd}",
            (_, null) => $"-depuis-{_from.Value:yyyy-MM-dd}",
            _ => $"-{_from.Value:yyyy-MM-dd}-au-{_to.Value:yyyy-MM-dd}",
        };
        var path = Context.Dialogs.PickSaveFile(
            "Exporter le journal d'audit",
            "Fichier CSV (*.csv)|*.csv",
            $"journal-audit{suffix}-{DateTime.Now:yyyy-MM-dd-HHmm}.csv");
        if (path is null) return;

        // L'export est annoncé au journal avant l'écriture du fichier : il y reste donc
        // tracé.
        var entries = _filtered;
        var announce = new AuditExportRequest
        {
            Count = entries.Count,
            From = _from is null ? null : DateOnly.FromDateTime(_from.Value),
            To = _to is null ? null : DateOnly.FromDateTime(_to.Value),
            Filters = ExportFiltersText(),
        };
        // The success message appears only when RunAsync reports success. If recording the export
        // fails, the file is never written.
        if (await RunAsync(async () =>
        {
            await Context.Session.RecordAuditExportAsync(announce);
            // The file is written as UTF-8 with a byte-order mark.
            await File.WriteAllTextAsync(path, AuditTexts.ToCsv(entries), new UTF8Encoding(true));
        }))
        {
            Context.Dialogs.ShowMessage("Journal exporté",
                $"{entries.Count} entrée(s) enregistrée(s) dans {Path.GetFileName(path)}.");
        }
    }
}
