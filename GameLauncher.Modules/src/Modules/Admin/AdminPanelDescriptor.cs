namespace GameLauncher.Modules.Admin;

/// <summary>
/// Page d'administration portée par un module, telle qu'elle s'insère dans la navigation commune.
/// </summary>
public sealed record AdminPanelDescriptor(
    string Id,
    string Title,
    string Description,
    string IconKey,
    string? RequiredPermission,
    int Order,
    Func<IAdminContext, AdminPanelViewModel> CreateViewModel);

/// <summary>Socle des vues-modèles de page d'administration.</summary>
public abstract class AdminPanelViewModel : Mvvm.ObservableObject
{
    protected AdminPanelViewModel(IAdminContext context)
    {
        Context = context;
    }

    public IAdminContext Context { get; }

    private bool _isBusy;
    /// <summary>Opération distante en cours : les commandes de la page se désactivent.</summary>
    public bool IsBusy
    {
        get => _isBusy;
        // The override hook runs only on a real change, after PropertyChanged for IsBusy has been
        // raised.
        protected set { if (SetProperty(ref _isBusy, value)) OnBusyChanged(); }
    }

    /// <summary>Appelé quand <see cref="IsBusy"/> change : &#224; redéfinir par les pages.</summary>
    protected virtual void OnBusyChanged()
    {
    }

    private string? _errorMessage;
    /// <summary>Dernière erreur, affichée en clair en bannière.</summary>
    public string? ErrorMessage
    {
        get => _errorMessage;
        // HasError is computed, so it needs its own notification whenever the message changes.
        protected set { if (SetProperty(ref _errorMessage, value)) OnPropertyChanged(nameof(HasError)); }
    }

    public bool HasError => !string.IsNullOrEmpty(ErrorMessage);

    public virtual bool HasSplitLayout => false;

    protected void SplitLayoutChanged() => OnPropertyChanged(nameof(HasSplitLayout));

    private int _scrollToTopToken;
    /// <summary>Compteur sans valeur propre : l'hôte remonte en haut à chaque changement.</summary>
    public int ScrollToTopToken
    {
        get => _scrollToTopToken;
        // Only the change matters; each increment gives a new value, so SetProperty always raises
        // the event.
        private set => SetProperty(ref _scrollToTopToken, value);
    }

    /// <summary>Remonte l'écran en haut, pendant le travail et de nouveau une fois terminé.</summary>
    protected Func<Task> ScrollingToTop(Func<Task> action) => async () =>
    {
        // Scrolls before the work starts and again in finally, so the top is shown even when the
        // action throws.
        RequestScrollToTop();
        try { await action(); }
        finally { RequestScrollToTop(); }
    };

    protected void RequestScrollToTop() => ScrollToTopToken = _scrollToTopToken + 1;

    private bool _activated;

    /// <summary>Appelé par l'hôte à chaque fois que la page prend l'écran.</summary>
    public Task ActivateAsync()
    {
        // Reads the flag before setting it, so only the first activation passes firstTime as true.
        var firstTime = !_activated;
        _activated = true;
        return OnActivatedAsync(firstTime);
    }

    protected virtual Task OnActivatedAsync(bool firstTime) => Task.CompletedTask;

    /// <summary>
    /// Avertit avant publication quand la cl&#233; du poste n'est pas reconnue par les launchers des joueurs.
    ///
    /// Vrai quand aucun contr&#244;le n'est disponible, quand il &#233;choue ou quand il n'y a rien &#224;
    /// signaler ; sinon l'administrateur confirme ou annule.
    /// </summary>
    protected async Task<bool> ConfirmPlayerSigningAsync(string kind, string confirmText = "Publier quand m\u00eame")
    {
        var signing = Context.PlayerSigning;
        if (signing is null)
            return true;

        // Restores the previous busy state instead of forcing false, because this may run inside
        // RunAsync, which owns IsBusy.
        var wasBusy = IsBusy;
        IsBusy = true;
        string? warning;
        try
        {
            warning = await signing.WarningAsync(kind, Context.Session.PublicKey);
        }
        catch (Exception ex)
        {
            // Contr&#244;le purement informatif : sa panne ne doit pas emp&#234;cher la publication.
            Core.Utils.Log.Warn("Administration : contr\u00f4le du trousseau des joueurs impossible (" + ex.Message + ").");
            // A failed check lets publication go ahead rather than blocking it.
            return true;
        }
        finally
        {
            IsBusy = wasBusy;
        }

        if (warning is null)
            return true;

        Core.Utils.Log.Warn("Administration : avertissement avant publication (" + kind + ") : " +
                             warning.Split('\n')[0]);
        return Context.Dialogs.Confirm(
            "Cl\u00e9 non reconnue par les launchers des joueurs",
            warning,
            confirmText,
            "Annuler",
            false);
    }

    /// <summary>Exécute une opération distante en gérant l'état occupé et les erreurs.</summary>
    protected async Task<bool> RunAsync(Func<Task> action)
    {
        // A call made while another operation is busy returns false without running the action.
        if (IsBusy) return false;
        IsBusy = true;
        // Clears the previous error so the banner only ever reflects the latest attempt.
        ErrorMessage = null;
        try
        {
            await action();
            return true;
        }
        catch (Exception ex)
        {
            // A lost session goes back to login instead of showing the banner, so ErrorMessage
            // stays null in that case.
            if (ApiErrorText.IsSessionLost(ex))
                Context.ReportSessionLost("Session expirée ou révoquée : reconnectez-vous.");
            else
            {
                ErrorMessage = ApiErrorText.Describe(ex);
                RequestScrollToTop();
            }
            return false;
        }
        finally
        {
            // IsBusy is reset in finally, so the page's commands come back even after an
            // exception.
            IsBusy = false;
        }
    }
}
