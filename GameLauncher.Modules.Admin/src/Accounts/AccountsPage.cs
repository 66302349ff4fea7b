/*
 * View models behind the account and device pages. AccountsPanelBase holds the shared busy state,
 * the status report and the one-time invitation display. It runs key approval, key revocation and
 * invitation deletion through ApplyAsync: clear the report, run the server call, then on success
 * set the report and reload through the subclass's ReloadAsync. AdminKeyItem and InvitationItem
 * turn server summaries into display text and per-row commands that call back into the owning
 * page. InvitationCodeViewModel shows a newly created code with copy and dismiss commands, and
 * AccountTexts supplies the French labels and date format.
 */
using System.Globalization;
using GameLauncher.ApiClient;
using GameLauncher.Contracts.Dtos;
using GameLauncher.Contracts.Security;
using GameLauncher.Mvvm;
using GameLauncher.Modules;
using GameLauncher.Modules.Admin.Services;

namespace GameLauncher.Modules.Admin.Accounts;

/// <summary>Textes de la gestion des comptes et des appareils.</summary>
public static class AccountTexts
{
    /// <summary>Indication affichée à la place de l'empreinte quand la clé est en attente sur ce PC-ci.</summary>
    public const string OwnPendingText = "Empreinte affichée sur le nouveau PC : saisissez-la ci-dessous pour l'approuver.";

    /// <summary>
    /// Converts to the PC's time zone before formatting; the quoted 'à' is literal, so the result
    /// reads like "dd/MM/yyyy à HH:mm" with fixed invariant digits.
    /// </summary>
    public static string Date(DateTimeOffset value) => value.ToLocalTime().ToString("dd/MM/yyyy 'à' HH:mm", CultureInfo.InvariantCulture);

    /// <summary>
    /// Unknown statuses fall through unchanged, so a new server value still shows, only
    /// untranslated.
    /// </summary>
    public static string Status(string status) => status switch
    {
        "active" => "Actif",
        "pending" => "En attente d'approbation",
        "revoked" => "Révoqué",
        _ => status,
    };

    /// <summary>
    /// Unknown roles give an empty hint rather than the raw code.
    /// </summary>
    public static string RoleHint(string role) => role switch
    {
        "owner" => "tous les droits, dont la gestion des administrateurs",
        "admin" => "jeux, notes de version, publication et journal d'audit",
        "editor" => "informations des jeux et notes de version",
        _ => "",
    };

    /// <summary>
    /// Whitespace-only labels count as missing, just like null.
    /// </summary>
    public static string KeyLabel(string? label) => string.IsNullOrWhiteSpace(label) ? "Appareil sans nom" : label;
}

/// <summary>Base commune des pages Comptes et Mes appareils.</summary>
public abstract class AccountsPanelBase : AdminPanelViewModel
{
    /// <summary>
    /// At most one freshly created code is shown per page; ShowInvitation replaces it and its
    /// dismiss action clears it.
    /// </summary>
    private InvitationCodeViewModel? _createdInvitation;
    private string? _statusMessage;

    protected AccountsPanelBase(IAdminContext context)
        : base(context)
    {
        // Refresh goes through RunAsync like the other actions and is disabled while a run is in
        // progress.
        RefreshCommand = new AsyncRelayCommand(ScrollingToTop(() => RunAsync(ReloadAsync)), () => !IsBusy);
    }

    public AsyncRelayCommand RefreshCommand { get; }

    public bool CanEdit => !IsBusy;

    /// <summary>Compte-rendu d'une action réussie.</summary>
    public string? StatusMessage
    {
        get => _statusMessage;
        protected set
        {
            // SetProperty returns false for an unchanged value; returning early avoids re-raising
            // HasStatus and scrolling again for the same message.
            if (!SetProperty(ref _statusMessage, value))
            {
                return;
            }

            OnPropertyChanged(nameof(HasStatus));
            // Clearing the report does not scroll; only a new message brings the page back to the
            // top so it is seen.
            if (value is not null)
            {
                RequestScrollToTop();
            }
        }
    }

    /// <summary>
    /// An empty string counts as no report, so HasStatus can be false while StatusMessage is not
    /// null.
    /// </summary>
    public bool HasStatus => !string.IsNullOrEmpty(StatusMessage);

    public InvitationCodeViewModel? CreatedInvitation
    {
        get => _createdInvitation;
        private set
        {
            if (!SetProperty(ref _createdInvitation, value))
            {
                return;
            }

            OnPropertyChanged(nameof(HasCreatedInvitation));
            // Subclasses recompute their buttons here, since some depend on whether a code is on
            // screen.
            OnCommandsChanged();
        }
    }

    public bool HasCreatedInvitation => _createdInvitation is not null;

    /// <summary>
    /// A busy change flips CanEdit and the refresh command, then lets the page recompute its own
    /// buttons.
    /// </summary>
    protected override void OnBusyChanged()
    {
        OnPropertyChanged(nameof(CanEdit));
        RefreshCommand.RaiseCanExecuteChanged();
        OnCommandsChanged();
    }

    /// <summary>Recharge la page depuis le serveur.</summary>
    protected abstract Task ReloadAsync();

    /// <summary>
    /// Appelée quand l'état occupé/libre ou l'invitation affichée change :
    /// les pages y recalculent l'état de leurs boutons.
    /// </summary>
    protected virtual void OnCommandsChanged()
    {
    }

    /// <summary>
    /// Reloads on every activation, not only the first; firstTime is not used.
    /// </summary>
    protected override Task OnActivatedAsync(bool firstTime) => RunAsync(ReloadAsync);

    /// <summary>
    /// Exécute une action, puis recharge — avec le compte-rendu commun.
    /// Renvoie <c>true</c> quand l'action a réussi (les pages qui doivent rouvrir un dialogue après une erreur s'en servent).
    /// </summary>
    protected async Task<bool> ApplyAsync(Func<Task> change, string success)
    {
        // Clearing first keeps an earlier success message from sitting next to a new error.
        StatusMessage = null;

        // RunAsync reports whether the change completed; on false there is no success message and
        // no reload.
        var done = await RunAsync(change);
        if (!done)
        {
            return false;
        }

        StatusMessage = success;
        // The reload's own outcome is ignored, so true means the change succeeded even if the
        // refresh afterwards fails.
        await RunAsync(ReloadAsync);
        return true;
    }

    protected void ShowInvitation(InvitationCreated created, string title, string instructions)
    {
        StatusMessage = null;
        // The dismiss callback clears the property on this page, which is the only place the code
        // is kept.
        CreatedInvitation = new InvitationCodeViewModel(
            created.Code,
            title,
            instructions,
            created.Invitation.ExpiresAt,
            Context.Dialogs,
            () => CreatedInvitation = null);
    }

    internal async Task ApproveAsync(AdminKeyItem key)
    {
        StatusMessage = null;

        // A null result is treated as incomplete input; validation runs before the dialog, so a
        // malformed fingerprint never reaches the confirmation.
        var typed = AdminKeys.NormalizeFingerprint(key.FingerprintInput);
        if (typed is null)
        {
            ErrorMessage = "Empreinte incomplète : saisissez les 20 caractères (5 groupes de 4) affichés sur le nouvel appareil.";
            return;
        }

        if (!Context.Dialogs.Confirm(
                $"Approuver l'appareil « {key.Label} » ?",
                $"{key.AdminName} pourra se connecter depuis cet appareil.\n\nN'approuvez que si l'empreinte vous a été communiquée par la personne elle-même (téléphone, message), et non recopiée depuis un message reçu d'un inconnu.",
                "Approuver",
                "Annuler",
                destructive: false))
        {
            return;
        }

        // The normalized fingerprint is sent, not the raw text the user typed.
        await ApplyAsync(
            () => Context.Session.ApproveKeyAsync(key.AdminId, key.KeyId, typed),
            $"Appareil « {key.Label} » de {key.AdminName} approuvé.");
    }

    internal async Task RevokeKeyAsync(AdminKeyItem key)
    {
        // The old report is cleared only after confirmation, by ApplyAsync; cancelling leaves it
        // on screen.
        if (!Context.Dialogs.Confirm(
                $"Révoquer l'appareil « {key.Label} » ?",
                $"{key.AdminName} ne pourra plus se connecter depuis cet appareil ; les sessions qui l'utilisent sont fermées immédiatement. Une clé révoquée ne peut pas être réactivée.",
                "Révoquer",
                "Annuler",
                destructive: true))
        {
            return;
        }

        await ApplyAsync(
            () => Context.Session.RevokeKeyAsync(key.AdminId, key.KeyId),
            $"Appareil « {key.Label} » de {key.AdminName} révoqué.");
    }

    internal async Task DeleteInvitationAsync(InvitationItem invitation)
    {
        if (!Context.Dialogs.Confirm(
                "Supprimer l'invitation ?",
                $"{invitation.Title} : le code ne pourra plus être utilisé.",
                "Supprimer",
                "Annuler",
                destructive: true))
        {
            return;
        }

        await ApplyAsync(
            async () =>
            {
                // Déjà prise par un enregistrement entre-temps : le résultat voulu (plus d'invitation) est atteint.
                try
                {
                    // Any failure other than 404 propagates to RunAsync, so no success message is
                    // shown.
                    await Context.Session.DeleteInvitationAsync(invitation.Id);
                }
                catch (ApiException ex) when (ex.Status == 404)
                {
                }
            },
            "Invitation supprimée.");
    }
}

/// <summary>Une clé d'appareil, prête à afficher.</summary>
public sealed class AdminKeyItem : ObservableObject
{
    /// <summary>
    /// Suffix appended to DetailText; it stays null for rows other than the current session's.
    /// </summary>
    private readonly string? _fingerprintWarning;
    private string _fingerprintInput = "";

    /// <summary>
    /// Built by a page, which decides whether approving and revoking are allowed and which hint and
    /// pending text to show.
    /// </summary>
    internal AdminKeyItem(AccountsPanelBase page, Guid adminId, string adminName, AdminKeySummary key, bool isCurrentSession, bool canApprove, string? approveHint, bool canRevoke, string pendingText)
    {
        // Only the row for this PC's own session uses the fingerprint computed locally; every
        // other row relies on the server's.
        var localFingerprint = isCurrentSession ? page.Context.Session.LocalFingerprint : null;
        // Both sides are normalized before the ordinal comparison. If neither normalizes, both are
        // null, they compare equal and no warning is shown.
        if (localFingerprint is not null
            && key.Fingerprint is not null
            && !string.Equals(
                AdminKeys.NormalizeFingerprint(localFingerprint),
                AdminKeys.NormalizeFingerprint(key.Fingerprint),
                StringComparison.Ordinal))
        {
            _fingerprintWarning = $" · ATTENTION : le serveur annonce une autre empreinte ({key.Fingerprint})";
        }
        else if (localFingerprint is not null)
        {
            _fingerprintWarning = " · empreinte calculée sur ce PC";
        }

        // Fallback order: the local fingerprint, then the server's, then the caller's pendingText
        // when neither exists.
        FingerprintText = localFingerprint ?? key.Fingerprint ?? pendingText;

        AdminId = adminId;
        AdminName = adminName;
        KeyId = key.KeyId;
        Label = AccountTexts.KeyLabel(key.Label);
        Status = key.Status;
        IsCurrentSession = isCurrentSession;
        Fingerprint = localFingerprint ?? key.Fingerprint;

        AddedText = $"Ajouté le {AccountTexts.Date(key.AddedAt)}";
        LastUsedText = key.LastUsedAt is { } lastUsed ? $"Dernière connexion le {AccountTexts.Date(lastUsed)}" : "Jamais utilisé";

        // The approve button and hint exist only for pending keys. Revoke is never offered for an
        // already revoked key or for the device running this session.
        CanApprove = canApprove && IsPending;
        ApproveHint = IsPending ? approveHint : null;
        CanRevoke = canRevoke && !IsRevoked && !isCurrentSession;

        // Commands route back to the page so its busy handling and reload apply. CanApprove and
        // CanRevoke are fixed at construction, so button states change only when new items are
        // built.
        ApproveCommand = new AsyncRelayCommand(() => page.ApproveAsync(this), () => CanApprove);
        RevokeCommand = new AsyncRelayCommand(() => page.RevokeKeyAsync(this), () => CanRevoke);
    }

    public Guid AdminId { get; }
    public string AdminName { get; }
    public string KeyId { get; }
    public string Label { get; }
    public string Status { get; }
    public string StatusText => IsCurrentSession ? "Cet appareil (session en cours)" : AccountTexts.Status(Status);
    public bool IsPending => Status == "pending";
    public bool IsActive => Status == "active";
    public bool IsRevoked => Status == "revoked";
    public bool IsCurrentSession { get; }

    /// <summary>
    /// Pour la session en cours, l'empreinte calculée sur ce PC ; sinon celle annoncée par le serveur.
    /// </summary>
    public string? Fingerprint { get; }
    public string FingerprintText { get; }
    public string AddedText { get; }
    public string LastUsedText { get; }
    /// <summary>
    /// For example "Ajouté le … · Jamais utilisé · clé K1 · empreinte calculée sur ce PC" for this
    /// PC's own key.
    /// </summary>
    public string DetailText => $"{AddedText} · {LastUsedText} · clé {KeyId}{_fingerprintWarning}";

    public bool CanApprove { get; }
    public string? ApproveHint { get; }
    public bool HasApproveHint => !string.IsNullOrEmpty(ApproveHint);
    public bool CanRevoke { get; }

    public string FingerprintInput
    {
        get => _fingerprintInput;
        // A null from the binding becomes "", so ApproveAsync always normalizes a non-null string.
        set => SetProperty(ref _fingerprintInput, value ?? "");
    }

    public AsyncRelayCommand ApproveCommand { get; }
    public AsyncRelayCommand RevokeCommand { get; }
}

/// <summary>Une invitation en attente — lien d'équipe ou code « nouvel appareil ».</summary>
public sealed class InvitationItem
{
    /// <param name="withAudit">Ajoute au détail qui a créé l'invitation, et quand.</param>
    internal InvitationItem(AccountsPanelBase page, InvitationSummary invitation, bool canDelete = true, bool withAudit = false)
    {
        Id = invitation.Id;
        // An invitation aimed at an existing admin is a new-device code; otherwise it is a team
        // invitation whose title also names the role.
        IsDevice = invitation.ForAdminId is not null;
        Title = IsDevice
            ? $"Nouvel appareil de {invitation.DisplayName}"
            : $"Invitation de {invitation.DisplayName} ({AdminTexts.Role(invitation.Role, invitation.RoleName)})";
        // With withAudit, appends the creation date and, when recorded, the creator; otherwise
        // only the expiry appears.
        DetailText = $"Valable jusqu'au {AccountTexts.Date(invitation.ExpiresAt)}"
            + (withAudit ? $" · créée le {AccountTexts.Date(invitation.CreatedAt)}" + (invitation.CreatedBy is null ? "" : $" par {invitation.CreatedBy}") : "");
        CanDelete = canDelete;
        DeleteCommand = new AsyncRelayCommand(() => page.DeleteInvitationAsync(this), () => CanDelete);
    }

    public Guid Id { get; }
    /// <summary>Code « nouvel appareil » plutôt que lien d'équipe.</summary>
    public bool IsDevice { get; }
    public string Title { get; }
    public string DetailText { get; }
    public bool CanDelete { get; }
    public AsyncRelayCommand DeleteCommand { get; }
}

/// <summary>Code d'invitation tout juste créé — affiché une seule fois.</summary>
public sealed class InvitationCodeViewModel : ObservableObject
{
    private readonly IModuleDialogs _dialogs;
    private bool _copied;

    internal InvitationCodeViewModel(string code, string title, string instructions, DateTimeOffset expiresAt, IModuleDialogs dialogs, Action dismiss)
    {
        Code = code;
        Title = title;
        Instructions = instructions;
        // The expiry text is computed once; the code itself is never fetched again.
        ExpiresText = $"Valable une seule fois, jusqu'au {AccountTexts.Date(expiresAt)}. Il ne sera plus affiché.";
        _dialogs = dialogs;

        CopyCommand = new RelayCommand(Copy);
        DismissCommand = new RelayCommand(dismiss);
    }

    public string Code { get; }
    public string Title { get; }
    public string Instructions { get; }
    public string ExpiresText { get; }

    public bool Copied
    {
        get => _copied;
        private set => SetProperty(ref _copied, value);
    }

    public RelayCommand CopyCommand { get; }
    public RelayCommand DismissCommand { get; }

    /// <summary>
    /// Copied stays true once set; each new invitation gets a new view model, which starts at
    /// false.
    /// </summary>
    private void Copy()
    {
        _dialogs.CopyToClipboard(Code);
        Copied = true;
    }
}
