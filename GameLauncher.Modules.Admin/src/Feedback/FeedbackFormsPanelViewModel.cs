/*
 * Edits the launcher's request types as a local draft and publishes them through the session API.
 * Reloading and publishing both end in Apply, which stores the server state, snapshots the
 * published forms as JSON and rebuilds the editors. Every later change to an editor or to the list
 * runs OnEdited, which compares fresh snapshots with the published ones to set the dirty flags,
 * validates the draft, collects warnings and rebuilds the preview. Publishing sends the built
 * forms with the revision last loaded. A revision_conflict answer sets HasConflict, which keeps
 * Publish disabled until a reload applies a fresh state.
 */
using System.Collections.ObjectModel;
using GameLauncher.ApiClient;
using GameLauncher.Contracts;
using GameLauncher.Contracts.Feedback;
using GameLauncher.Modules.Feedback;
using GameLauncher.Mvvm;

namespace GameLauncher.Modules.Admin.Feedback;

// Personnalisation des formulaires de demande (côté fournisseur de l'admin). Brouillon local,
// vue d'aperçu identique à celle du joueur, puis « Publier », signé avec la clé de ce PC et
// enregistré par l'API (révision stricte : en cas de conflit, recharger et recommencer). Rien
// n'est envoyé tant que « Publier » n'a pas été accepté.
public sealed class FeedbackFormsPanelViewModel : AdminPanelViewModel
{
    public const string PanelId = "feedback.forms";

    /// <summary>
    /// The last state received from the server. It is null until the first load, and while it is
    /// null Discard and RestoreOriginal do nothing or stay disabled, and nothing counts as dirty.
    /// </summary>
    private FeedbackFormsState? _state;
    private FeedbackFormEditor? _selectedForm;
    private string? _statusMessage;
    private bool _hasConflict;
    private bool _isDirty;
    /// <summary>
    /// Set while LoadEditors refills Forms. Each Clear and Add then skips the OnEdited call in the
    /// CollectionChanged handler, and OnEdited runs once after the refill.
    /// </summary>
    private bool _suspendChanges;
    // Dernière version publiée de chaque type, textuelle : sert à marquer les formulaires créés ou
    // modifiés, et à calculer « modifié » de façon fiable.
    private string _publishedJson = "";
    /// <summary>
    /// A JSON snapshot of each published form, keyed by Kind with ordinal comparison. A kind that
    /// is absent here marks its editor as new and always dirty.
    /// </summary>
    private Dictionary<string, string> _publishedForms = new();
    private IReadOnlyList<string> _validationErrors = Array.Empty<string>();
    private IReadOnlyList<string> _warnings = Array.Empty<string>();

    public FeedbackFormsPanelViewModel(IAdminContext context) : base(context)
    {
        ReloadCommand = new AsyncRelayCommand(ScrollingToTop(ReloadAsync), () => !IsBusy);
        // Publish needs a change, no known conflict, no validation error and a state that allows
        // publishing. Every path that changes one of these raises CanExecuteChanged on this
        // command; Apply does so through the ValidationErrors setter that OnEdited reaches.
        PublishCommand = new AsyncRelayCommand(ScrollingToTop(PublishAsync),
            () => !IsBusy && _isDirty && !_hasConflict && _validationErrors.Count == 0
                && _state is { PublishingEnabled: true });
        DiscardCommand = new RelayCommand(Discard, () => !IsBusy && _isDirty);
        RestoreOriginalCommand = new RelayCommand(RestoreOriginal, () => !IsBusy && _state is not null);
        // The list is capped at eight types, and AddForm checks the same cap again.
        AddFormCommand = new RelayCommand(AddForm, () => !IsBusy && _state is not null && Forms.Count < 8);
        // Any add, remove, move or clear on Forms refreshes the add button and the counter. It
        // then reruns OnEdited, unless LoadEditors has suspended it.
        Forms.CollectionChanged += (_, _) =>
        {
            AddFormCommand.RaiseCanExecuteChanged();
            OnPropertyChanged(nameof(FormsText));
            OnEdited();
        };
    }

    public ObservableCollection<FeedbackFormEditor> Forms { get; } = new();
    public ObservableCollection<FeedbackFieldViewModel> Preview { get; } = new();
    public RelayCommand AddFormCommand { get; }
    public string FormsText => $"Types de demande · {Forms.Count} / {8}";
    public override bool HasSplitLayout => Forms.Count > 0;

    public FeedbackFormEditor? SelectedForm
    {
        get => _selectedForm;
        set
        {
            // A null value is ignored, so losing the list selection never clears the preview. Only
            // an actual change rebuilds the preview.
            if (value is not null && SetProperty(ref _selectedForm, value))
            {
                RefreshPreview();
            }
        }
    }

    public AsyncRelayCommand ReloadCommand { get; }
    public AsyncRelayCommand PublishCommand { get; }
    public RelayCommand DiscardCommand { get; }
    public RelayCommand RestoreOriginalCommand { get; }

    public string? StatusMessage
    {
        get => _statusMessage;
        private set
        {
            if (SetProperty(ref _statusMessage, value))
            {
                OnPropertyChanged(nameof(HasStatus));
            }
        }
    }

    public bool HasStatus => !string.IsNullOrEmpty(_statusMessage);

    public bool HasConflict
    {
        get => _hasConflict;
        private set
        {
            if (SetProperty(ref _hasConflict, value))
            {
                PublishCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public bool IsDirty => _isDirty;
    public bool IsEditable => !IsBusy;
    public bool ShowPublishingDisabled => _state is { PublishingEnabled: false };

    public string PublishedText
    {
        get
        {
            if (_state is null)
            {
                return "";
            }
            var document = _state.Document;
            // Revision 0 means that nothing has been published yet. Otherwise the date and the
            // author are each appended only when they are known.
            if (document.Revision == 0)
            {
                return "Formulaires d'origine : rien n'a encore été publié depuis ce menu.";
            }
            // The fixed pattern with InvariantCulture keeps the day/month order and the literal
            // "à" whatever the machine culture is, after conversion to local time.
            string? date = document.UpdatedAt?.ToLocalTime().ToString("dd/MM/yyyy 'à' HH:mm",
                System.Globalization.CultureInfo.InvariantCulture);
            return $"Révision {document.Revision} publiée"
                + (date is null ? "" : " le " + date) + (_state.UpdatedBy is null ? "" : " par " + _state.UpdatedBy) + ".";
        }
    }

    public string? PublicUrl => _state?.PublicUrl;

    public IReadOnlyList<string> ValidationErrors
    {
        get => _validationErrors;
        private set
        {
            _validationErrors = value;
            OnPropertyChanged(nameof(ValidationErrors));
            OnPropertyChanged(nameof(HasValidationErrors));
            PublishCommand.RaiseCanExecuteChanged();
        }
    }

    public bool HasValidationErrors => _validationErrors.Count > 0;

    public IReadOnlyList<string> Warnings
    {
        get => _warnings;
        private set
        {
            _warnings = value;
            OnPropertyChanged(nameof(Warnings));
            OnPropertyChanged(nameof(HasWarnings));
        }
    }

    public bool HasWarnings => _warnings.Count > 0;

    // Aperçu : identique à ce que voient les joueurs dans le panneau « Aide ».
    public string PreviewTitle
        => _selectedForm is null ? "" : "Aperçu · " + _selectedForm.Title;
    public string PreviewTitleHint => _selectedForm?.TitleHint ?? "";
    public bool PreviewTechByDefault => _selectedForm?.TechByDefault ?? false;
    /// <summary>
    /// Hidden takes precedence over the attachment note. With no selection both flags read false,
    /// which gives the text saying screenshots are not offered.
    /// </summary>
    public string PreviewNote => (_selectedForm?.Hidden ?? false)
        ? "Ce type est masqué : les joueurs ne le voient pas."
        : ((_selectedForm?.AllowAttachments ?? false)
            ? "Les joueurs voient aussi les captures d'écran (3 au plus) et les informations techniques."
            : "Captures d'écran non proposées pour ce type. Les joueurs voient aussi les informations techniques.");

    protected override async Task OnActivatedAsync(bool firstTime)
    {
        // Only the first activation loads, so returning to the panel keeps an unpublished draft.
        if (firstTime)
        {
            await ReloadAsync();
        }
    }

    private Task ReloadAsync()
    {
        // An unpublished draft is dropped only after confirmation. Refusing leaves both the draft
        // and the state untouched.
        if (_isDirty && !Context.Dialogs.Confirm("Abandonner les modifications ?",
                "Les formulaires modifiés n'ont pas été publiés : les modifications seront perdues.", "Abandonner"))
        {
            return Task.CompletedTask;
        }
        return RunAsync(async () =>
        {
            StatusMessage = null;
            var state = await Context.Session.GetFeedbackFormsAsync();
            Apply(state);
        });
    }

    private void Apply(FeedbackFormsState state)
    {
        _state = state;
        HasConflict = false;
        // Each form is snapshotted separately for the marks on each editor, and the whole list
        // once for the panel's dirty flag. Reordering the types alone therefore makes the panel
        // dirty without marking any editor.
        _publishedForms = state.Document.Forms.ToDictionary(f => f.Kind, Snapshot, StringComparer.Ordinal);
        _publishedJson = Snapshot(state.Document.Forms);
        // The snapshots are set before the editors are rebuilt. The OnEdited call inside
        // LoadEditors therefore compares against the new baseline, and after a publish the draft
        // reads as clean.
        LoadEditors(state.Document.Forms);
        foreach (var name in new[] { nameof(ShowPublishingDisabled), nameof(PublishedText), nameof(PublicUrl) })
        {
            OnPropertyChanged(name);
        }
        RestoreOriginalCommand.RaiseCanExecuteChanged();
    }

    // Charge les éditeurs (au premier chargement, après une publication ou après « Annuler les
    // modifications »), en gardant le type sélectionné s'il existe encore.
    private void LoadEditors(IEnumerable<FeedbackForm> forms)
    {
        // The selected kind is remembered before the clear, so the same type stays selected after
        // a reload. If that type is gone the first one is selected, or none when the list is
        // empty.
        string? selectedKind = _selectedForm?.Kind;
        _suspendChanges = true;
        try
        {
            Forms.Clear();
            foreach (var form in forms)
            {
                // An editor is marked new when its kind is not among the published forms, for
                // example a built-in type brought back by RestoreOriginal that was never
                // published.
                Forms.Add(new FeedbackFormEditor(form, OnEdited, EditorActions, !_publishedForms.ContainsKey(form.Kind)));
            }
        }
        finally
        {
            _suspendChanges = false;
        }
        // The field is set directly, bypassing the setter's null guard, so an empty list leaves no
        // selection. The OnEdited call below refreshes the preview.
        _selectedForm = Forms.FirstOrDefault(f => f.Kind == selectedKind) ?? Forms.FirstOrDefault();
        OnPropertyChanged(nameof(SelectedForm));
        SplitLayoutChanged();
        OnEdited();
    }

    private void OnEdited()
    {
        if (_suspendChanges)
        {
            return;
        }
        OnPropertyChanged(nameof(PreviewNote));
        // Every editor is rebuilt into a FeedbackForm. Zip pairs each editor with its own build
        // because both follow the order of Forms.
        var built = Forms.Select(f => f.Build()).ToList();
        foreach (var (editor, form) in Forms.Zip(built))
        {
            // An editor is dirty when its kind was never published, or when its JSON differs from
            // the published form of the same kind.
            editor.IsDirty = !_publishedForms.TryGetValue(form.Kind, out var published)
                             || published != Snapshot(form);
        }
        // Without a loaded state there is no published baseline, so the panel is never dirty.
        SetDirty(_state is not null && Snapshot(built) != _publishedJson);

        var errors = new List<string>();
        // The draft is validated as the document that would be published next: its revision is one
        // above the loaded one, or 1 before any load.
        FeedbackFormRules.Validate(new FeedbackFormsDocument
        {
            Revision = (_state?.Document.Revision ?? 0) + 1,
            Forms = built
        }, errors);
        // Identical messages are listed only once.
        ValidationErrors = errors.Distinct().ToList();
        Warnings = WarningsOf(built);
        RefreshPreview();
    }

    private void SetDirty(bool value)
    {
        if (_isDirty == value)
        {
            return;
        }
        _isDirty = value;
        OnPropertyChanged(nameof(IsDirty));
        PublishCommand.RaiseCanExecuteChanged();
        DiscardCommand.RaiseCanExecuteChanged();
    }

    // Avis non bloquants sous forme de texte : on signale les mots qui suggèrent qu'une demande
    // attrapera des données personnelles, et les types visibles sans aucun champ.
    private static IReadOnlyList<string> WarningsOf(IReadOnlyList<FeedbackForm> forms)
    {
        var warnings = new List<string>();
        foreach (var form in forms)
        {
            // Searched case-insensitively for every word in PersonalDataWords: the form's label,
            // description and title hint, plus each field's label, hint and choice labels. One
            // warning per form lists every word found in it.
            var texts = new[] { form.Label, form.Description, form.TitleHint }
                .Concat(form.Fields.SelectMany(f => new[] { f.Label, f.Hint ?? "" }.Concat(f.Choices.Select(o => o.Label))));
            var found = FeedbackFormRules.PersonalDataWords
                .Where(w => texts.Any(t => t.Contains(w, StringComparison.OrdinalIgnoreCase))).ToList();
            if (found.Count > 0)
            {
                warnings.Add($"« {form.Label} » mentionne « {string.Join(" », « ", found)} » : les demandes sont anonymes, ne demandez "
                             + "aucune donnée personnelle (adresse e-mail, mot de passe, identifiant de compte, téléphone…).");
            }
            // Only visible types get the empty-form warning; a hidden type with no field is left
            // alone.
            if (!form.Hidden && form.Fields.Count == 0)
            {
                warnings.Add($"« {form.Label} » n'a aucun champ : les joueurs n'écriront qu'un titre.");
            }
        }
        return warnings;
    }

    /// <summary>
    /// The preview is built from the draft through Build(), so it shows the form as it would be
    /// published rather than the last published version.
    /// </summary>
    private void RefreshPreview()
    {
        Preview.Clear();
        if (_selectedForm is not null)
        {
            foreach (var field in _selectedForm.Build().Fields)
            {
                Preview.Add(new FeedbackFieldViewModel(field));
            }
        }
        foreach (var name in new[] { nameof(PreviewTitle), nameof(PreviewTitleHint), nameof(PreviewTechByDefault), nameof(PreviewNote) })
        {
            OnPropertyChanged(name);
        }
    }

    private void Discard()
    {
        if (_state is null)
        {
            return;
        }
        if (!Context.Dialogs.Confirm("Annuler les modifications ?",
                "Les formulaires reviennent à ceux actuellement publiés. Les modifications non publiées seront perdues.", "Annuler les modifications"))
        {
            return;
        }
        StatusMessage = null;
        // Reloads the editors from the last published document. It leaves _state and the snapshots
        // as they are, so the draft becomes clean again.
        LoadEditors(_state.Document.Forms);
    }

    private void RestoreOriginal()
    {
        if (!Context.Dialogs.Confirm("Revenir aux formulaires d'origine ?",
                "Les types de demande redeviennent les quatre d'origine (avis, demande d'évolution, bug, autre), avec leurs noms, icônes et champs d'origine ; les types ajoutés disparaissent. Rien n'est envoyé avant « Publier » ; les demandes déjà reçues ne changent pas.",
                "Revenir à l'origine"))
        {
            return;
        }
        StatusMessage = null;
        // Loads the built-in forms without touching _state or the snapshots, so the panel becomes
        // dirty whenever they differ from what is published. Types missing from the built-in list
        // drop out of the draft.
        LoadEditors(FeedbackForms.All);
    }

    /// <summary>
    /// A new actions object is built on every read. It routes the move, remove and icon buttons of
    /// each editor back to this view model.
    /// </summary>
    private FeedbackFormEditorActions EditorActions => new(MoveForm, RemoveForm, ImportIcon);

    private void AddForm()
    {
        if (Forms.Count >= 8)
        {
            return;
        }
        // Kinds already used in the draft, in the published document or in the built-in list are
        // all skipped. For example, with type_1 and type_2 taken, the new type is type_3.
        var kinds = new HashSet<string>(
            Forms.Select(f => f.Kind).Concat(_publishedForms.Keys).Concat(FeedbackForms.All.Select(f => f.Kind)),
            StringComparer.Ordinal);
        int number = 1;
        while (kinds.Contains($"type_{number}"))
        {
            number++;
        }
        // The new type starts with a single multiline "message" field, so it does not trigger the
        // warning about a type with no field.
        var editor = new FeedbackFormEditor(new FeedbackForm($"type_{number}", "Nouveau type", "Décrivez votre demande.",
                "Forum", "", false, new[] { new FeedbackField("message", "Message",
                    FeedbackFieldKind.Multiline, true, null, 2000, null, 5) }),
            OnEdited, EditorActions, isNew: true);
        Forms.Add(editor);
        // Selecting through the setter rebuilds the preview for the new type.
        SelectedForm = editor;
    }

    private void MoveForm(FeedbackFormEditor form, int delta)
    {
        var index = Forms.IndexOf(form);
        var target = index + delta;
        // Moves past either end of the list, and editors that are not in the list, are ignored.
        // For example, a delta of -1 on the first type does nothing.
        if (index < 0 || target < 0 || target >= Forms.Count)
        {
            return;
        }
        Forms.Move(index, target);
    }

    private void RemoveForm(FeedbackFormEditor form)
    {
        // The last remaining type cannot be removed.
        if (Forms.Count <= 1)
        {
            return;
        }
        if (!Context.Dialogs.Confirm("Supprimer ce type de demande ?",
                $"« {form.Title} » ne sera plus proposé aux joueurs après la publication. Les demandes déjà reçues de ce type restent consultables (avec leur formulaire d'alors). Pour le retirer seulement un temps, masquez-le plutôt.",
                "Supprimer", destructive: true))
        {
            return;
        }
        // The index is read before the removal so the selection falls on the type that took its
        // place, or on the new last one. For example, removing the third of three types selects
        // the second.
        int index = Forms.IndexOf(form);
        Forms.Remove(form);
        if (ReferenceEquals(_selectedForm, form))
        {
            SelectedForm = Forms[Math.Min(index, Forms.Count - 1)];
        }
    }

    // Importe une icône personnalisée : fichier .ico d'au plus 1 Mo, converti en PNG puis
    // enregistré en base64 dans le formulaire.
    private void ImportIcon(FeedbackFormEditor form)
    {
        string? path = Context.Dialogs.PickOpenFile(
            $"Icône du type « {form.Title} » : fichier .ico contenant une image de {64} × {64} pixels",
            "Icône Windows (*.ico)|*.ico");
        if (path is null)
        {
            return;
        }
        string? error;
        byte[]? png = null;
        try
        {
            // The checks go from cheapest to costliest: the extension first, then a size of at
            // most 1 MiB, then decoding. FromIco returns an error message, or null with the PNG
            // bytes in png.
            if (!string.Equals(Path.GetExtension(path), ".ico", StringComparison.OrdinalIgnoreCase))
            {
                error = "Seuls les fichiers .ico sont acceptés.";
            }
            else if (new FileInfo(path).Length > 1048576L)
            {
                error = $"Fichier trop volumineux (au plus {1024} Ko).";
            }
            else
            {
                error = FeedbackIcons.FromIco(File.ReadAllBytes(path), out png);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            error = "Lecture du fichier impossible : " + exception.Message;
        }
        if (error is not null)
        {
            Context.Dialogs.ShowMessage("Icône refusée", error, ModuleMessageKind.Error);
            return;
        }
        // Reached only when no error was set, that is when FromIco reported success.
        form.SetCustomIcon(Convert.ToBase64String(png!));
    }

    private async Task PublishAsync()
    {
        // Returns early without a state or with validation errors, as the command's guard does.
        if (_state is null || _validationErrors.Count > 0)
        {
            return;
        }
        // The forms are built once. The same list feeds both the list of hidden types in the
        // dialog and the request.
        var forms = Forms.Select(f => f.Build()).ToList();
        var hiddenNames = forms.Where(f => f.Hidden).Select(f => $"« {f.Label} »").ToList();
        var text = "Les formulaires seront signés avec la clé de ce PC puis publiés : les launchers des joueurs les utiliseront à la prochaine ouverture de la fenêtre « Aide »."
            + " Les demandes déjà reçues gardent leur formulaire d'origine."
            + (hiddenNames.Count > 0
                ? "\n\nTypes masqués (plus proposés aux joueurs) : " + string.Join(", ", hiddenNames) + "."
                : "");
        if (!Context.Dialogs.Confirm("Publier les formulaires ?", text, "Publier"))
        {
            return;
        }
        if (!await ConfirmPlayerSigningAsync("feedback-forms", "Publier quand même"))
        {
            return;
        }
        await RunAsync(async () =>
        {
            StatusMessage = null;
            try
            {
                // The revision last loaded is sent as the expected one. On success Apply adopts
                // the returned state, which makes the draft clean, and the status message is set
                // after that.
                var state = await Context.Session.PublishFeedbackFormsAsync(forms, _state.Document.Revision);
                Apply(state);
                StatusMessage = $"Formulaires publiés (révision {state.Document.Revision}) : les joueurs les verront à la prochaine "
                                + "ouverture de la fenêtre « Aide ».";
            }
            catch (ApiException exception) when (exception.Code == "revision_conflict")
            {
                // This flag disables Publish until a reload applies a fresh state. The exception
                // is then rethrown, so RunAsync receives it like any other failure.
                HasConflict = true;
                throw;
            }
        });
    }

    protected override void OnBusyChanged()
    {
        // Each command's guard reads IsBusy, so every command is re-evaluated whenever the busy
        // state changes.
        ReloadCommand.RaiseCanExecuteChanged();
        PublishCommand.RaiseCanExecuteChanged();
        DiscardCommand.RaiseCanExecuteChanged();
        RestoreOriginalCommand.RaiseCanExecuteChanged();
        AddFormCommand.RaiseCanExecuteChanged();
        OnPropertyChanged(nameof(IsEditable));
    }

    /// <summary>
    /// Uses the API's JSON options for both single forms and lists. Two snapshots are equal exactly
    /// when their serialized text matches, including the order of the forms.
    /// </summary>
    private static string Snapshot(object value) => System.Text.Json.JsonSerializer.Serialize(value, ApiJson.Options);
}
