/*
 * Holds the editable state of one feedback form field, loaded from a FeedbackField and turned back
 * into one by Build. Every edit that changes what Build returns calls the shared _changed
 * callback. Moving or removing the field is handed to the owner through the move and remove
 * callbacks. The field's own options are created in NewOption and are moved and removed locally,
 * and any change to Options refreshes Summary and reports a change.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using GameLauncher.Contracts;
using GameLauncher.Contracts.Feedback;
using GameLauncher.Modules.Admin.Catalog;
using GameLauncher.Mvvm;

namespace GameLauncher.Modules.Admin.Feedback;

/// <summary>
/// Éditeur d'un champ du formulaire.
/// </summary>
public sealed class FeedbackFieldEditor : ObservableObject
{
    /// <summary>
    /// Called after every edit that changes what Build returns; each option editor gets the same
    /// callback.
    /// </summary>
    private readonly Action _changed;
    private string _label;
    private string _hint;
    private bool _required;
    private int _maxLength;
    private Choice _ratingMax;
    private bool _showInList;
    private bool _isExpanded;
    /// <summary>
    /// Last number used for generated option ids. It only grows, so this editor never reuses the id
    /// of a removed option.
    /// </summary>
    private int _optionCounter;

    public ObservableCollection<FeedbackOptionEditor> Options { get; } = new();

    public FeedbackFieldEditor(
        FeedbackField field, bool isNew, Action changed,
        Action<FeedbackFieldEditor, int> move, Action<FeedbackFieldEditor> remove)
    {
        Id = field.Id;
        Kind = field.Kind;
        IsNew = isNew;
        _changed = changed;
        _label = field.Label;
        _hint = field.Hint ?? "";
        _required = field.Required;
        _maxLength = field.MaxLength;
        RatingSizes = FeedbackFormRules.RatingSizes
            .Select(n => new Choice(n.ToString(CultureInfo.InvariantCulture), $"{n} étoiles")).ToList();
        // Picks the size whose text matches the stored maximum. A stored value not among
        // RatingSizes falls back to the second entry, so RatingSizes needs at least two entries.
        _ratingMax = RatingSizes.FirstOrDefault(c => c.Value == field.RatingMax.ToString(CultureInfo.InvariantCulture))
                     ?? RatingSizes[1];
        _showInList = field.ShowInList;
        _isExpanded = isNew;

        foreach (var choice in field.Choices) Options.Add(NewOption(choice.Id, choice.Label));
        _optionCounter = field.Choices.Count;
        // Subscribed after the loading loop, so filling Options from the field neither raises
        // Summary nor reports a change; later adds, removals and moves do both.
        Options.CollectionChanged += (_, _) => { OnPropertyChanged(nameof(Summary)); _changed(); };

        MoveUpCommand = new RelayCommand(() => move(this, -1));
        MoveDownCommand = new RelayCommand(() => move(this, 1));
        RemoveCommand = new RelayCommand(() => remove(this));
        ToggleCommand = new RelayCommand(() => IsExpanded = !IsExpanded);
        // Caps a field at 20 options. The command does not watch the count, so AddOption and the
        // removal callback re-raise CanExecuteChanged.
        AddOptionCommand = new RelayCommand(AddOption, () => Options.Count < 20);
    }

    public string Id { get; }
    public FeedbackFieldKind Kind { get; }
    public bool IsNew { get; }

    public string KindText => KindLabel(Kind);
    public string KindIconKey => KindIcon(Kind);

    public bool HasOptions => Kind is FeedbackFieldKind.Choice or FeedbackFieldKind.Checkboxes;
    public bool HasMaxLength => Kind is FeedbackFieldKind.Multiline or FeedbackFieldKind.Text;
    public bool IsRating => Kind == FeedbackFieldKind.Rating;
    public bool CanShowInList => Kind is FeedbackFieldKind.Choice or FeedbackFieldKind.Rating or FeedbackFieldKind.YesNo;

    public string RequiredText => Kind == FeedbackFieldKind.YesNo
        ? "Obligatoire (la case doit être cochée)"
        : "Obligatoire";

    public string MaxLengthText => Kind == FeedbackFieldKind.Text
        ? $"Longueur maximale (1 à {200})"
        : $"Longueur maximale ({20} à {2000})";

    public string Label
    {
        get => _label;
        set { if (SetProperty(ref _label, value ?? "")) { OnPropertyChanged(nameof(Title)); _changed(); } }
    }

    public string Title => !string.IsNullOrWhiteSpace(_label) ? _label : "Champ sans libellé";

    public string Hint
    {
        get => _hint;
        set { if (SetProperty(ref _hint, value ?? "")) _changed(); }
    }

    public bool Required
    {
        get => _required;
        set { if (SetProperty(ref _required, value)) { OnPropertyChanged(nameof(Summary)); _changed(); } }
    }

    public int MaxLength
    {
        get => _maxLength;
        set { if (SetProperty(ref _maxLength, value)) _changed(); }
    }

    public IReadOnlyList<Choice> RatingSizes { get; }

    public Choice RatingMax
    {
        get => _ratingMax;
        // A null selection is ignored, so the field always keeps a rating size.
        set { if (value != null && SetProperty(ref _ratingMax, value)) { OnPropertyChanged(nameof(Summary)); _changed(); } }
    }

    public bool ShowInList
    {
        get => _showInList;
        set { if (SetProperty(ref _showInList, value)) { OnPropertyChanged(nameof(Summary)); _changed(); } }
    }

    public bool IsExpanded
    {
        get => _isExpanded;
        // View state only: it never calls _changed and Build does not read it.
        set => SetProperty(ref _isExpanded, value);
    }

    public string Summary
    {
        get
        {
            // Example: a required Rating field whose size is labelled "5 étoiles" reads "Étoiles ·
            // obligatoire · 5 étoiles".
            var parts = new List<string> { KindText };
            if (_required) parts.Add("obligatoire");
            if (HasOptions) parts.Add($"{Options.Count} choix");
            if (IsRating) parts.Add(_ratingMax.Label);
            // ShowInList stays stored for kinds that cannot use it, but it is shown and built only
            // when CanShowInList holds.
            if (_showInList && CanShowInList) parts.Add("aperçu dans la liste");
            if (IsNew) parts.Add("nouveau");
            return string.Join(" · ", parts);
        }
    }

    public RelayCommand MoveUpCommand { get; }
    public RelayCommand MoveDownCommand { get; }
    public RelayCommand RemoveCommand { get; }
    public RelayCommand ToggleCommand { get; }
    public RelayCommand AddOptionCommand { get; }

    public FeedbackField Build()
    {
        // Label cleaned by ApiText.CleanLine with a limit of 80; a null result sends the raw label
        // instead.
        var label = ApiText.CleanLine(_label, 80) ?? _label;
        var hint = string.IsNullOrWhiteSpace(_hint)
            ? null
            : FeedbackRules.CleanMultiline(_hint, 200, out _) ?? _hint;
        // Settings that do not apply to the kind get fixed values: 2000 for the length, null
        // options, size 5, and ShowInList false. Size 5 is also used when the chosen value does
        // not parse.
        return new FeedbackField(Id, label, Kind, _required, hint,
            HasMaxLength ? _maxLength : 2000,
            HasOptions ? Options.Select(o => o.Build()).ToList() : null,
            IsRating && int.TryParse(_ratingMax.Value, out var size) ? size : 5,
            _showInList && CanShowInList);
    }

    private void AddOption()
    {
        var id = NextOptionId();
        // The default label follows the count, e.g. "Choix 3" when two options exist; it may
        // repeat an existing label, and only the id is unique.
        Options.Add(NewOption(id, $"Choix {Options.Count + 1}"));
        AddOptionCommand.RaiseCanExecuteChanged();
    }

    /// <summary>Identifiants uniques dans le champ, même par-dessus un serveur qui en rendrait deux.</summary>
    private string NextOptionId()
    {
        string id;
        // Example: loaded ids choix_1 and choix_3 leave the counter at 2. The next call tries
        // choix_3, finds it taken, and returns choix_4.
        do id = "choix_" + ++_optionCounter;
        while (Options.Any(o => o.Id == id));
        return id;
    }

    private FeedbackOptionEditor NewOption(string id, string label)
        => new(id, label, _changed, MoveOption,
            option => { Options.Remove(option); AddOptionCommand.RaiseCanExecuteChanged(); });

    private void MoveOption(FeedbackOptionEditor option, int delta)
    {
        var from = Options.IndexOf(option);
        var to = from + delta;
        // Ignores an option that is not in the list and any move past either end; moving the first
        // option up gives to = -1 and does nothing.
        if (from < 0 || to < 0 || to >= Options.Count) return;
        Options.Move(from, to);
    }

    /// <summary>
    /// Also used by FeedbackFieldKindChoice; an unlisted kind shows its enum name, and KindIcon
    /// falls back to "Info".
    /// </summary>
    public static string KindLabel(FeedbackFieldKind kind) => kind switch
    {
        FeedbackFieldKind.Multiline => "Zone de texte",
        FeedbackFieldKind.Text => "Texte court",
        FeedbackFieldKind.Choice => "Liste déroulante",
        FeedbackFieldKind.Checkboxes => "Cases à cocher",
        FeedbackFieldKind.YesNo => "Case oui/non",
        FeedbackFieldKind.Rating => "Étoiles",
        _ => kind.ToString(),
    };

    public static string KindIcon(FeedbackFieldKind kind) => kind switch
    {
        FeedbackFieldKind.Multiline => "TextBoxOutline",
        FeedbackFieldKind.Text => "Minus",
        FeedbackFieldKind.Choice => "ChevronRight",
        FeedbackFieldKind.Checkboxes => "CheckCircle",
        FeedbackFieldKind.YesNo => "Check",
        FeedbackFieldKind.Rating => "Star",
        _ => "Info",
    };
}
