using System;
using System.Net.Http;
using System.Threading.Tasks;
using GameLauncher.ApiClient;
using GameLauncher.Contracts.Maintenance;
using GameLauncher.Modules.Admin.Accounts;
using GameLauncher.Mvvm;

namespace GameLauncher.Modules.Admin.Maintenance;

/// <summary>
/// Panneau « Maintenance » : activer le mode maintenance (tous les launchers affichent la page de
/// maintenance, au-dessus de tout), modifier le message affiché, le terminer.
/// </summary>
public sealed class MaintenancePanelViewModel : AdminPanelViewModel
{
    public const string PanelId = "maintenance";

    private MaintenanceState? _state; // dernier état reçu du serveur
    private string _message = "";
    private string? _messageError;
    private string? _statusMessage;

    public MaintenancePanelViewModel(IAdminContext context) : base(context)
    {
        // Refresh runs through RunAsync here, while the publish commands reach RunAsync inside
        // PublishAsync, so all four share the busy flag.
        RefreshCommand = new AsyncRelayCommand(ScrollingToTop(() => RunAsync(ReloadAsync)), () => !IsBusy);
        // Enabling needs a loaded state that allows publishing and no maintenance already on.
        EnableCommand = new AsyncRelayCommand(ScrollingToTop(EnableAsync), () => !IsBusy && CanPublish && !IsActive);
        // Updating also needs a valid message that differs from the one players see, so
        // resubmitting the same text stays disabled.
        UpdateMessageCommand = new AsyncRelayCommand(ScrollingToTop(UpdateMessageAsync), () => !IsBusy && CanPublish && IsActive && IsMessageChanged);
        DisableCommand = new AsyncRelayCommand(ScrollingToTop(DisableAsync), () => !IsBusy && CanPublish && IsActive);
    }

    public AsyncRelayCommand RefreshCommand { get; }
    public AsyncRelayCommand EnableCommand { get; }
    public AsyncRelayCommand UpdateMessageCommand { get; }
    public AsyncRelayCommand DisableCommand { get; }

    /// <summary>État de la maintenance chargé.</summary>
    public bool IsLoaded => _state is not null;

    /// <summary>La maintenance est activée.</summary>
    public bool IsActive => _state?.Document.Enabled ?? false;

    /// <summary>La publication de fichiers fonctionne : condition pour publier la maintenance.</summary>
    public bool CanPublish => _state?.PublishingEnabled ?? false;

    public bool ShowPublishingDisabled => _state is not null && !_state.PublishingEnabled;

    /// <summary>Adresse du site public publié.</summary>
    public string? PublicUrl => _state?.PublicUrl;

    /// <summary>« Maintenance en cours » / « Launchers accessibles ».</summary>
    public string StateTitle => _state is null ? "Chargement…" : IsActive ? "Maintenance en cours" : "Launchers accessibles";

    /// <summary>Depuis quand / dernière maintenance terminée : l'état en langage clair, date comprise.</summary>
    public string StateText
    {
        get
        {
            if (_state is not { } state) return "";
            var document = state.Document;
            var by = state.UpdatedBy is null ? "" : $" par {state.UpdatedBy}";
            // Revision 0 is treated as the server never having published a maintenance document.
            if (document.Revision == 0)
                return "Le mode maintenance n'a jamais été activé.";
            if (document.Enabled)
            {
                var since = document.Since is { } s ? $"Depuis le {AccountTexts.Date(s)}" : "En cours";
                // The edit date is shown only when the message changed more than a minute after
                // the start. For example, a start at 10:00 and an edit at 10:00:40 show no edit
                // date, but an edit at 10:05 does.
                var modified = document.UpdatedAt is { } updated && document.Since is { } started
                                              && updated - started > TimeSpan.FromMinutes(1)
                    ? $" · message modifié le {AccountTexts.Date(updated)}"
                    : "";
                return $"{since}{by}{modified}.";
            }
            return (document.UpdatedAt is { } ended ? "Dernière maintenance terminée le " + AccountTexts.Date(ended) : "Maintenance terminée") + by + ".";
        }
    }

    /// <summary>
    /// Message tel qu'affiché aux joueurs : celui du serveur, null quand la maintenance est terminée
    /// (tant qu'on ne publie pas de nouveau).
    /// </summary>
    public string? PublishedMessage => IsActive ? _state!.Document.Message : null;

    public string Message
    {
        get => _message;
        set
        {
            // A null value is stored as an empty string, and nothing is recomputed when the text
            // did not change.
            if (!SetProperty(ref _message, value ?? "")) return;
            // The error is recomputed on every keystroke so the field shows it before any publish
            // attempt.
            MaintenanceRules.CleanMessage(_message, out var msg);
            MessageError = msg is null ? null : "Message : " + msg;
            OnPropertyChanged(nameof(MessageCounter));
            OnPropertyChanged(nameof(PreviewMessage));
            OnPropertyChanged(nameof(IsMessageChanged));
            RefreshCommands();
        }
    }

    public string? MessageError
    {
        get => _messageError;
        private set { if (SetProperty(ref _messageError, value)) OnPropertyChanged(nameof(HasMessageError)); }
    }

    public bool HasMessageError => _messageError is not null;

    /// <summary>Compteur de la zone de saisie.</summary>
    public string MessageCounter => $"{_message.Trim().Length} / {MaxMessageLength}";

    public int MaxMessageLength => 300;

    /// <summary>
    /// Le message saisi est valable et diffère du message affiché aux joueurs (null quand la maintenance est
    /// terminée) : on peut le modifier.
    /// </summary>
    public bool IsMessageChanged => MaintenanceRules.CleanMessage(_message, out var error) is var clean
                                    && error is null
                                    && !string.Equals(clean, PublishedMessage, StringComparison.Ordinal);

    // ——— Aperçu de la page affichée aux joueurs.

    public string PreviewTitle => "Maintenance en cours";

    /// <summary>Sous-titre de la page : la maintenance passera, ne pressons pas le joueur.</summary>
    public string PreviewSubtitle => "Merci de revenir plus tard.";

    /// <summary>Texte effectivement affiché : le message saisi, nettoyé.</summary>
    public string? PreviewMessage => MaintenanceRules.CleanMessage(_message, out _);

    public string? StatusMessage
    {
        get => _statusMessage;
        private set { if (SetProperty(ref _statusMessage, value)) OnPropertyChanged(nameof(HasStatus)); }
    }

    public bool HasStatus => !string.IsNullOrEmpty(_statusMessage);

    protected override void OnBusyChanged() => RefreshCommands();

    private void RefreshCommands()
    {
        RefreshCommand.RaiseCanExecuteChanged();
        EnableCommand.RaiseCanExecuteChanged();
        UpdateMessageCommand.RaiseCanExecuteChanged();
        DisableCommand.RaiseCanExecuteChanged();
    }

    protected override Task OnActivatedAsync(bool firstTime) => RunAsync(ReloadAsync);

    private async Task ReloadAsync()
    {
        var state = await Context.Session.GetMaintenanceAsync();
        Apply(state, resetMessage: true);
    }

    /// <summary>Applique un état du serveur : recharge la zone de saisie si demandé.</summary>
    private void Apply(MaintenanceState state, bool resetMessage)
    {
        _state = state;
        // While maintenance is on, the input shows the server's message. When it is off, the draft
        // being typed is kept.
        if (resetMessage) Message = state.Document.Enabled ? state.Document.Message ?? "" : _message;
        // These derived properties all read _state, so each one has to be raised again after it is
        // replaced.
        foreach (var property in new[]
        {
            nameof(IsLoaded), nameof(IsActive), nameof(CanPublish), nameof(ShowPublishingDisabled), nameof(PublicUrl),
            nameof(StateTitle), nameof(StateText), nameof(PublishedMessage), nameof(IsMessageChanged)
        })
            OnPropertyChanged(property);
        RefreshCommands();
    }

    private bool TryCleanMessage(out string clean)
    {
        clean = MaintenanceRules.CleanMessage(_message, out var error);
        MessageError = error is null ? null : "Message : " + error;
        return error is null;
    }

    private async Task EnableAsync()
    {
        var state = _state;
        if (state is null) return;
        StatusMessage = null;
        if (!TryCleanMessage(out var message)) return;
        if (!Context.Dialogs.Confirm("Activer le mode maintenance ?",
                "Tous les launchers des joueurs passeront en mode maintenance au plus tard dans 2 minutes (ceux qui démarrent : aussitôt), pour tous les jeux :"
                + "\n\n• installation, mises à jour, vérification, réparation et lancement des jeux bloqués ;"
                + "\n• paramètres du launcher et des jeux, bouton « Aide » et site officiel indisponibles ;"
                + "\n• seule la désinstallation reste possible, et ce menu d'administration."
                + "\n\nLes téléchargements déjà commencés se terminent et les parties en cours ne sont pas fermées. Les mises à jour du launcher lui-même continuent.",
                "Activer la maintenance", "Annuler", destructive: true))
            return;
        if (!await ConfirmPlayerSigningAsync(PanelId, "Activer quand même")) return;
        // Enabling passes no start time. The base revision lets the server detect that another
        // administrator published in between.
        await PublishAsync(enabled: true, message, since: null, state.Document.Revision,
            "Mode maintenance activé : les launchers des joueurs l'affichent au plus tard dans 2 minutes.");
    }

    private async Task UpdateMessageAsync()
    {
        // The state must be loaded and enabled, and the pattern captures the document whose
        // revision is sent.
        if (_state is not { Document: { Enabled: true } document }) return;
        StatusMessage = null;
        if (!TryCleanMessage(out var message)) return;
        if (!await ConfirmPlayerSigningAsync(PanelId, "Modifier quand même")) return;
        // The current Since is sent back so that changing the message keeps the original start
        // time.
        await PublishAsync(enabled: true, message, document.Since, document.Revision,
            "Message de la maintenance modifié : les launchers des joueurs l'affichent au plus tard dans une minute.");
    }

    private async Task DisableAsync()
    {
        if (_state is not { Document: { Enabled: true } document }) return;
        StatusMessage = null;
        if (!Context.Dialogs.Confirm("Terminer la maintenance ?",
                "Les launchers des joueurs redeviendront utilisables au plus tard dans une minute (installation, mises à jour, lancement des jeux) ; ils rechercheront aussitôt les mises à jour des jeux.",
                "Terminer la maintenance", "Annuler", destructive: false))
            return;
        if (!await ConfirmPlayerSigningAsync(PanelId, "Terminer quand même")) return;
        // The message is sent as null: a finished maintenance has no message.
        await PublishAsync(enabled: false, message: null, since: null, document.Revision,
            "Maintenance terminée : les launchers des joueurs redeviennent utilisables au plus tard dans une minute.");
    }

    private async Task PublishAsync(bool enabled, string? message, DateTimeOffset? since, long baseRevision, string success)
    {
        MaintenanceState? published = null;
        // published is set only inside the lambda, so it is read only when RunAsync reports
        // success.
        var applied = await RunAsync(async () => published = await Context.Session.PublishMaintenanceAsync(enabled, message, since, baseRevision));
        if (!applied)
        {
            // Échec (par exemple un conflit avec un autre administrateur) : on recharge l'état du serveur.
            // Le message en cours de saisie est conservé.
            if (ErrorMessage is not null) await ReloadKeepingMessageAsync();
            return;
        }
        // Terminée : le message redevient vide tant qu'on n'en publie pas un nouveau.
        Apply(published!, resetMessage: true);
        // Apply keeps the draft when maintenance is off, so the input is cleared here on purpose.
        if (!enabled) Message = "";
        StatusMessage = success;
        // Other parts of the launcher are told the state changed only after a successful publish.
        Context.NotifyMaintenanceChanged();
    }

    /// <summary>Rechargement discret après un échec, sans toucher le message saisi.</summary>
    private async Task ReloadKeepingMessageAsync()
    {
        try
        {
            var state = await Context.Session.GetMaintenanceAsync();
            Apply(state, resetMessage: false);
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException or TaskCanceledException)
        {
            // L'échec reste affiché dans le message d'erreur.
        }
    }
}
