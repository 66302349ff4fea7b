using System.Collections.ObjectModel;
using GameLauncher.ApiClient;
using GameLauncher.Contracts;
using GameLauncher.Contracts.Feedback;
using GameLauncher.Core.Utils;
using GameLauncher.Mvvm;

namespace GameLauncher.Modules.Feedback;

/// <summary>Un type de demande proposé à l'utilisateur (« Un bug », « Une question »… ou un type propre au jeu).</summary>
public sealed class FeedbackKindChoice
{
    public FeedbackKindChoice(FeedbackForm form, Action<FeedbackForm> select)
    {
        Form = form;
        // Read once when the choice is built; a null result makes the view fall back to the icon
        // key.
        CustomIcon = form.CustomIconBytes();
        // The callback receives the form captured here, so selecting a kind always hands back this
        // exact instance, which Choose compares by reference.
        SelectCommand = new RelayCommand(() => select(form));
    }

    public FeedbackForm Form { get; }

    /// <summary>Texte affiché : libellé du formulaire.</summary>
    public string Label => Form.Label;
    public string Description => Form.Description;
    public string IconKey => Form.IconKey;

    /// <summary>Image personnalisée du formulaire, ou <c>null</c> pour l'icône de repli.</summary>
    public byte[]? CustomIcon { get; }

    public bool HasCustomIcon => CustomIcon != null;

    public RelayCommand SelectCommand { get; }
}

public sealed class FeedbackFormViewModel : ObservableObject, IDisposable
{
    private readonly IFeedbackSender _sender;
    private readonly IScreenshotSource? _screenshots;
    private readonly IFeedbackFormsSource? _formsSource;
    private readonly FeedbackTechInfo _tech;
    private CancellationTokenSource? _sending;

    /// <summary>Tâche de chargement initiale des formulaires (visible pour les tests et l'interface).</summary>
    public Task FormsLoad { get; private set; }

    /// <summary>Révision des formulaires affichés.</summary>
    public long FormsRevision => _forms.Revision;

    private bool _isLoadingForms;

    public bool IsLoadingForms
    {
        get => _isLoadingForms;
        private set => SetProperty(ref _isLoadingForms, value);
    }

    /// <summary>Charge (ou recharge) les formulaires actifs.</summary>
    private async Task LoadFormsAsync(bool refresh)
    {
        // Set before the await so the view shows loading while the server is queried; the finally
        // clears it on every outcome.
        IsLoadingForms = true;
        try
        {
            // The null-forgiving operator relies on callers: the constructor only starts a load
            // when a forms source was given, and the resend path checks _formsSource first.
            ApplyForms(await _formsSource!.LoadAsync(refresh, CancellationToken.None) ?? FeedbackFormRules.Defaults());
        }
        catch (Exception ex)
        {
            // Any load failure, cancellation included, is logged and replaced by the built-in
            // forms, so the window always has kinds to offer.
            Log.Warn($"Formulaires des demandes : {ex.Message} (formulaires d'origine utilisés).");
            ApplyForms(FeedbackFormRules.Defaults());
        }
        finally
        {
            IsLoadingForms = false;
        }
    }

    private void ApplyForms(FeedbackFormsDocument forms)
    {
        // Replaced before Kinds is rebuilt, so FormsRevision and later submissions use the same
        // revision as the displayed list.
        _forms = forms;
        // Old choices are dropped whole; each new choice captures its own form instance, which
        // keeps Choose's reference check consistent with the list shown.
        Kinds.Clear();

        foreach (FeedbackForm form in forms.Visible)
        {
            Kinds.Add(new FeedbackKindChoice(form, Choose));
        }

        OnPropertyChanged(nameof(FormsRevision));
    }

    /// <summary>Après un rechargement, le serveur peut avoir retouché le formulaire qu'on remplit : on le reprend (champs conservés) ou on revient au choix.</summary>
    private void RebuildCurrentForm()
    {
        if (_form == null)
        {
            return;
        }

        // Matched by Kind, not by reference: after a reload every form is a new instance even when
        // the kind is unchanged.
        FeedbackForm? fresh = _forms.Visible.FirstOrDefault(f => f.Kind == _form.Kind);
        if (fresh == null)
        {
            Form = null;
            Fields.Clear();
            Step = FeedbackStep.ChooseKind;
            ErrorMessage = "Ce type de demande n'est plus proposé : choisissez-en un autre.";
            return;
        }

        // Champs saisis avant, par identifiant.
        Dictionary<string, FeedbackFieldViewModel> previous = Fields.ToDictionary(f => f.Id, StringComparer.Ordinal);
        // Form is set before fields are rebuilt so the title, icon and attachment flags follow the
        // republished form.
        Form = fresh;
        Fields.Clear();

        foreach (FeedbackField field in fresh.Fields)
        {
            var vm = new FeedbackFieldViewModel(field);
            if (previous.TryGetValue(field.Id, out FeedbackFieldViewModel? old))
            {
                // Only fields whose id survives keep their input; new fields start empty and
                // removed ones are dropped.
                vm.RestoreFrom(old);
            }

            Fields.Add(vm);
        }

        // The request is not resent automatically; the user must review the new fields and press
        // Send again.
        ErrorMessage = "Le formulaire vient d'être mis à jour : vérifiez votre saisie, puis cliquez de nouveau sur « Envoyer ».";
    }

    public FeedbackFormViewModel(
        FeedbackTarget target,
        IFeedbackSender sender,
        FeedbackTechInfo? tech = null,
        IScreenshotSource? screenshots = null,
        IFeedbackFormsSource? forms = null)
    {
        Target = target;
        _sender = sender;
        _screenshots = screenshots;
        _formsSource = forms;

        // Both commands pass null when there is no screenshot source, which AddScreenshot treats
        // as nothing to add.
        AddFileCommand = new RelayCommand(() => AddScreenshot(_screenshots?.PickFile()), () => CanAddScreenshot);
        PasteCommand = new RelayCommand(() => AddScreenshot(_screenshots?.FromClipboard(), fromClipboard: true), () => CanAddScreenshot);

        // La collection sert à deux choses : l'envoi, et la bande de vignettes — on prévient les deux.
        Attachments.CollectionChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(HasAttachments));
            OnPropertyChanged(nameof(AttachmentsText));
            OnPropertyChanged(nameof(CanAddScreenshot));
            AddFileCommand.RaiseCanExecuteChanged();
            PasteCommand.RaiseCanExecuteChanged();
        };

        // Collected once per window; TechPreview and the submission both read this same snapshot.
        _tech = tech ?? FeedbackTech.Collect(target.LauncherVersion, target.InstalledVersion);

        // Send needs a chosen form, no send in flight and the Fill step; these are re-evaluated
        // through RaiseCommands.
        SendCommand = new AsyncRelayCommand(SendAsync, () => _form != null && !_isSending && _step == FeedbackStep.Fill);
        BackCommand = new RelayCommand(Back, () => !_isSending && _step == FeedbackStep.Fill);
        CloseCommand = new RelayCommand(() => CloseRequested?.Invoke());

        // Formulaires d'origine d'abord (la page s'anime tout de suite) ; une version plus récente du serveur remplace aussitôt.
        ApplyForms(_forms);
        // Without a source, FormsLoad is already complete and the built-in forms stay in place.
        FormsLoad = forms == null ? Task.CompletedTask : LoadFormsAsync(refresh: false);
    }

    public FeedbackTarget Target { get; }

    /// <summary>« Demande pour : X » : le titre d'introduction du formulaire — la demande vise toujours un jeu.</summary>
    public string GameText => "Demande pour : " + Target.GameName;

    /// <summary>Demande de fermeture de la fenêtre.</summary>
    public event Action? CloseRequested;

    // --- Étapes -----------------------------------------------------------

    private FeedbackStep _step;

    public FeedbackStep Step
    {
        get => _step;
        private set
        {
            // Returns early when the step does not change, so no notifications or command
            // refreshes are raised.
            if (!SetProperty(ref _step, value))
            {
                return;
            }

            OnPropertyChanged(nameof(IsChoosingKind));
            OnPropertyChanged(nameof(IsFilling));
            OnPropertyChanged(nameof(IsDone));
            RaiseCommands();
        }
    }

    public bool IsChoosingKind => _step == FeedbackStep.ChooseKind;
    public bool IsFilling => _step == FeedbackStep.Fill;
    public bool IsDone => _step == FeedbackStep.Done;

    // --- Choix du type ------------------------------------------------------

    /// <summary>Formulaires actifs, du serveur ou ceux d'origine.</summary>
    private FeedbackFormsDocument _forms = FeedbackFormRules.Defaults();

    /// <summary>
    /// Rebuilt on every ApplyForms; it only contains the document's Visible forms.
    /// </summary>
    public ObservableCollection<FeedbackKindChoice> Kinds { get; } = [];

    public ObservableCollection<FeedbackFieldViewModel> Fields { get; } = [];

    private FeedbackForm? _form;

    public FeedbackForm? Form
    {
        get => _form;
        private set
        {
            if (!SetProperty(ref _form, value))
            {
                return;
            }

            OnPropertyChanged(nameof(FormTitle));
            OnPropertyChanged(nameof(FormIconKey));
            OnPropertyChanged(nameof(FormCustomIcon));
            OnPropertyChanged(nameof(HasFormCustomIcon));
            OnPropertyChanged(nameof(TitleHint));
            OnPropertyChanged(nameof(AttachmentsAllowed));
            OnPropertyChanged(nameof(CanAddScreenshot));
            AddFileCommand.RaiseCanExecuteChanged();
            PasteCommand.RaiseCanExecuteChanged();
        }
    }

    /// <summary>Titre du formulaire choisi, ou « Aide » avant le choix.</summary>
    public string FormTitle => _form?.Label ?? "Aide";

    /// <summary>
    /// Fallback icon key used before any form is chosen.
    /// </summary>
    public string FormIconKey => _form?.IconKey ?? "MessageQuestion";

    /// <summary>Image du formulaire choisi, ou <c>null</c> pour l'icône de repli.</summary>
    public byte[]? FormCustomIcon => _form?.CustomIconBytes();

    public bool HasFormCustomIcon => FormCustomIcon != null;

    public string TitleHint => _form?.TitleHint ?? string.Empty;

    private void Choose(FeedbackForm form)
    {
        // Kind changes are ignored during a send, because the submission already in flight
        // references the current form.
        if (_isSending)
        {
            return;
        }

        // Going back and picking the same form keeps the input; a different instance, including a
        // reloaded copy of the same kind, resets fields, tech choice and errors.
        if (!ReferenceEquals(form, _form))
        {
            // Changer de formulaire : on repart des champs, sans garder une réponse à une question qui n'existe pas.
            Form = form;
            Fields.Clear();
            foreach (FeedbackField field in form.Fields)
            {
                Fields.Add(new FeedbackFieldViewModel(field));
            }

            IncludeTech = form.TechByDefault;
            TitleError = null;
            ErrorMessage = null;
        }

        // Reached even when the form is unchanged, so Back followed by the same choice returns to
        // Fill with the input intact.
        Step = FeedbackStep.Fill;
    }

    private void Back()
    {
        ErrorMessage = null;
        Step = FeedbackStep.ChooseKind;
    }

    // --- Contenu ------------------------------------------------------------

    private string _title = string.Empty;

    public string Title
    {
        get => _title;
        set
        {
            // Null is stored as an empty string, so _title is never null for Trim and validation.
            if (!SetProperty(ref _title, value ?? string.Empty))
            {
                return;
            }

            // Any edit clears the title error; it reappears only on the next Validate.
            TitleError = null;
            OnPropertyChanged(nameof(TitleLengthText));
        }
    }

    public int TitleMaxLength => 120;

    /// <summary>Compteur « 42 / 120 » sous le champ.</summary>
    public string TitleLengthText => $"{_title.Trim().Length} / 120";

    private string? _titleError;

    public string? TitleError
    {
        get => _titleError;
        private set
        {
            if (SetProperty(ref _titleError, value))
            {
                OnPropertyChanged(nameof(HasTitleError));
            }
        }
    }

    public bool HasTitleError => !string.IsNullOrEmpty(_titleError);

    private bool _includeTech;

    /// <summary>Joindre les informations techniques (version du launcher et du jeu, système, langue).</summary>
    public bool IncludeTech
    {
        get => _includeTech;
        set => SetProperty(ref _includeTech, value);
    }

    /// <summary>Le détail exact joint si la case est cochée — montré à l'utilisateur, transparence avant tout.</summary>
    public string TechPreview
    {
        get
        {
            // Une information par ligne, séparées par \n.
            var lines = new[]
            {
                _tech.LauncherVersion != null ? "Version du launcher : " + _tech.LauncherVersion : null,
                "Version du jeu : " + (_tech.GameVersion ?? "non installé"),
                _tech.Os != null ? "Système : " + _tech.Os : null,
                _tech.Language != null ? "Langue : " + _tech.Language : null,
            };
            // Lines whose value is unknown are left out; the game version line is always present,
            // showing "non installé" when the version is null.
            return string.Join('\n', lines.Where(l => l != null));
        }
    }

    public string PrivacyText => "Demande anonyme : aucun compte, aucune adresse IP enregistrée avec votre demande. N'écrivez pas d'informations personnelles (e-mail, nom, téléphone…). Nous lisons toutes les demandes, mais ne pouvons pas y répondre.";

    // --- Captures d'écran ---------------------------------------------------

    public ObservableCollection<FeedbackAttachmentDraft> Attachments { get; } = [];

    /// <summary>Capacité de joindre des images (fabrique livrée par le shell graphique). Sans elle, le canal reste un pur texte.</summary>
    public bool ScreenshotsAvailable => _screenshots != null;

    /// <summary>Le formulaire choisi accepte-t-il les captures ? Un formulaire de diagnostic, par exemple, envoie du texte seul.</summary>
    public bool AttachmentsAllowed => ScreenshotsAvailable && (_form?.AllowAttachments ?? true);

    public bool HasAttachments => Attachments.Count > 0;

    /// <summary>
    /// Capped at 3; the collection handler re-raises this when the count changes.
    /// </summary>
    public bool CanAddScreenshot => AttachmentsAllowed && !_isSending && Attachments.Count < 3;

    /// <summary>« 2 / 3 · PNG, JPEG, BMP, GIF ou WebP · 4 Mo au plus après conversion » : les formats acceptés.</summary>
    public string AttachmentsText => $"{Attachments.Count} / 3 · PNG, JPEG, BMP, GIF ou WebP · 4 Mo au plus après conversion";

    /// <summary>Rappel sous les captures : métadonnées retirées, contenu à vérifier par l'utilisateur.</summary>
    public string ScreenshotPrivacyText => "Les captures sont converties et débarrassées de leurs métadonnées (position, appareil, date) avant l'envoi. Vérifiez qu'elles ne montrent pas d'informations personnelles (pseudo, e-mail, fenêtres ouvertes…).";

    public RelayCommand AddFileCommand { get; }
    public RelayCommand PasteCommand { get; }

    private string? _attachmentError;

    public string? AttachmentError
    {
        get => _attachmentError;
        private set
        {
            if (SetProperty(ref _attachmentError, value))
            {
                OnPropertyChanged(nameof(HasAttachmentError));
            }
        }
    }

    public bool HasAttachmentError => !string.IsNullOrEmpty(_attachmentError);

    private string? _attachmentWarning;

    /// <summary>Capture(s) refusée(s) par le serveur alors que la demande était envoyée : prévenir, sans faire comme si rien ne s'était passé.</summary>
    public string? AttachmentWarning
    {
        get => _attachmentWarning;
        private set
        {
            if (SetProperty(ref _attachmentWarning, value))
            {
                OnPropertyChanged(nameof(HasAttachmentWarning));
            }
        }
    }

    public bool HasAttachmentWarning => !string.IsNullOrEmpty(_attachmentWarning);

    /// <summary>
    /// Ajoute une capture. <paramref name="fromClipboard"/> ne sert qu'au message d'erreur :
    /// « le presse-papiers ne contient pas d'image » rassure là où « résultat absent » restait muet.
    /// </summary>
    public void AddScreenshot(ScreenshotResult? result, bool fromClipboard = false)
    {
        // Null means a cancelled file pick or a clipboard without an image; only the clipboard
        // case reports an error.
        if (result == null)
        {
            // Ctrl+V sans image : on le dit (l'utilisateur vient d'appuyer, il attend un retour).
            // Un clic sur « Ajouter un fichier » annulé ne produit rien — pas de message qui traîne.
            if (fromClipboard)
            {
                AttachmentError = "Le presse-papiers ne contient pas d'image.";
            }

            return;
        }

        // Checked after the null case, so a cancelled pick at the limit shows no error; this also
        // rejects additions while sending or when the form forbids attachments.
        if (!CanAddScreenshot)
        {
            AttachmentError = "3 captures au plus.";
            return;
        }

        if (result.Error != null || result.Bytes == null)
        {
            AttachmentError = result.Name + " : " + (result.Error ?? "image illisible.");
            return;
        }

        // Métadonnées retirées et image convertie, sans dépendance graphique.
        string? error = FeedbackImages.Sanitize(result.Bytes, out FeedbackImages.ImageInfo info, out byte[] clean);
        if (error != null)
        {
            AttachmentError = result.Name + " : " + error;
            return;
        }

        AttachmentError = null;
        Attachments.Add(new FeedbackAttachmentDraft(result.Name, clean, info, draft =>
        {
            // Removal is ignored while sending, so the list stays equal to what is being uploaded.
            if (!_isSending)
            {
                Attachments.Remove(draft);
            }
        }));
    }

    // --- Envoi ---------------------------------------------------------------

    public AsyncRelayCommand SendCommand { get; }
    public RelayCommand BackCommand { get; }
    public RelayCommand CloseCommand { get; }

    private bool _isSending;

    public bool IsSending
    {
        get => _isSending;
        private set
        {
            if (!SetProperty(ref _isSending, value))
            {
                return;
            }

            OnPropertyChanged(nameof(IsEditable));
            OnPropertyChanged(nameof(CanAddScreenshot));
            AddFileCommand.RaiseCanExecuteChanged();
            PasteCommand.RaiseCanExecuteChanged();
            RaiseCommands();
        }
    }

    public bool IsEditable => !_isSending;

    private string? _errorMessage;

    public string? ErrorMessage
    {
        get => _errorMessage;
        private set
        {
            if (SetProperty(ref _errorMessage, value))
            {
                OnPropertyChanged(nameof(HasError));
            }
        }
    }

    public bool HasError => !string.IsNullOrEmpty(_errorMessage);

    private string? _reference;

    /// <summary>Référence affichée à l'écran de confirmation.</summary>
    public string? Reference
    {
        get => _reference;
        private set => SetProperty(ref _reference, value);
    }

    // --- Validation et envoi -------------------------------------------------

    public bool Validate()
    {
        bool ok = true;

        // Cleaned to one line of at most 120 characters; null or fewer than 5 characters after
        // cleaning fails.
        string? title = ApiText.CleanLine(_title, 120);
        if (title == null || title.Length < 5)
        {
            TitleError = string.IsNullOrWhiteSpace(_title) ? "Titre obligatoire." : "5 à 120 caractères sur une ligne.";
            ok = false;
        }

        foreach (FeedbackFieldViewModel field in Fields)
        {
            // &= rather than early exit, so every field runs Check and shows its own error in one
            // pass.
            ok &= field.Check();
        }

        return ok;
    }

    /// <summary>La demande telle qu'elle partira. <c>null</c> s'il manque quelque chose (message dans <see cref="ErrorMessage"/>).</summary>
    public FeedbackSubmission? BuildSubmission()
    {
        if (_form == null)
        {
            return null;
        }

        var submission = new FeedbackSubmission
        {
            GameId = Target.GameId,
            Kind = _form.Kind,
            FormVersion = 1,
            FormRevision = _forms.Revision,
            Title = _title,
            Fields = Fields
                .Where(f => f.Value is { Length: > 0 })
                .ToDictionary(f => f.Id, f => f.Value!),
            Tech = _includeTech ? _tech : null,
        };

        // Mêmes règles que le serveur.
        var reasons = new List<string>();
        FeedbackSubmission? checkedSubmission = FeedbackRules.Validate(submission, _form, reasons);
        if (checkedSubmission == null)
        {
            // Only the first reason is shown; null means the rules returned no submission and gave
            // no reason.
            ErrorMessage = reasons.FirstOrDefault();
        }

        return checkedSubmission;
    }

    private async Task SendAsync()
    {
        if (_form == null || _isSending)
        {
            return;
        }

        ErrorMessage = null;
        if (!Validate())
        {
            ErrorMessage = "Vérifiez les champs signalés.";
            return;
        }

        FeedbackSubmission? submission = BuildSubmission();
        if (submission == null)
        {
            return;
        }

        IsSending = true;
        // Created after the checks pass, so Dispose only cancels a request that is actually being
        // sent.
        _sending = new CancellationTokenSource();
        try
        {
            // Attachments are dropped if the current form no longer allows them; the count drives
            // the partial-failure warning.
            IReadOnlyList<byte[]> attachments = AttachmentsAllowed
                ? Attachments.Select(a => a.Content).ToList()
                : [];
            FeedbackSent sent = await _sender.SendAsync(submission, attachments, _sending.Token);

            Reference = sent.Reference;
            // Example: 3 planned and 1 sent gives "2 capture(s) sur 3", followed by the server
            // reason when one is given.
            AttachmentWarning = sent.AttachmentsSent < attachments.Count
                ? $"{attachments.Count - sent.AttachmentsSent} capture(s) sur {attachments.Count} n'ont pas pu être envoyées{(sent.AttachmentError == null ? "." : " (" + sent.AttachmentError + ").")} La demande, elle, est bien enregistrée."
                : null;
            Log.Info($"[{Target.GameId}] Demande envoyée ({_form.Kind}) : {Reference}, {sent.AttachmentsSent} capture(s)");
            Step = FeedbackStep.Done;
        }
        catch (OperationCanceledException) when (_sending.IsCancellationRequested)
        {
            // Annulé volontairement (fermeture) : rien à signaler.
        }
        catch (ApiException ex) when (ex.Code == "feedback_form_changed" && _formsSource != null)
        {
            // Le serveur venait de republier les formulaires entre l'écran et l'envoi : on relit et on reprend.
            Log.Info($"[{Target.GameId}] Formulaires des demandes republiés pendant la saisie : relus.");
            // Reload first, then rebuild, so the form is matched against the republished document;
            // the input is kept for a manual resend.
            await LoadFormsAsync(refresh: true);
            RebuildCurrentForm();
        }
        catch (Exception ex)
        {
            Log.Warn($"[{Target.GameId}] Envoi d'une demande impossible : {ex.Message}");
            ErrorMessage = Describe(ex);
        }
        finally
        {
            // Disposed and cleared before IsSending is reset, so a later Dispose finds no token
            // source.
            _sending.Dispose();
            _sending = null;
            IsSending = false;
        }
    }

    /// <summary>Message lisible pour une erreur d'envoi — jamais le texte d'exception brut technique.</summary>
    public static string Describe(Exception ex)
    {
        // Le message du serveur n'est repris tel quel que pour une limite de débit ou une requête refusée (400).
        if (ex is ApiException api)
        {
            // Status 0 is treated as no reply from the server; it takes priority over any code.
            switch (api.Status)
            {
                case 0: return "Impossible de joindre le serveur. Vérifiez votre connexion Internet, puis réessayez : votre saisie est conservée.";
                case 429: return !string.IsNullOrEmpty(api.Message) && api.Code == "rate_limited" ? api.Message : "Vous avez envoyé plusieurs demandes récemment : patientez un peu avant d'en envoyer une autre.";
            }

            // Ordered checks: availability, then server-side overload, then specific codes, then
            // the server message for 400.
            if (api.Code == "not_configured" || api.Status == 404)
            {
                return "L'envoi des demandes n'est pas disponible pour le moment. Réessayez plus tard.";
            }

            if (api.Code == "feedback_full" || api.Status >= 500)
            {
                return "Le service des demandes est momentanément indisponible. Réessayez plus tard : votre saisie est conservée.";
            }

            switch (api.Code)
            {
                case "proof_invalid":
                    return "Vérification anti-spam échouée : cliquez de nouveau sur « Envoyer ».";
                case "feedback_form_changed":
                    // Normalement rattrapé par la relecture dans SendAsync ; message de secours.
                    return "Le formulaire vient d'être mis à jour : fermez puis rouvrez la fenêtre « Aide » (votre saisie est à refaire).";
            }

            if (api.Status == 400)
            {
                // Only for a 400 is the server's text shown as is.
                return api.Message;
            }
        }

        return "L'envoi a échoué. Réessayez dans un instant : votre saisie est conservée.";
    }

    private void RaiseCommands()
    {
        SendCommand.RaiseCanExecuteChanged();
        BackCommand.RaiseCanExecuteChanged();
    }

    /// <summary>Annule un envoi en cours (fermeture de la fenêtre).</summary>
    public void Dispose()
    {
        try
        {
            // The send may dispose the source between the null check and Cancel; that exception is
            // swallowed.
            _sending?.Cancel();
        }
        catch (ObjectDisposedException)
        {
        }
    }
}

/// <summary>Informations techniques jointes. Le libellé est technique, volontairement non localisé.</summary>
public static class FeedbackTech
{
    public static FeedbackTechInfo Collect(string? launcherVersion, string? gameVersion) => new()
    {
        LauncherVersion = FeedbackRules.SafeVersion(launcherVersion),
        GameVersion = FeedbackRules.SafeVersion(gameVersion),
        Os = FeedbackRules.SafeOs(DescribeOs()),
        Language = FeedbackRules.SafeLanguage(System.Globalization.CultureInfo.CurrentUICulture.Name),
    };

    /// <summary>« Windows 11 64 bits (10.0.22631) » : pas de nom de machine ni d'utilisateur, jamais un chemin du disque.</summary>
    public static string DescribeOs()
    {
        Version? version = Environment.OSVersion.Version;
        string bits = Environment.Is64BitOperatingSystem ? "64 bits" : "32 bits";

        if (OperatingSystem.IsWindows())
        {
            // Windows 11 a repris le numéro de version Windows 10 : seul le build (22000+) les distingue.
            string windows = version.Major == 10 && version.Build >= 22000 ? "Windows 11"
                           : version.Major == 10 ? "Windows 10"
                           : "Windows";
            return $"{windows} {bits} ({version.Major}.{version.Minor}.{version.Build})";
        }

        // Hors Windows, on prend la description du runtime (« Linux 6.8.0-45-generic #45… ») dont on garde le premier mot.
        string description = System.Runtime.InteropServices.RuntimeInformation.OSDescription;
        // Only the first word of the description is kept, so kernel strings and host details are
        // not sent.
        return $"{description.Split(' ', 2)[0]} {bits}";
    }
}

/// <summary>Étapes de la fenêtre : choix du type, saisie, confirmation.</summary>
public enum FeedbackStep
{
    ChooseKind = 0,
    Fill = 1,
    Done = 2,
}
