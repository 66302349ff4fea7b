using GameLauncher.Core.Models;
using GameLauncher.Core.SelfUpdate;
using GameLauncher.Mvvm;

namespace GameLauncher.ViewModels;

/// <summary>
/// État de la fenêtre de mise à jour du launcher: versions, changelog et progression de l'installation,
/// qu'elle soit déclenchée par l'utilisateur ou automatiquement par le launcher.
/// </summary>
public sealed class LauncherUpdateViewModel : ObservableObject
{
    private double _percent;
    private bool _isVerified;
    private bool _isError;
    /// <summary>
    /// RunContinuationsAsynchronously keeps code awaiting WaitForCloseAsync from running inline
    /// inside the Close button handler.
    /// </summary>
    private readonly TaskCompletionSource _closed = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private string _phaseText = "Préparation…";
    private string _detail = "";
    private bool _isIndeterminate = true;
    private string _errorMessage = "";
    private bool _canCancel = true;

    public LauncherUpdateViewModel(LauncherUpdateCheck update, bool automatic)
    {
        Automatic = automatic;
        IsPriority = update.IsPriority;
        FromVersion = update.CurrentDisplay;
        ToVersion = update.AvailableDisplay;
        // Only entries newer than the installed version; a release without changelog yields an
        // empty list so HasChangelog is false.
        Changelog = update.Release?.GetChangelogSince(update.CurrentVersion) ?? System.Array.Empty<Contracts.Changelog.ChangelogEntry>();
        Subtitle = automatic
            ? IsPriority
                ? "Mise à jour importante : elle s'installe automatiquement, même si la mise à jour automatique du launcher est " +
                  "désactivée (votre réglage ne change pas). Le launcher redémarrera tout seul."
                : "Une nouvelle version est disponible. Elle s'installe automatiquement, le launcher redémarrera tout seul."
            : IsPriority
                ? "Installation d'une mise à jour importante. Le launcher redémarrera tout seul."
                : "Installation de la nouvelle version. Le launcher redémarrera tout seul.";

        // Progress<T> captures the synchronization context of the constructing thread, so the view
        // model must be created on the UI thread for these setters to run there.
        Progress = new Progress<OperationProgress>(p =>
        {
            PhaseText = p.Title;
            Detail = p.Detail;
            IsIndeterminate = p.IsIndeterminate;
            Percent = p.Percent;
        });

        // Cancel is unavailable after an error; from then on only Close is enabled, and the two
        // commands are mutually exclusive.
        CancelCommand = new RelayCommand(() => CancelRequested?.Invoke(), () => CanCancel && !IsError);
        // TrySetResult makes repeated clicks harmless: the task completes once.
        CloseCommand = new RelayCommand(() => _closed.TrySetResult(), () => IsError);
    }

    /// <summary>Installation déclenchée par le launcher (pas sur clic).</summary>
    public bool Automatic { get; }

    /// <summary>Mise à jour d'importance critique.</summary>
    public bool IsPriority { get; }

    /// <summary>Version installée, pour « de vX à vY ».</summary>
    public string FromVersion { get; }

    /// <summary>Version à installer (« vx.y.z »), reprise dans le message de redémarrage.</summary>
    public string ToVersion { get; }

    /// <summary>Explication affichée sous le titre, selon le déclenchement et l'importance de la mise à jour.</summary>
    public string Subtitle { get; }

    /// <summary>
    /// Entrées du changelog entre la version installée et celle proposée
    /// (vide si la version ne fournit pas de changelog).
    /// </summary>
    public IReadOnlyList<Contracts.Changelog.ChangelogEntry> Changelog { get; }

    /// <summary>Changelog rempli: la section reste repliée tant qu'il n'y a rien à en dire.</summary>
    public bool HasChangelog => Changelog.Count > 0;

    /// <summary>Libellé du bouton d'annulation: automatique, c'est un report.</summary>
    public string CancelText => Automatic ? "Plus tard" : "Annuler";

    /// <summary>Libellé du bouton de fermeture en cas d'échec.</summary>
    public string CloseText => Automatic ? "Continuer" : "Fermer";

    /// <summary>Progression remontée par le service de mise à jour (thread de fond → thread de la fenêtre).</summary>
    public IProgress<OperationProgress> Progress { get; }

    public string PhaseText
    {
        get => _phaseText;
        private set => SetProperty(ref _phaseText, value);
    }

    public string Detail
    {
        get => _detail;
        private set => SetProperty(ref _detail, value);
    }

    public double Percent
    {
        get => _percent;
        private set => SetProperty(ref _percent, value);
    }

    public bool IsIndeterminate
    {
        get => _isIndeterminate;
        private set => SetProperty(ref _isIndeterminate, value);
    }

    /// <summary>Version vérifiée par signature.</summary>
    public bool IsVerified
    {
        get => _isVerified;
        private set => SetProperty(ref _isVerified, value);
    }

    /// <summary>Échec: on remplace la barre de progression par le message d'erreur.</summary>
    public bool IsError
    {
        get => _isError;
        private set
        {
            // Dependent notifications only fire on an actual change, so calling SetError twice
            // does no extra work.
            if (!SetProperty(ref _isError, value)) return;

            OnPropertyChanged(nameof(IsWorking));
            CancelCommand.RaiseCanExecuteChanged();
            CloseCommand.RaiseCanExecuteChanged();
        }
    }

    /// <summary>Opposé d'<see cref="IsError"/>: visibilité des lignes de progression.</summary>
    public bool IsWorking => !IsError;

    public string ErrorMessage
    {
        get => _errorMessage;
        private set => SetProperty(ref _errorMessage, value);
    }

    /// <summary>Le bouton d'annulation disparaît le temps de l'installation (copie en cours, arrêt du launcher).</summary>
    public bool CanCancel
    {
        get => _canCancel;
        private set { if (SetProperty(ref _canCancel, value)) CancelCommand.RaiseCanExecuteChanged(); }
    }

    public RelayCommand CancelCommand { get; }
    public RelayCommand CloseCommand { get; }

    /// <summary>Demande d'annulation de la mise à jour.</summary>
    public event Action? CancelRequested;

    /// <summary>
    /// Verification ends the determinate phase at 100 % before installation switches back to
    /// indeterminate.
    /// </summary>
    public void SetVerified()
    {
        IsVerified = true;
        PhaseText = "Version authentique";
        Detail = "Signature numérique et empreinte SHA-256 vérifiées.";
        IsIndeterminate = false;
        Percent = 100;
    }

    public void SetInstalling()
    {
        // Once installation starts the cancel button goes away for good; nothing shown sets
        // CanCancel back to true.
        CanCancel = false;
        PhaseText = "Installation…";
        IsIndeterminate = true;
    }

    public void SetRestarting()
    {
        CanCancel = false;
        PhaseText = "Redémarrage du launcher…";
        Detail = $"Lancement de la version {ToVersion}.";
        IsIndeterminate = true;
    }

    public void SetError(string message)
    {
        // IsError is set last so that, when the commands re-evaluate, the error message and phase
        // text are already in place.
        CanCancel = false;
        ErrorMessage = message;
        PhaseText = "Mise à jour interrompue";
        Detail = "";
        IsIndeterminate = false;
        Percent = 0;
        IsError = true;
    }

    /// <summary>
    /// Completes only through CloseCommand, which is only enabled after SetError, so a successful
    /// update never completes this task.
    /// </summary>
    public Task WaitForCloseAsync() => _closed.Task;
}
