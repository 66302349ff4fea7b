/*
 * Builds the admin dashboard: who is signed in, which server is in use, which games are
 * configured, and how many key approvals, invitations, feedback requests and maintenance notices
 * are pending. The constructor computes the parts that do not change: permission labels, the game
 * list and navigation commands that are enabled only when the target panel exists. RefreshAsync
 * runs on first activation or through RefreshCommand. It fetches server info, then admin data if
 * the session may manage admins, then feedback if it is readable, then maintenance, and finally
 * stamps LastRefresh. Each fetched value goes through a private setter that also notifies the text
 * properties that depend on it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using GameLauncher.ApiClient;
using GameLauncher.Contracts.Dtos;
using GameLauncher.Contracts.Feedback;
using GameLauncher.Contracts.Maintenance;
using GameLauncher.Modules.Admin.Accounts;
using GameLauncher.Modules.Admin.Services;
using GameLauncher.Mvvm;


namespace GameLauncher.Modules.Admin.ViewModels;

/// <summary>Tableau de bord : qui est connecté, sur quel serveur, sur quels jeux.</summary>
public sealed class DashboardPanelViewModel : AdminPanelViewModel
{
    public const string PanelId = "admin.dashboard";

    private int _pendingApprovals;
    private int _activeInvitations;
    private string? _lastRefresh;
    private string? _maintenanceText;
    private bool _hasNewFeedback;
    private string _serverVersion = "…";
    private string _serverId = "…";
    private string _feedbackText = "…";

    public DashboardPanelViewModel(IAdminContext context)
        : base(context)
    {
        var profile = context.Session.Profile;
        Permissions = profile.Permissions.Select(AdminTexts.Permission).ToList();
        // Only the host name is shown for a manifest URL that parses as absolute. Any other string
        // is shown unchanged.
        Games = context.Games
            .Select(g => new DashboardGame(
                g.GameName,
                g.GameId,
                System.Uri.TryCreate(g.ManifestUrl, UriKind.Absolute, out var uri) ? uri.Host : g.ManifestUrl))
            .ToList();
        // Refresh is disabled while IsBusy is true. OnBusyChanged re-queries this predicate.
        RefreshCommand = new AsyncRelayCommand(ScrollingToTop(RefreshAsync), () => !IsBusy);
        // The navigation targets must match the panel ids checked by the matching CanOpen/CanRead
        // properties. Otherwise a command could be enabled for a missing panel.
        OpenAdminsCommand = new RelayCommand(() => context.Navigate("admins.manage"), () => CanOpenAdmins);
        OpenDevicesCommand = new RelayCommand(() => context.Navigate("admins.devices"), () => CanOpenDevices);
        OpenFeedbackCommand = new RelayCommand(() => context.Navigate("feedback.requests"), () => CanReadFeedback);
        OpenMaintenanceCommand = new RelayCommand(() => context.Navigate("maintenance"), () => CanOpenMaintenance);
    }

    public bool CanOpenMaintenance => Context.Panels.Any(p => p.Id == "maintenance");
    public RelayCommand OpenMaintenanceCommand { get; }

    public string? MaintenanceText
    {
        get => _maintenanceText;
        private set
        {
            // IsMaintenanceActive is derived from this field, so it is re-notified only when the
            // text actually changes.
            if (SetProperty(ref _maintenanceText, value))
            {
                OnPropertyChanged(nameof(IsMaintenanceActive));
            }
        }
    }

    /// <summary>
    /// Maintenance counts as active exactly when a message was built. A disabled or absent
    /// document, or a swallowed API error, leaves the text null.
    /// </summary>
    public bool IsMaintenanceActive => _maintenanceText != null;

    private async Task RefreshMaintenanceAsync()
    {
        try
        {
            MaintenanceState state = await Context.Session.GetMaintenanceAsync();
            MaintenanceDocument? document = state.Document;
            // With Enabled true, Since set and UpdatedBy set, the text reads "Maintenance en cours
            // depuis le <date> (activée par <name>) : …". If Since and UpdatedBy are null, only
            // the opening and the closing sentence remain.
            MaintenanceText = document is { Enabled: true }
                ? "Maintenance en cours" + (document.Since is { } since ? $" depuis le {AccountTexts.Date(since)}" : "")
                  + (state.UpdatedBy != null ? $" (activée par {state.UpdatedBy})" : "")
                  + " : les joueurs ne peuvent ni installer, ni mettre à jour, ni lancer les jeux."
                : null;
        }
        catch (ApiException error) when (!ApiErrorText.IsSessionLost(error))
        {
            // API errors other than a lost session just hide the banner. Session-loss errors and
            // non-API exceptions propagate out of RefreshAsync.
            MaintenanceText = null;
        }
    }

    /// <summary>
    /// Both the permission and the presence of the feedback panel are required, so a user with the
    /// permission but no panel gets neither the refresh nor the command.
    /// </summary>
    public bool CanReadFeedback
        => Context.Session.Has("feedback.read")
           && Context.Panels.Any(p => p.Id == "feedback.requests");

    public RelayCommand OpenFeedbackCommand { get; }

    public string FeedbackText
    {
        get => _feedbackText;
        private set => SetProperty(ref _feedbackText, value);
    }

    public bool HasNewFeedback
    {
        get => _hasNewFeedback;
        private set => SetProperty(ref _hasNewFeedback, value);
    }

    private async Task RefreshFeedbackAsync()
    {
        try
        {
            FeedbackOverview overview = await Context.Session.GetFeedbackOverviewAsync();
            // This is set before the Enabled check, so it can be true even when reception is
            // disabled on the server.
            HasNewFeedback = overview.Games.Any(g => g.New > 0);
            if (!overview.Enabled)
            {
                FeedbackText = "Réception désactivée sur le serveur (LauncherApi:Feedback:Enabled).";
                return;
            }

            // Ids are matched to configured names case-insensitively, and an id not configured
            // locally is shown as-is. ToDictionary throws if two configured games share an id that
            // differs only by case.
            Dictionary<string, string> names = Context.Games.ToDictionary(
                g => g.GameId, g => g.GameName, StringComparer.OrdinalIgnoreCase);
            // For example, a game with New = 2 and Open = 5 gives "<name> : 2 nouvelles (5 à
            // traiter)". The game parts are joined with " · ".
            var parts = overview.Games
                .Select(g => (names.TryGetValue(g.GameId, out var name) ? name : g.GameId)
                             + " : "
                             + (g.New switch
                             {
                                 0 => "aucune nouvelle",
                                 1 => "1 nouvelle",
                                 _ => $"{g.New} nouvelles",
                             })
                             + $" ({g.Open} à traiter)")
                .ToList();
            // The storage-full suffix is appended whether or not any game is listed.
            FeedbackText = (parts.Count == 0 ? "Aucun jeu ne reçoit de demandes." : string.Join(" · ", parts))
                + (overview.StorageFull ? " · plafond atteint : nouvelles demandes refusées" : "");
        }
        catch (ApiException error) when (!ApiErrorText.IsSessionLost(error))
        {
            // A 404 is read as a server without the feedback endpoint. Other API errors are shown
            // through ApiErrorText.Describe.
            FeedbackText = error.Status == 404
                ? "Serveur à mettre à jour pour les demandes des joueurs."
                : ApiErrorText.Describe(error);
        }
    }

    public bool CanOpenAdmins => Context.Panels.Any(p => p.Id == "admins.manage");
    public bool CanOpenDevices => Context.Panels.Any(p => p.Id == "admins.devices");

    public RelayCommand OpenAdminsCommand { get; }
    public RelayCommand OpenDevicesCommand { get; }

    public string DisplayName => Context.Session.Profile.DisplayName;
    public string Initials => AdminTexts.Initials(DisplayName);
    public string RoleText => AdminTexts.Role(Context.Session.Profile.Role, Context.Session.Profile.RoleName);
    public IReadOnlyList<string> Permissions { get; }
    /// <summary>
    /// Falls back to the label "Clé" when the key has no label, and always appends the key id.
    /// </summary>
    public string KeyText => (Context.Session.Profile.KeyLabel ?? "Clé") + " · " + Context.Session.Profile.KeyId;
    // Le serveur corrige l'horloge de sorte qu'il faut ramener ses heures à l'horloge du poste pour les afficher.
    public string SessionText => $"Ouverte au plus tard jusqu'à {(Context.Session.ExpiresAt - Context.Session.ClockOffset).ToLocalTime():HH:mm}";
    public string ServerOrigin => Context.Client.Origin;
    public string ServerVersion { get => _serverVersion; private set => SetProperty(ref _serverVersion, value); }
    public string ServerId { get => _serverId; private set => SetProperty(ref _serverId, value); }

    public string LauncherVersion => Context.LauncherVersion;
    public IReadOnlyList<DashboardGame> Games { get; }

    public bool CanManageAdmins => Context.Session.Has("admins.manage");
    public int PendingApprovals
    {
        get => _pendingApprovals;
        private set
        {
            // HasPendingApprovals and PendingText both depend on this count.
            if (SetProperty(ref _pendingApprovals, value))
            {
                OnPropertyChanged(nameof(HasPendingApprovals));
                OnPropertyChanged(nameof(PendingText));
            }
        }
    }

    public int ActiveInvitations
    {
        get => _activeInvitations;
        private set
        {
            if (SetProperty(ref _activeInvitations, value))
            {
                OnPropertyChanged(nameof(PendingText));
            }
        }
    }

    public bool HasPendingApprovals => PendingApprovals > 0;

    /// <summary>
    /// For example, 0 pending and 0 invitations gives the "Aucune clé…" sentence, while 3 pending
    /// and 1 invitation gives "3 clés attendent votre approbation · 1 invitation(s) en cours.".
    /// </summary>
    public string PendingText => PendingApprovals switch
    {
        0 => ActiveInvitations == 0 ? "Aucune clé en attente, aucune invitation en cours."
            : $"Aucune clé en attente · {ActiveInvitations} invitation(s) en cours.",
        1 => $"1 clé attend votre approbation · {ActiveInvitations} invitation(s) en cours.",
        _ => $"{PendingApprovals} clés attendent votre approbation · {ActiveInvitations} invitation(s) en cours.",
    };

    public string? LastRefresh
    {
        get => _lastRefresh;
        private set => SetProperty(ref _lastRefresh, value);
    }

    public AsyncRelayCommand RefreshCommand { get; }

    protected override void OnBusyChanged() => RefreshCommand.RaiseCanExecuteChanged();

    /// <summary>
    /// Later activations keep the previous values until a manual refresh.
    /// </summary>
    protected override Task OnActivatedAsync(bool firstTime) => firstTime ? RefreshAsync() : Task.CompletedTask;

    /// <summary>
    /// The steps run in order, so an exception from GetInfoAsync ends the lambda before the admin,
    /// feedback and maintenance steps and before LastRefresh is stamped.
    /// </summary>
    public Task RefreshAsync() => RunAsync(async () =>
    {
        ServerInfo info = await Context.Client.GetInfoAsync();
        ServerVersion = info.ServerVersion;
        // For example, a 20-character id is cut to its first 8 characters. Ids of 8 or fewer are
        // kept whole.
        ServerId = info.ServerId.Length > 8 ? info.ServerId[..8] : info.ServerId;

        // Without admins.manage the two counts keep their previous values, which start at 0.
        if (CanManageAdmins)
        {
            List<AdminSummary> admins = await Context.Session.ListAdminsAsync();
            List<InvitationSummary> invitations = await Context.Session.ListInvitationsAsync();
            // Only non-revoked admins contribute. For example, an active admin with keys {pending,
            // active} and a revoked admin with {pending} give 1.
            PendingApprovals = admins
                .Where(a => a.Status != "revoked")
                .SelectMany(a => a.Keys)
                .Count(k => k.Status == "pending");
            ActiveInvitations = invitations.Count;
        }

        if (CanReadFeedback)
        {
            await RefreshFeedbackAsync();
        }

        await RefreshMaintenanceAsync();
        // Uses the local clock, unlike SessionText, which corrects the server time.
        LastRefresh = $"Actualisé à {System.DateTime.Now:HH:mm}";
    });
}
