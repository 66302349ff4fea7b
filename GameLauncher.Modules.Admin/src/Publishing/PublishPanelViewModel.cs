/*
 * Lets an administrator pick a game, read a release folder from disk, compare it with what the
 * server has online, and then publish it, resume or abandon an interrupted upload, or sign the
 * online manifest. Changing SelectedGame resets the panel, brings back that game's interrupted
 * publication from _interruptedByGame and reloads the online version. InspectAsync builds the
 * LocalRelease that PublishAsync and SignOnlineAsync then use. After each awaited server read, the
 * code checks IsSelected and drops answers for a game that is no longer selected. Command
 * availability follows CanEdit, _isPublishing, _committing, _release and _interrupted, and
 * RefreshCommands re-evaluates it whenever these change.
 */
#pragma warning disable CS1573

using System.Collections.Generic;
using GameLauncher.ApiClient;
using GameLauncher.Contracts.Changelog;
using GameLauncher.Contracts.Publishing;
using GameLauncher.Contracts.Signing;
using GameLauncher.Core.SelfUpdate;
using GameLauncher.Core.Utils;
using GameLauncher.Modules.Admin.Accounts;
using GameLauncher.Modules.Admin.Catalog;
using GameLauncher.Modules.Admin.ViewModels;
using GameLauncher.Mvvm;

namespace GameLauncher.Modules.Admin.Publishing;

/// <summary>
/// Publication d'une nouvelle version à partir du dossier produit par le batch de publication
/// (manifest.json + archive + dossier objects). Le dossier reste sur le poste de l'administrateur ; le serveur
/// ne voit que le protocole de publication (vérifications, objets, archive, commit du manifest).
///
/// <para>La liste des fichiers, leurs tailles et l'exécutable sont validés par le serveur, qui rejoue les mêmes
/// contrôles (GameLauncher.Contracts.Publishing.ManifestCheck) — un dossier que le panneau accepte, le serveur
/// l'accepte.</para>
///
/// <para>La publication <b>reprend là où elle s'est arrêtée</b> (objets déjà envoyés ignorés), et le manifest
/// est mis en ligne en dernier. Une publication interrompue reste affichée (« Publier » la reprend,
/// « Abandonner » la supprime côté serveur).</para>
///
/// <para>Le panneau suit le jeu <b>sélectionné</b> : on ne change pas de jeu pendant une publication ou une
/// tâche en cours. Chaque jeu garde sa publication interrompue, et revenir à un jeu retrouve la sienne.</para>
/// </summary>
public sealed class PublishPanelViewModel : AdminPanelViewModel
{
    public const string PanelId = "releases.publish";

    /// <summary>
    /// Interrupted publications kept per game id, compared case-insensitively like IsSelected, so
    /// switching games and back finds the same entry; an entry leaves only through
    /// SetInterrupted(null) with remember set.
    /// </summary>
    private readonly Dictionary<string, PublicationState> _interruptedByGame =
        new(StringComparer.OrdinalIgnoreCase);
    private Choice? _selectedGame;
    private LocalRelease? _release;
    private string? _manifestPath;
    private string? _publishedVersion;
    private string? _statusMessage;
    private string? _progressText;
    private string? _speedText;
    /// <summary>
    /// Signature state of the selected game's online manifest; null when not yet read, when the
    /// read failed, or just after a game switch.
    /// </summary>
    private ManifestSignatureState? _online;
    private bool _isPublishing;
    /// <summary>
    /// Becomes true once upload progress reaches the manifest commit step; from then on
    /// CancelCommand is disabled. PublishAsync resets it both before and after a run.
    /// </summary>
    private bool _committing;
    private double _progressValue;
    /// <summary>
    /// Interrupted publication shown for the current game; a game switch restores it from the
    /// dictionary without writing back.
    /// </summary>
    private PublicationState? _interrupted;
    /// <summary>
    /// Exists only while PublishAsync runs; outside a run it is null, so CancelCommand's action
    /// does nothing.
    /// </summary>
    private CancellationTokenSource? _cancellation;

    /// <summary>
    /// Relecture de la version en ligne lancée au dernier changement de jeu.
    /// </summary>
    internal Task GameLoad { get; private set; } = Task.CompletedTask;

    public PublishPanelViewModel(IAdminContext context) : base(context)
    {
        GameChoices = GameTile.Choices(context);
        _selectedGame = GameTile.Initial(GameChoices);
        // Tile clicks go through the SelectedGame setter, so they are refused under the same
        // conditions as the picker.
        GameTiles = GameTile.For(context, GameChoices, choice => SelectedGame = choice);

        ChooseCommand = new AsyncRelayCommand(ChooseAsync, () => CanEdit && _selectedGame is not null);
        // Recheck rereads the last chosen manifest path, so it stays disabled until a path has
        // been chosen once.
        RecheckCommand = new AsyncRelayCommand(() => InspectAsync(_manifestPath), () => CanEdit && _selectedGame is not null && _manifestPath is not null);
        PublishCommand = new AsyncRelayCommand(ScrollingToTop(PublishAsync), () => CanEdit && _release is not null);
        // Cancellation is offered only during an upload and before the manifest commit, because
        // after that the commit can no longer be stopped.
        CancelCommand = new RelayCommand(() => _cancellation?.Cancel(), () => _isPublishing && !_committing);
        SignOnlineCommand = new AsyncRelayCommand(ScrollingToTop(SignOnlineAsync), () => CanEdit && CanSignOnline);
        AbandonCommand = new AsyncRelayCommand(ScrollingToTop(AbandonAsync), () => CanEdit && _interrupted is not null);
    }

    public IReadOnlyList<Choice> GameChoices { get; }
    public bool HasSeveralGames => GameChoices.Count > 1;
    public IReadOnlyList<GameTile> GameTiles { get; }

    public bool HasSelectedGame => _selectedGame is not null;
    public bool ShowGamePicker => _selectedGame is null;
    public bool ShowGameSwitcher => HasSeveralGames && _selectedGame is not null;
    public bool IsGameSwitchEnabled => CanEdit;
    public string GamePickerText => GameChoices.Count == 0
        ? "Aucun jeu n'est déclaré dans launcher.json."
        : "Choisissez le jeu dont vous voulez publier une version.";
    public string SelectedGameLabel => _selectedGame?.Label ?? "";

    /// <summary>
    /// Jeu dont on publie une version — le changement est refusé pendant une publication ou une tâche en
    /// cours. Le panneau repart alors de zéro pour le nouveau jeu et retrouve sa publication interrompue.
    /// </summary>
    public Choice? SelectedGame
    {
        get => _selectedGame;
        set
        {
            // A refused change (null, same game, publishing or busy) still raises PropertyChanged,
            // so a bound picker snaps back to the game still selected.
            if (value is null || Equals(value, _selectedGame) || _isPublishing || IsBusy)
            {
                OnPropertyChanged();
                return;
            }

            _selectedGame = value;
            OnPropertyChanged();
            foreach (var name in new[] { nameof(HasSelectedGame), nameof(ShowGamePicker), nameof(ShowGameSwitcher), nameof(SelectedGameLabel) })
            {
                OnPropertyChanged(name);
            }

            // Clears everything tied to the previous game: chosen manifest, read release, online
            // version, signature state and progress.
            ErrorMessage = null;
            StatusMessage = null;
            ManifestPath = null;
            SetRelease(null);
            _publishedVersion = null;
            _online = null;
            PublishedText = "";
            ProgressText = null;
            ProgressValue = 0;
            SpeedText = null;
            // Restores with remember false so the lookup does not rewrite the dictionary; a choice
            // with a null Value is looked up under the empty key.
            SetInterrupted(_interruptedByGame.GetValueOrDefault(value.Value ?? ""), false);
            RefreshCommands();
            // Kept in GameLoad so the reload started by this switch can be awaited.
            GameLoad = RefreshPublishedAsync();
        }
    }

    public string? ManifestPath
    {
        get => _manifestPath;
        // Recheck depends on the path, so its CanExecute is raised only when the value really
        // changes.
        private set { if (SetProperty(ref _manifestPath, value)) RecheckCommand.RaiseCanExecuteChanged(); }
    }

    private string _publishedText = "";
    public string PublishedText
    {
        get => _publishedText;
        private set => SetProperty(ref _publishedText, value);
    }

    public bool HasRelease => _release is not null;
    public string VersionText => _release is { } release ? "Version " + release.Summary.Version : "";
    public string? NotesTitle => _release?.Summary.NotesTitle;
    public bool HasNotesTitle => !string.IsNullOrWhiteSpace(NotesTitle);
    public string FilesText => _release is { } release
        ? $"{release.Summary.FileCount} fichier(s), {Format.Bytes(release.Summary.TotalSize)} · exécutable « {release.Summary.Executable} »"
        : "";
    public string ArchiveText => _release is { } release ? release.Summary.ArchiveName + " (" + Format.Bytes(release.Summary.ArchiveSize) + ")" : "";

    private IReadOnlyList<string> _warnings = Array.Empty<string>();
    public IReadOnlyList<string> Warnings
    {
        get => _warnings;
        private set
        {
            _warnings = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(HasWarnings));
        }
    }
    public bool HasWarnings => _warnings.Count > 0;

    public bool IsPublishing
    {
        get => _isPublishing;
        private set
        {
            // Side effects run only on a real change; the banner, editing and busy bar all depend
            // on this flag.
            if (!SetProperty(ref _isPublishing, value)) return;
            OnPropertyChanged(nameof(HasInterrupted));
            OnPropertyChanged(nameof(CanEdit));
            OnPropertyChanged(nameof(IsGameSwitchEnabled));
            OnPropertyChanged(nameof(ShowBusyBar));
            RefreshCommands();
        }
    }

    /// <summary>
    /// Editing, game switching and most commands need both no running task and no publication in
    /// progress.
    /// </summary>
    public bool CanEdit => !IsBusy && !_isPublishing;

    /// <summary>
    /// The generic busy bar is hidden during publishing, which shows its own progress instead.
    /// </summary>
    public bool ShowBusyBar => IsBusy && !_isPublishing;

    public double ProgressValue { get => _progressValue; private set => SetProperty(ref _progressValue, value); }
    public string? ProgressText { get => _progressText; private set => SetProperty(ref _progressText, value); }
    public string? SpeedText { get => _speedText; private set => SetProperty(ref _speedText, value); }

    /// <summary>
    /// Hidden during a publication even though OnStarted has already set _interrupted, so the
    /// banner only shows when the upload stopped.
    /// </summary>
    public bool HasInterrupted => _interrupted is not null && !_isPublishing;
    public string InterruptedText => _interrupted is { } interrupted
        ? $"L'envoi de la version {interrupted.Version} a été interrompu. « Publier » le reprend là où il " +
          "s'est arrêté ; « Abandonner » supprime ce qui a déjà été reçu par le serveur."
        : "";

    public string? StatusMessage
    {
        get => _statusMessage;
        private set { if (SetProperty(ref _statusMessage, value)) OnPropertyChanged(nameof(HasStatus)); }
    }

    public bool HasStatus => !string.IsNullOrEmpty(StatusMessage);

    public AsyncRelayCommand ChooseCommand { get; }
    public AsyncRelayCommand RecheckCommand { get; }
    public AsyncRelayCommand PublishCommand { get; }
    public RelayCommand CancelCommand { get; }
    public AsyncRelayCommand AbandonCommand { get; }

    /// <summary>
    /// État de signature de la version en ligne du jeu sélectionné — une version non signée est refusée
    /// par les launchers en mode « require ».
    /// </summary>
    public string OnlineSignatureText => _online is { Version.Length: > 0 } state
        ? state.Signature is null
            ? $"Version en ligne {state.Version} non signée : les launchers en mode « require » la refusent."
            : $"Version en ligne {state.Version} signée par {state.SignerName ?? "la clé " + state.Signature.KeyId} " +
              $"le {AccountTexts.Date(state.Signature.SignedAt)}."
        : "";

    /// <summary>
    /// Empty when _online is null or its Version is empty, which hides the signature line.
    /// </summary>
    public bool HasOnlineSignatureText => OnlineSignatureText.Length > 0;

    public bool IsOnlineSigned => _online?.Signature is not null;

    /// <summary>
    /// Signer la version en ligne est possible hors publication, avec un dossier relu dont l'empreinte est
    /// celle de la version en ligne — sa signature ne couvrirait sinon pas les fichiers que les joueurs
    /// téléchargent.
    /// </summary>
    public bool CanSignOnline => !_isPublishing && _release is not null && _online is { Digest.Length: > 0 } state &&
        string.Equals(state.Digest, _release.ContentDigest, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Shown only when versions match but digests differ: a local folder "1.2.0" against an online
    /// "1.2.0" with another digest gives the message, while differing versions give null.
    /// </summary>
    public string? OnlineMismatchText =>
        _release is { } release && _online is { Digest.Length: > 0 } state && release.Summary.Version == state.Version &&
        !string.Equals(state.Digest, release.ContentDigest, StringComparison.OrdinalIgnoreCase)
            ? "La version en ligne porte ce numéro mais son contenu diffère de ce dossier : elle ne peut pas " +
              "être signée avec lui."
            : null;

    public AsyncRelayCommand SignOnlineCommand { get; }

    private async Task SignOnlineAsync()
    {
        // Needs a read release, a selected game and a known online state;
        // ConfirmPlayerSigningAsync is asked first, and a refusal there stops before the second
        // confirmation.
        if (_release is not { } release || _selectedGame?.Value is not { } gameId || _online is not { } online ||
            !await ConfirmPlayerSigningAsync("manifest", "Signer quand même"))
        {
            return;
        }

        if (!Context.Dialogs.Confirm(
            "Signer la version en ligne " + online.Version + " ?",
            $"Jeu : {SelectedGameLabel}.\n\nVous attestez que la version en ligne est bien celle de ce dossier " +
            "de publication (le serveur vérifie que les fichiers, l'archive et l'exécutable sont identiques). " +
            "Les launchers des joueurs l'accepteront ensuite.",
            "Signer"))
        {
            return;
        }

        StatusMessage = null;
        if (await RunAsync(async () =>
        {
            // The release's content digest is signed through the session, then the digest and
            // signature go to the server, whose answer replaces _online.
            var signature = await Context.Session.SignContentAsync("manifest", gameId, release.ContentDigest);
            _online = await Context.Session.SignOnlineManifestAsync(gameId, new ManifestSignRequest
            {
                Digest = release.ContentDigest,
                Signature = signature
            });
        }))
        {
            // The success message is set only when RunAsync returns true.
            StatusMessage = "Version en ligne " + online.Version + " signée.";
        }

        // Called on success and failure alike, so CanSignOnline and the texts are recomputed from
        // whatever _online now holds.
        NotifySignature();
    }

    private async Task RefreshSignatureAsync(string gameId)
    {
        ManifestSignatureState? state;
        // Any failure other than a lost session leaves the state null, which hides the signature
        // text; a lost session propagates to the caller.
        try
        {
            state = await Context.Session.GetManifestSignatureAsync(gameId);
        }
        catch (Exception ex) when (!ApiErrorText.IsSessionLost(ex))
        {
            state = null;
        }

        // The game may have changed during the await; a late answer for another game is dropped.
        if (!IsSelected(gameId))
        {
            return;
        }

        _online = state;
        NotifySignature();
    }

    private void NotifySignature()
    {
        foreach (var name in new[] { nameof(OnlineSignatureText), nameof(HasOnlineSignatureText), nameof(IsOnlineSigned),
                                     nameof(CanSignOnline), nameof(OnlineMismatchText) })
        {
            OnPropertyChanged(name);
        }

        SignOnlineCommand.RaiseCanExecuteChanged();
    }

    protected override void OnBusyChanged()
    {
        // CanEdit, IsGameSwitchEnabled and ShowBusyBar depend on IsBusy, so they and all commands
        // are refreshed.
        OnPropertyChanged(nameof(CanEdit));
        OnPropertyChanged(nameof(IsGameSwitchEnabled));
        OnPropertyChanged(nameof(ShowBusyBar));
        RefreshCommands();
    }

    protected override Task OnActivatedAsync(bool firstTime)
    {
        // Only the first activation loads the online version; later activations keep the current
        // state.
        return firstTime ? RefreshPublishedAsync() : Task.CompletedTask;
    }

    private async Task ChooseAsync()
    {
        // The picker opens in the folder of the previously chosen manifest, if there is one.
        var path = Context.Dialogs.PickOpenFile(
            "Manifest de la version à publier (dossier produit par le .bat)",
            "Manifest de publication (manifest.json)|manifest.json",
            _manifestPath is null ? null : Path.GetDirectoryName(_manifestPath));
        if (path is not null)
        {
            await InspectAsync(path);
        }
    }

    /// <summary>Lit (à nouveau) le manifest choisi et le compare à ce que le serveur a déjà en ligne.</summary>
    public Task InspectAsync(string? manifestPath)
    {
        return RunAsync(async () =>
        {
            // Path and cleared release are set before any await, so a failed read leaves no stale
            // release that Publish could use.
            ManifestPath = manifestPath;
            StatusMessage = null;
            SetRelease(null);

            // Without a selected game the path is still remembered but nothing is read.
            if (_selectedGame?.Value is not { } gameId)
            {
                return;
            }

            // L'empreinte des objets est recalculée (fichiers de plusieurs centaines de Mo possibles).
            var release = await Task.Run(() => ReleaseUploader.Inspect(manifestPath!, gameId));

            // Refreshing the online version before SetRelease lets UpdateWarnings compare the new
            // release with a fresh _publishedVersion.
            await RefreshPublishedCoreAsync(gameId);
            SetRelease(release);
        });
    }

    private async Task PublishAsync()
    {
        if (_release is not { } release || _selectedGame?.Value is not { } gameId)
        {
            return;
        }

        // An empty _publishedVersion means nothing is online and null means the online version is
        // unknown, as set by RefreshPublishedCoreAsync.
        var online = _publishedVersion switch
        {
            "" => "aucune version en ligne",
            null => "version en ligne inconnue",
            _ => "version en ligne : " + _publishedVersion
        };
        if (!await ConfirmPlayerSigningAsync("manifest", "Publier quand même"))
        {
            return;
        }

        if (!Context.Dialogs.Confirm(
            $"Publier la version {release.Summary.Version} ?",
            $"Jeu : {SelectedGameLabel}.\n\n" +
            $"Les joueurs la recevront à leur prochaine recherche de mise à jour ({online}).\n\n" +
            "Les fichiers absents du serveur sont envoyés, puis le manifest est mis en ligne en dernier.",
            "Publier"))
        {
            return;
        }

        StatusMessage = null;
        _committing = false;
        // Setting this disables editing and game switching and hides the interrupted banner for
        // the duration of the upload.
        IsPublishing = true;

        // Progress<T> captures the current synchronization context when created, so OnProgress and
        // OnStarted are posted back to the thread that started the publication.
        var progress = new Progress<UploadProgress>(OnProgress);
        // OnStarted records the reported publication as interrupted and per game; only the success
        // path below clears it, so any failure or cancellation leaves it ready to resume.
        var started = new Progress<PublicationState>(OnStarted);
        _cancellation = new CancellationTokenSource();
        try
        {
            using var busy = Context.BeginLongOperation();

            await RunAsync(async () =>
            {
                try
                {
                    var result = await ReleaseUploader.PublishAsync(Context.Session, gameId, release, progress, started, _cancellation.Token);
                    // Clears both the displayed state and the game's dictionary entry, since the
                    // publication is complete.
                    SetInterrupted(null);
                    _publishedVersion = result.Version;
                    PublishedText = "Version en ligne : " + result.Version;
                    StatusMessage = $"Version {result.Version} de {SelectedGameLabel} publiée " +
                        $"({result.ObjectsAdded} fichier(s) envoyé(s){(result.ArchiveAdded ? " et l'archive" : "")}). " +
                        "Les launchers la proposeront à leur prochaine recherche de mise à jour.";
                    UpdateWarnings();
                    Log.Info($"Administration : version {result.Version} de {gameId} publiée.");
                    // The signature state is reread for the manifest just published.
                    await RefreshSignatureAsync(gameId);
                }
                catch (OperationCanceledException) when (_cancellation.IsCancellationRequested)
                {
                    StatusMessage = null;
                    ProgressText = "Envoi interrompu.";
                }
            });
        }
        finally
        {
            // Runs even if RunAsync throws, so the publishing flags, cancellation source and speed
            // text never outlive the run.
            _cancellation.Dispose();
            _cancellation = null;
            _committing = false;
            IsPublishing = false;
            SpeedText = null;
        }
    }

    private Task AbandonAsync()
    {
        return RunAsync(async () =>
        {
            if (_interrupted is not { } interrupted)
            {
                return;
            }

            // Passes destructive: true to the confirmation, because accepting deletes what the
            // server has already received.
            if (!Context.Dialogs.Confirm(
                "Abandonner la publication ?",
                "Les fichiers de la version " + interrupted.Version + " déjà reçus par le serveur seront " +
                "supprimés. Rien n'a été mis en ligne.",
                "Abandonner",
                destructive: true))
            {
                return;
            }

            try
            {
                await Context.Session.CancelPublicationAsync(interrupted.PublicationId);
            }
            catch (ApiException ex) when (ex.Status == 404)
            {
                // Déjà abandonnée ou achevée sans que l'interface s'en rende compte : rien à faire.
            }

            SetInterrupted(null);
            ProgressText = null;
            ProgressValue = 0;
        });
    }

    /// <summary>Relit la version en ligne du jeu sélectionné.</summary>
    private Task RefreshPublishedAsync()
    {
        // Without a selected game, or with a null game id, nothing is read.
        return _selectedGame?.Value is { } gameId ? RefreshPublishedCoreAsync(gameId) : Task.CompletedTask;
    }

    /// <summary>
    /// Maps the outcome to _publishedVersion: the changelog's version on success, "" on 404
    /// (nothing online), and null when unconfigured or on other errors except a lost session, which
    /// propagates.
    /// </summary>
    private async Task RefreshPublishedCoreAsync(string gameId)
    {
        try
        {
            var changelog = await Context.Session.GetChangelogAsync(gameId);
            if (!IsSelected(gameId))
            {
                return;
            }

            _publishedVersion = changelog.ManifestVersion;
            PublishedText = "Version en ligne : " + Display(changelog.ManifestVersion);
            // The signature is reread only on success; the error branches leave _online unchanged.
            await RefreshSignatureAsync(gameId);
        }
        catch (ApiException ex) when (ex.Status == 404)
        {
            if (!IsSelected(gameId))
            {
                return;
            }

            _publishedVersion = "";
            PublishedText = "Aucune version en ligne pour l'instant.";
        }
        catch (ApiException ex) when (ex.Code == "not_configured")
        {
            if (!IsSelected(gameId))
            {
                return;
            }

            _publishedVersion = null;
            PublishedText = "Publication non configurée sur le serveur pour ce jeu (LauncherApi:Games, voir " +
                            "server/deploy/LISEZMOI.md).";
        }
        catch (Exception ex) when (!ApiErrorText.IsSessionLost(ex))
        {
            if (!IsSelected(gameId))
            {
                return;
            }

            _publishedVersion = null;
            PublishedText = "Version en ligne inconnue : " + ApiErrorText.Describe(ex, false);
        }

        // Reached after every branch that did not return early, so the warnings follow the new
        // _publishedVersion.
        UpdateWarnings();
    }

    /// <summary>
    /// Replacing the release updates every text derived from it, the warnings, all commands and the
    /// signature-dependent properties.
    /// </summary>
    private void SetRelease(LocalRelease? release)
    {
        _release = release;
        foreach (var name in new[] { nameof(HasRelease), nameof(VersionText), nameof(NotesTitle), nameof(HasNotesTitle), nameof(FilesText), nameof(ArchiveText) })
        {
            OnPropertyChanged(name);
        }

        UpdateWarnings();
        RefreshCommands();
        NotifySignature();
    }

    private void UpdateWarnings()
    {
        var warnings = new List<string>();
        // Version warnings need a known online version; null (unknown) or "" (nothing online) skip
        // them.
        if (_release is { } release && !string.IsNullOrEmpty(_publishedVersion))
        {
            // Plain string equality: local "1.2.0" against online "1.2.0" gives the republish
            // warning, while "1.2" against "1.2.0" falls through to the parsed comparison.
            if (release.Summary.Version == _publishedVersion)
            {
                warnings.Add("Cette version est déjà en ligne : elle sera republiée (fichiers, archive et notes de cette version remplacés).");
            }
            else if (VersionUtil.TryParse(release.Summary.Version, out var local)
                     && VersionUtil.TryParse(_publishedVersion, out var online)
                     && local < online)
            {
                warnings.Add($"Version inférieure à celle en ligne ({_publishedVersion}) : les joueurs reviendront à la version {release.Summary.Version}.");
            }
        }

        // Only a null NotesTitle triggers this, not an empty or blank one.
        if (_release?.Summary is { } manifest && manifest.NotesTitle is null)
        {
            warnings.Add("Aucune note pour cette version dans le manifest (celles déjà en ligne pour ce numéro sont conservées).");
        }

        Warnings = warnings;
    }

    private void OnStarted(PublicationState state)
    {
        // Uses the default remember, so the state is stored under the selected game; switching
        // games is refused while publishing, so this is the game being published.
        SetInterrupted(state);
        if (state.Resumed)
        {
            ProgressText = "Reprise de l'envoi interrompu…";
        }
    }

    /// <summary>
    /// Publication interrompue affichée pour le jeu sélectionné. Avec <paramref name="remember"/>, elle est
    /// aussi mémorisée pour ce jeu, afin que le panneau la retrouve à son retour sur le jeu.
    /// </summary>
    private void SetInterrupted(PublicationState? state, bool remember = true)
    {
        // Without remember, only the display changes and the dictionary is left untouched.
        if (remember)
        {
            if (_selectedGame?.Value is { } gameId)
            {
                if (state is null)
                {
                    _interruptedByGame.Remove(gameId);
                }
                else
                {
                    _interruptedByGame[gameId] = state;
                }
            }
        }

        _interrupted = state;
        OnPropertyChanged(nameof(HasInterrupted));
        OnPropertyChanged(nameof(InterruptedText));
        AbandonCommand.RaiseCanExecuteChanged();
    }

    private void OnProgress(UploadProgress progress)
    {
        // The step name is matched literally; once matched, cancellation stays disabled until
        // PublishAsync ends.
        if (progress.Step == "Mise en ligne" && !_committing)
        {
            // Plus d'annulation possible : le manifest est en train d'être écrit.
            _committing = true;
            CancelCommand.RaiseCanExecuteChanged();
        }

        // The done-to-total ratio is clamped to [0, 1]: 50 MB done of 200 MB gives 0.25, and a
        // Total of 0 gives 0 with the step name alone as text.
        ProgressValue = progress.Total > 0 ? Math.Clamp((double)progress.Done / progress.Total, 0, 1) : 0;
        ProgressText = progress.Total > 0
            ? $"{progress.Step} — {Format.Bytes(progress.Done)} / {Format.Bytes(progress.Total)}"
            : progress.Step;
        // A zero or negative speed hides the speed text.
        SpeedText = progress.BytesPerSecond > 0 ? Format.Speed(progress.BytesPerSecond) : null;
    }

    private void RefreshCommands()
    {
        ChooseCommand.RaiseCanExecuteChanged();
        RecheckCommand.RaiseCanExecuteChanged();
        PublishCommand.RaiseCanExecuteChanged();
        CancelCommand.RaiseCanExecuteChanged();
        AbandonCommand.RaiseCanExecuteChanged();
        SignOnlineCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Case-insensitive like the dictionary; with no selected game, nothing matches.
    /// </summary>
    private bool IsSelected(string gameId) =>
        string.Equals(_selectedGame?.Value, gameId, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Null and "" both display as "aucune".
    /// </summary>
    private static string Display(string? version) => string.IsNullOrEmpty(version) ? "aucune" : version;
}

/// <summary>
/// Dossier de publication relu localement : manifest validé, empreinte de ses octets et accès aux objets
/// et à l'archive qu'il décrit.
/// </summary>
public sealed record LocalRelease(string Folder, string ManifestPath, byte[] ManifestBytes, string ManifestSha256, ManifestSummary Summary)
{
    /// <summary>
    /// Empreinte scellée par la signature du contenu : condensé des octets du manifest
    /// (GameLauncher.Contracts.Signing.ContentSigning.ManifestDigest).
    /// </summary>
    public string ContentDigest { get; } = ContentSigning.ManifestDigest(ManifestBytes);

    /// <summary>
    /// Archive file resolved under Folder from the archive name given in the manifest summary.
    /// </summary>
    public string ArchivePath => Path.Combine(Folder, Summary.ArchiveName);

    /// <summary>Fichier local d'un objet du manifest.</summary>
    public string ObjectFile(string sha256) => Path.Combine(Folder, ManifestCheck.ObjectPath(sha256).Replace('/', Path.DirectorySeparatorChar));
}
