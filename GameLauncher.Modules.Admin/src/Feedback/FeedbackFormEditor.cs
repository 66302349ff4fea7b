/*
 * Holds one feedback form's edits in memory until it is published. The constructor copies the
 * form's values and wraps each of its fields in a field editor. Every setter that really changes a
 * value calls the shared change callback, and so do changes to the field list. Build turns the
 * current state into the FeedbackForm to publish. Fields are capped at 15, and the ids of new
 * fields avoid both current ids and those the form had when loaded.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using GameLauncher.Modules.Admin.Catalog;
using GameLauncher.Contracts;
using GameLauncher.Contracts.Feedback;
using GameLauncher.Mvvm;

namespace GameLauncher.Modules.Admin.Feedback;

/// Un type de remontée en cours d'édition : apparence, affichage et champs.
/// Tant que Publier n'a pas réussi, rien de tout ceci n'a encore existé côté
/// serveur — d'où les actions en mémoire seulement.
public sealed class FeedbackFormEditor : ObservableObject
{
    /// <summary>
    /// Called after every real edit, including edits made inside field editors, which receive this
    /// same callback.
    /// </summary>
    private readonly Action _changed;
    /// <summary>
    /// Holds the field ids present at load time and never shrinks, so a field removed in this
    /// session cannot have its id reused by a new one.
    /// </summary>
    private readonly HashSet<string> _publishedIds;
    private string _label;
    private string _description;
    private Choice _icon;
    private string _titleHint;
    private bool _techByDefault;
    private bool _hidden;
    private bool _allowAttachments;
    private string? _customIcon;
    private bool _isDirty;
    /// <summary>
    /// Only ever increases, so generated id suffixes are not repeated within one editor.
    /// </summary>
    private int _fieldCounter;

    public ObservableCollection<FeedbackFieldEditor> Fields { get; } = new();

    public FeedbackFormEditor(FeedbackForm form, Action changed, FeedbackFormEditorActions? actions = null, bool isNew = false)
    {
        Kind = form.Kind;
        IsNew = isNew;
        _changed = changed;
        _label = form.Label;
        _description = form.Description;
        Icons = FeedbackFormRules.Icons.Select(i => new Choice(i, FeedbackIcons.DefaultIconLabel(i))).ToList();
        // An icon key missing from the rules' list falls back to the last choice rather than
        // leaving no selection.
        _icon = Icons.FirstOrDefault(i => i.Value == form.IconKey) ?? Icons[^1]; // autre → « Autre »
        _titleHint = form.TitleHint;
        _techByDefault = form.TechByDefault;
        _hidden = form.Hidden;
        _allowAttachments = form.AllowAttachments;
        _customIcon = string.IsNullOrEmpty(form.CustomIcon) ? null : form.CustomIcon;
        // With no actions supplied, these commands do nothing when run.
        MoveUpCommand = new RelayCommand(() => actions?.Move(this, -1));
        MoveDownCommand = new RelayCommand(() => actions?.Move(this, +1));
        RemoveCommand = new RelayCommand(() => actions?.Remove(this));
        ImportIconCommand = new RelayCommand(() => actions?.ImportIcon(this));
        // Can run only while a custom icon is set; SetCustomIcon refreshes this through
        // RaiseCanExecuteChanged.
        RemoveIconCommand = new RelayCommand(() => SetCustomIcon(null), () => _customIcon != null);
        // Filled before the loop below so that AddField already sees every loaded id.
        _publishedIds = form.Fields.Select(f => f.Id).ToHashSet(StringComparer.Ordinal);
        foreach (var f in form.Fields) Fields.Add(NewField(f, isNew: false));
        // Subscribed after the initial fields are added, so loading them neither calls the change
        // callback nor recomputes AddFieldsEnabled.
        Fields.CollectionChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(FieldsText));
            // Recomputed after every add, remove or move. For example, at 15 fields the add
            // buttons turn off, and after one removal they turn back on.
            AddFieldsEnabled = Fields.Count < 15;
            _changed();
        };
        // Each kind choice calls AddField with its own kind, so the view needs no separate add
        // command.
        FieldKinds = Enum.GetValues<FeedbackFieldKind>().Select(k => new FeedbackFieldKindChoice(k, AddField)).ToList();
    }

    public string Kind { get; }

    /// Créé dans la fenêtre, pas encore publié — seul cas où on peut le retirer
    /// vraiment, un type publié se masque seulement.
    public bool IsNew { get; }

    /// <summary>
    /// Takes the label from the catalog entry for this kind, or a generic text when the kind is not
    /// found there.
    /// </summary>
    public string OriginalLabel => FeedbackForms.Find(Kind)?.Label
                                   ?? (IsNew ? "Type ajouté" : $"Type « {Kind} »");

    public RelayCommand MoveUpCommand { get; }
    public RelayCommand MoveDownCommand { get; }
    public RelayCommand RemoveCommand { get; }
    public RelayCommand ImportIconCommand { get; }
    public RelayCommand RemoveIconCommand { get; }

    /// Base64 de l'icône librement importée — null : les icônes du type.
    public string? CustomIcon => _customIcon;
    public byte[]? CustomIconBytes => FeedbackIcons.Decode(_customIcon);
    public bool HasCustomIcon => _customIcon != null;
    public bool UsesDefaultIcon => _customIcon == null;

    public void SetCustomIcon(string? base64)
    {
        // Setting the same value again raises nothing and does not mark the form as changed.
        if (_customIcon == base64) return;
        _customIcon = base64;
        OnPropertyChanged(nameof(CustomIcon));
        OnPropertyChanged(nameof(CustomIconBytes));
        OnPropertyChanged(nameof(HasCustomIcon));
        OnPropertyChanged(nameof(UsesDefaultIcon));
        RemoveIconCommand.RaiseCanExecuteChanged();
        _changed();
    }

    public bool AllowAttachments
    {
        get => _allowAttachments;
        set { if (SetProperty(ref _allowAttachments, value)) _changed(); }
    }

    /// Vide = libellé d'origine.
    public string Label
    {
        get => _label;
        // A null value is stored as an empty string. Title is raised too because it falls back to
        // OriginalLabel when the label is blank.
        set { if (!SetProperty(ref _label, value ?? "")) return; OnPropertyChanged(nameof(Title)); _changed(); }
    }

    /// Titre affiché = saisie, ou le libellé d'origine quand elle est vide.
    public string Title => string.IsNullOrWhiteSpace(_label) ? OriginalLabel : _label;

    public string Description
    {
        get => _description;
        set { if (SetProperty(ref _description, value ?? "")) _changed(); }
    }

    public IReadOnlyList<Choice> Icons { get; }
    public Choice Icon
    {
        get => _icon;
        // A null selection is ignored, so _icon always holds a choice.
        set { if (value == null || !SetProperty(ref _icon, value)) return; OnPropertyChanged(nameof(IconKey)); _changed(); }
    }
    /// <summary>
    /// A choice whose Value is null is published as "Forum".
    /// </summary>
    public string IconKey => _icon.Value ?? "Forum";

    public string TitleHint
    {
        get => _titleHint;
        set { if (SetProperty(ref _titleHint, value ?? "")) _changed(); }
    }

    public bool TechByDefault
    {
        get => _techByDefault;
        set { if (SetProperty(ref _techByDefault, value)) _changed(); }
    }

    /// Masquer doit rester réversible : c'est masquer, pas retirer.
    public bool Hidden
    {
        get => _hidden;
        set { if (!SetProperty(ref _hidden, value)) return; OnPropertyChanged(nameof(StateText)); _changed(); }
    }

    /// Modifié mais pas encore publié.
    public bool IsDirty
    {
        get => _isDirty;
        // Does not call the change callback; it is set from outside and only updates StateText.
        set { if (SetProperty(ref _isDirty, value)) OnPropertyChanged(nameof(StateText)); }
    }

    /// <summary>
    /// "nouveau" wins over "modifié". For example, a hidden new form reads "Masqué · nouveau", and
    /// a visible, edited, published form reads "Proposé aux joueurs · modifié".
    /// </summary>
    public string StateText => (_hidden ? "Masqué" : "Proposé aux joueurs")
                               + (IsNew ? " · nouveau" : _isDirty ? " · modifié" : "");

    public string FieldsText
    {
        get { var n = Fields.Count; return n switch { 0 => "Aucun champ (titre seulement)", 1 => "1 champ", _ => $"{n} champs" }; }
    }

    public IReadOnlyList<FeedbackFieldKindChoice> FieldKinds { get; }

    private bool _addFieldsEnabled = true;
    /// Griser est plus honnête que « ça ne m'ajoute rien » à la 16e.
    public bool AddFieldsEnabled
    {
        get => _addFieldsEnabled;
        private set => SetProperty(ref _addFieldsEnabled, value);
    }

    /// Ce qui sera publié.
    public FeedbackForm Build() => new(
        Kind,
        ApiText.CleanLine(_label, 40) ?? _label,
        ApiText.CleanLine(_description, 120) ?? _description,
        IconKey,
        ApiText.CleanLine(_titleHint, 80) ?? _titleHint,
        _techByDefault,
        Fields.Select(f => f.Build()).ToList(),
        _hidden,
        _allowAttachments,
        _customIcon);

    private void AddField(FeedbackFieldKind kind)
    {
        // Same cap of 15 as AddFieldsEnabled, in case the view calls this anyway.
        if (Fields.Count >= 15) return;
        string id;
        // Uses a prefix for the kind plus the next counter value, and retries until the id is
        // free. For example, the first Text field gets "ligne_1"; if that id was published, it
        // becomes "ligne_2".
        do { id = $"{(kind == FeedbackFieldKind.Multiline ? "texte" : kind == FeedbackFieldKind.Text ? "ligne" : kind == FeedbackFieldKind.Choice ? "liste" : kind == FeedbackFieldKind.Checkboxes ? "cases" : kind == FeedbackFieldKind.YesNo ? "oui_non" : "note")}_{++_fieldCounter}"; }
        while (Fields.Any(f => f.Id == id) || _publishedIds.Contains(id));
        // Defaults: a 120-character limit for Text and 2000 for the other kinds, and two
        // placeholder options only for Choice and Checkboxes.
        var field = new FeedbackField(
            id,
            FeedbackFieldEditor.KindLabel(kind),
            kind,
            Required: false,
            Hint: null,
            MaxLength: kind == FeedbackFieldKind.Text ? 120 : 2000,
            Options: kind == FeedbackFieldKind.Choice || kind == FeedbackFieldKind.Checkboxes ? new[] { new FeedbackOption("choix_1", "Choix 1"), new FeedbackOption("choix_2", "Choix 2") } : null,
            RatingMax: 5,
            ShowInList: false
        );
        Fields.Add(NewField(field, isNew: true));
    }

    /// <summary>
    /// Removing through Fields.Remove fires CollectionChanged, which updates the count text, the
    /// add cap and the change callback.
    /// </summary>
    private FeedbackFieldEditor NewField(FeedbackField field, bool isNew) => new(
        field,
        isNew,
        _changed,
        (f, delta) => MoveField(f, delta),
        f => Fields.Remove(f)
    );

    private void MoveField(FeedbackFieldEditor field, int delta)
    {
        var from = Fields.IndexOf(field);
        var to = from + delta;
        // Moves past either end are ignored. For example, moving the first field by -1 gives -1,
        // and nothing happens.
        if (from < 0 || to < 0 || to >= Fields.Count) return;
        Fields.Move(from, to);
    }
}

/// <summary>Commandes propres à chaque formulaire (réordonner, retirer, importer l'icône).</summary>
public sealed record FeedbackFormEditorActions(
    Action<FeedbackFormEditor, int> Move,
    Action<FeedbackFormEditor> Remove,
    Action<FeedbackFormEditor> ImportIcon);
