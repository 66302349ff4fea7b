using System.Globalization;
using GameLauncher.Contracts.Feedback;
using GameLauncher.Mvvm;

namespace GameLauncher.Modules.Feedback;

/// <summary>
/// Un champ du formulaire a l'ecran : son intitule, ses consignes, sa saisie,
/// son erreur et sa valeur au format du serveur.
/// </summary>
public sealed class FeedbackFieldViewModel : ObservableObject
{
    /// <summary>
    /// L'option vide ajoutee en tete des choix d'un champ facultatif.
    /// </summary>
    public static readonly FeedbackOption NoChoice = new("", "Non précisé");

    public FeedbackFieldViewModel(FeedbackField field)
    {
        Field = field;
        // Optional fields get the empty option first and start on it, so "no answer" is an
        // explicit, sendable choice.
        Options = field.Required ? field.Choices : [NoChoice, .. field.Choices];
        if (!field.Required)
            _selectedOption = NoChoice;

        // The star count is held between 1 and 10 for ratings; other kinds get 5 unused stars so
        // Stars is never empty.
        var max = field.Kind == FeedbackFieldKind.Rating ? Math.Clamp(field.RatingMax, 1, 10) : 5;
        Stars = Enumerable.Range(1, max).Select(i => new RatingStar(i, value => Rating = value, max)).ToList();
        CheckOptions = field.Kind != FeedbackFieldKind.Checkboxes
            ? [] : [.. field.Choices.Select(o => new FeedbackCheckOption(o, () => Error = null))];
    }

    public FeedbackField Field { get; }

    public string Id => Field.Id;

    /// <summary>L'intitule, suivi d'un asterisque quand le champ est requis.</summary>
    public string Label => Field.Required ? Field.Label + " *" : Field.Label;

    /// <summary>Les consignes (cf. <see cref="ShowHintText"/>).</summary>
    public string Hint => Field.Hint;

    public bool IsMultiline => Field.Kind == FeedbackFieldKind.Multiline;

    public bool IsText => Field.Kind == FeedbackFieldKind.Text;

    public bool IsChoice => Field.Kind == FeedbackFieldKind.Choice;

    public bool IsRating => Field.Kind == FeedbackFieldKind.Rating;

    public bool IsCheckboxes => Field.Kind == FeedbackFieldKind.Checkboxes;

    public bool IsYesNo => Field.Kind == FeedbackFieldKind.YesNo;

    /// <summary>
    /// L'intitule s'affiche au-dessus du champ, sauf pour le Oui/Non.
    /// </summary>
    public bool ShowLabel => !IsYesNo;

    /// <summary>Les consignes s'affichent en texte sous les champs qui ne sont pas du texte.</summary>
    public bool ShowHintText => !Field.IsText && !string.IsNullOrEmpty(Field.Hint);

    /// <summary>Le plafond de longueur du champ.</summary>
    public int MaxLength => Field.MaxLength;

    private string _text = "";

    /// <summary>Le texte saisi.</summary>
    public string Text
    {
        get => _text;
        set
        {
            // Null becomes an empty string, keeping Trim and Length safe in the counter and length
            // check.
            if (!SetProperty(ref _text, value ?? "")) return;
            OnPropertyChanged(nameof(LengthText));
            OnPropertyChanged(nameof(IsTooLong));
            Error = null;
        }
    }

    /// <summary>Le compteur « N / plafond », sur le texte sans espaces aux bords.</summary>
    public string LengthText => $"{_text.Trim().Length} / {MaxLength}";

    /// <summary>Au-dela du plafond.</summary>
    public bool IsTooLong => _text.Trim().Length > MaxLength;

    public IReadOnlyList<FeedbackOption> Options { get; }

    private FeedbackOption? _selectedOption;

    /// <summary>L'option choisie.</summary>
    public FeedbackOption? SelectedOption
    {
        get => _selectedOption;
        set { if (SetProperty(ref _selectedOption, value)) Error = null; }
    }

    /// <summary>
    /// Reprendre ce qu'on avait deja saisi dans un champ du meme genre : ce qui
    /// s'y reconnait s'y remet.
    /// </summary>
    public void RestoreFrom(FeedbackFieldViewModel previous)
    {
        // Values only carry over between fields of the same kind; otherwise the new field keeps
        // its defaults.
        if (previous.Field.Kind != Field.Kind) return;
        switch (Field.Kind)
        {
            case FeedbackFieldKind.Choice:
                // Options are matched by Id, so a renamed label still restores while a removed
                // option leaves the selection alone.
                var option = Options.FirstOrDefault(o => o.Id == previous.SelectedOption?.Id);
                if (option is not null) SelectedOption = option;
                break;
            case FeedbackFieldKind.Checkboxes:
                // Ids are compared ordinally; boxes whose Id is no longer checked are explicitly
                // unchecked, not left as they were.
                var cochees = previous.CheckOptions.Where(o => o.IsChecked).Select(o => o.Option.Id).ToHashSet(StringComparer.Ordinal);
                foreach (var o in CheckOptions) o.IsChecked = cochees.Contains(o.Option.Id);
                break;
            case FeedbackFieldKind.Rating:
                // A previous rating above the new ceiling is dropped rather than clamped, so a 7
                // out of 10 never becomes 5 out of 5.
                if (previous.Rating <= Stars.Count) Rating = previous.Rating;
                break;
            case FeedbackFieldKind.YesNo:
                IsChecked = previous.IsChecked;
                break;
            default:
                Text = previous.Text;
                break;
        }
    }

    /// <summary>Les etoiles de la note.</summary>
    public IReadOnlyList<RatingStar> Stars { get; }

    /// <summary>Les cases de la liste a cocher.</summary>
    public IReadOnlyList<FeedbackCheckOption> CheckOptions { get; }

    private bool _isChecked;

    /// <summary>Le Oui/Non.</summary>
    public bool IsChecked
    {
        get => _isChecked;
        set { if (SetProperty(ref _isChecked, value)) Error = null; }
    }

    private int _rating;

    /// <summary>La note choisie (0 tant que rien n'est choisi).</summary>
    public int Rating
    {
        get => _rating;
        set
        {
            // Values outside 0..Stars.Count are clamped: on a 5-star field, 9 becomes 5 and -2
            // becomes 0.
            var clamped = Math.Clamp(value, 0, Stars.Count);
            if (!SetProperty(ref _rating, clamped)) return;
            // Stars up to and including the rating light up, so a rating of 3 lights stars 1, 2
            // and 3.
            foreach (var star in Stars) star.IsOn = star.Value <= _rating;
            OnPropertyChanged(nameof(RatingText));
            Error = null;
        }
    }

    /// <summary>
    /// Le libelle sous les etoiles : l'info-bulle de l'etoile choisie, ou une
    /// invite tant que rien n'est choisi.
    /// </summary>
    public string RatingText => _rating == 0 ? "Choisissez une note" : Stars[_rating - 1].ToolTip;

    private string? _error;

    /// <summary>La ligne rouge sous le champ : vide tant que tout va bien.</summary>
    public string? Error
    {
        get => _error;
        set { if (SetProperty(ref _error, value)) OnPropertyChanged(nameof(HasError)); }
    }

    public bool HasError => !string.IsNullOrEmpty(_error);

    /// <summary>
    /// La valeur envoyee : l'identifiant de l'option, la note en chaine, les
    /// identifiants des cases cochees, « yes »/« no », le texte — ou rien si le
    /// champ est vide.
    /// </summary>
    public string? Value => Field.Kind switch
    {
        FeedbackFieldKind.Choice => string.IsNullOrEmpty(_selectedOption?.Id) ? null : _selectedOption.Id,
        FeedbackFieldKind.Rating => _rating == 0 ? null : _rating.ToString(CultureInfo.InvariantCulture),
        FeedbackFieldKind.Checkboxes => CheckOptions.Any(o => o.IsChecked)
            ? string.Join(',', CheckOptions.Where(o => o.IsChecked).Select(o => o.Option.Id))
            : null,
        FeedbackFieldKind.YesNo => _isChecked ? "yes" : "no",
        _ => string.IsNullOrWhiteSpace(_text) ? null : _text,
    };

    /// <summary>
    /// Verifie la valeur selon les regles du champ et affiche la premiere erreur.
    /// </summary>
    public bool Check()
    {
        var errors = new List<string>();
        // All errors are gathered by the shared rules, but only the first is shown under the
        // field.
        FeedbackRules.CheckField(Field, Value, errors);
        Error = errors.Count == 0 ? null : Strip(errors[0]);
        return errors.Count == 0;
    }

    /// <summary>
    /// Retire l'intitule en tete du message : il s'affiche deja au-dessus du champ.
    /// </summary>
    private string? Strip(string error) =>
        error.StartsWith(Field.Label + " : ", StringComparison.Ordinal)
            ? char.ToUpperInvariant(error[Field.Label.Length + 3]) + error[(Field.Label.Length + 4)..]
            : error;
}
