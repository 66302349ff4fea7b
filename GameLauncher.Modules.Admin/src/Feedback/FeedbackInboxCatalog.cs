/*
 * Provides view models for the feedback inbox admin panel. FeedbackGameTile is a selectable game
 * tile whose detail text and new-request count are refreshed by calling Apply. FeedbackItem wraps
 * one request summary from the server and exposes display properties derived from that summary and
 * from an optional form. Replacing the summary or the form raises change notifications so that
 * bound views re-read the derived values. Matches filters items by title or reference.
 */
using System.Globalization;
using GameLauncher.Contracts.Feedback;
using GameLauncher.Modules.Admin.Catalog;
using GameLauncher.Mvvm;

namespace GameLauncher.Modules.Admin.Feedback;

// Tuile de liste (choix du jeu) : tout ce qu'il faut pour l'afficher dans
// CatalogListSurface, sans ressource à charger.
public sealed class FeedbackGameTile : ObservableObject
{
    private string _detail;
    private int _newCount;

    public FeedbackGameTile(Choice choice, string name, Action<Choice> select)
    {
        Choice = choice;
        Name = name;
        // Until Apply receives counts, the detail shows only the identifier.
        _detail = "Identifiant " + choice.Value;
        // The lambda captures choice, so selecting the tile always passes this tile's Choice to
        // the callback.
        SelectCommand = new RelayCommand(() => select(choice));
    }

    public Choice Choice { get; }
    public string Name { get; }
    public string Detail { get => _detail; private set => SetProperty(ref _detail, value); }
    public int NewCount { get => _newCount; private set => SetProperty(ref _newCount, value); }
    public RelayCommand SelectCommand { get; }

    /// <summary>
    /// Null counts means the game receives no requests, so the count drops to 0. Otherwise a zero
    /// total shows "Aucune demande". For example, New=2, Open=3, Total=5 gives "2 nouvelles · 3 à
    /// traiter · 5 au total".
    /// </summary>
    public void Apply(FeedbackGameCounts? counts)
    {
        NewCount = counts?.New ?? 0;
        Detail = counts is null
            ? "Identifiant " + Choice.Value + " · ne reçoit pas de demandes"
            : counts.Total == 0
                ? "Aucune demande"
                : $"{Plural(counts.New, "nouvelle", "nouvelles")} · {counts.Open} à traiter · {counts.Total} au total";
    }

    /// <summary>
    /// The singular form is used for 0 and 1, and the plural only above 1: Plural(0, ...) gives "0
    /// nouvelle".
    /// </summary>
    internal static string Plural(int count, string one, string many) => count + " " + (count > 1 ? many : one);
}

// Une demande reçue. Statut, type et notes sont renvoyés par
// le serveur : le panneau ne les recalcule pas.
public sealed class FeedbackItem : ObservableObject
{
    private FeedbackSummary _summary;
    private FeedbackForm? _form;

    public FeedbackItem(FeedbackSummary summary)
    {
        _summary = summary;
    }

    // Remplacement entier quand le serveur renvoie la demande à jour.
    public FeedbackSummary Summary
    {
        get => _summary;
        set
        {
            _summary = value;
            // An empty property name signals that every property may have changed, since all the
            // pass-through properties read the summary.
            OnPropertyChanged(string.Empty);
        }
    }

    public string Id => _summary.Id;
    public string Reference => _summary.Reference;
    public string Title => _summary.Title;
    public string Kind => _summary.Kind;

    public FeedbackForm? Form
    {
        get => _form;
        set
        {
            _form = value;
            // Only the properties that read the form are notified; status, badge and date do not
            // depend on it.
            foreach (var name in new[] { nameof(KindLabel), nameof(KindIconKey), nameof(KindCustomIcon), nameof(HasKindCustomIcon), nameof(DetailText) })
            {
                OnPropertyChanged(name);
            }
        }
    }

    public string KindLabel => _form?.Label ?? FeedbackForms.KindLabel(_summary.Kind);
    /// <summary>
    /// Falls back from the form's icon, to the icon of the known form for this kind, to "Forum".
    /// </summary>
    public string KindIconKey => _form?.IconKey ?? FeedbackForms.Find(_summary.Kind)?.IconKey ?? "Forum";
    public byte[]? KindCustomIcon => _form?.CustomIconBytes();
    public bool HasKindCustomIcon => KindCustomIcon is not null;
    public string Status => _summary.Status;
    public string StatusLabel => FeedbackStatuses.Label(_summary.Status);
    public bool IsNew => _summary.Status == "new";
    public bool IsClosed => FeedbackStatuses.IsClosed(_summary.Status);
    public string? Badge => _summary.Badge;
    public bool HasBadge => !string.IsNullOrEmpty(_summary.Badge);
    public bool HasNote => _summary.HasNote;
    public bool HasLinks => _summary.HasLinks;
    public bool HasAttachments => _summary.AttachmentCount > 0;
    public string AttachmentsToolTip => $"{_summary.AttachmentCount} capture(s) d'écran";
    /// <summary>
    /// Converted to local time, but formatted with the invariant culture so the day/month/year
    /// pattern stays fixed.
    /// </summary>
    public string DateText => _summary.ReceivedAt.ToLocalTime().ToString("dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture);
    public string DetailText => $"{KindLabel} · {Reference} · {DateText}";

    /// <summary>
    /// A null, empty or whitespace search matches everything. Otherwise the trimmed text is
    /// compared against the title using current-culture rules and against the reference ordinally,
    /// both ignoring case.
    /// </summary>
    public bool Matches(string? search)
        => string.IsNullOrWhiteSpace(search)
           || Title.Contains(search.Trim(), StringComparison.CurrentCultureIgnoreCase)
           || Reference.Contains(search.Trim(), StringComparison.OrdinalIgnoreCase);
}
