using System.Collections.ObjectModel;
using System.IO;
using GameLauncher.ApiClient;
using GameLauncher.Core.Utils;
using GameLauncher.Modules;
using GameLauncher.Modules.Admin.Services;
using GameLauncher.Mvvm;

namespace GameLauncher.Modules.Admin.ViewModels;

/// <summary>La connexion de l'administration : le choix d'une clé de la puce ou de tools\keys, puis la phrase ou le code PIN.</summary>
public sealed class LoginViewModel : ObservableObject, IDisposable
{
    /// <summary>Le rythme du décompte du déblocage de la puce.</summary>
    private static readonly TimeSpan LockoutTick = TimeSpan.FromSeconds(1);

    private readonly AdminShellViewModel _shell;
    private AdminKeyEntry? _selectedKey;
    private bool _isBusy;
    private string? _errorMessage;
    private string? _statusMessage;
    private bool _isTpmLocked;
    private bool _lockoutHeals = true;
    private DateTimeOffset? _lockoutUntil;
    private TimeSpan _lockoutInterval;
    private string? _lockoutText;
    private ITimer? _lockoutTimer;
    private bool _disposed;

    /// <summary>Les clés proposées.</summary>
    public ObservableCollection<AdminKeyEntry> Keys { get; } = [];

    /// <summary>La vérification de l'état de la puce en cours (ou achevée) : les vérifications se succèdent sans se croiser, pour qu'un déblocage lu pendant un essai ne soit pas écrasé après coup.</summary>
    internal Task LockoutCheck { get; private set; } = Task.CompletedTask;

    /// <summary>Crée le viewModel et charge les clés.</summary>
    public LoginViewModel(AdminShellViewModel shell, string? statusMessage = null, string? selectKeyPath = null)
    {
        _shell = shell;
        _statusMessage = statusMessage;
        BrowseKeyCommand = new RelayCommand(BrowseKey, () => !IsBusy);
        ShowEnrollCommand = new RelayCommand(shell.ShowEnroll, () => !IsBusy);
        RefreshCommand = new RelayCommand(() => LoadKeys(SelectedKey?.Path), () => !IsBusy);
        OpenKeysFolderCommand = new RelayCommand(OpenKeysFolder);
        DeleteTpmKeyCommand = new AsyncRelayCommand(DeleteTpmKeyAsync, () => IsTpmKey && !IsBusy);
        RecheckLockoutCommand = new AsyncRelayCommand(() => CheckLockoutAsync(false), () => !IsBusy);
        LoadKeys(selectKeyPath ?? shell.Settings.LastKeyPath);
    }

    /// <summary>La clé choisie.</summary>
    public AdminKeyEntry? SelectedKey
    {
        get => _selectedKey;
        set
        {
            // Nothing below runs when the same key is assigned again.
            if (!SetProperty(ref _selectedKey, value)) return;
            OnPropertyChanged(nameof(CanLogin));
            OnPropertyChanged(nameof(SecretLabel));
            OnPropertyChanged(nameof(IsTpmKey));
            OnPropertyChanged(nameof(ShowTpmLockout));
            DeleteTpmKeyCommand.RaiseCanExecuteChanged();
            // Choisir une clé de la puce sans blocage connu revérifie l'état de la puce, sans annoncer de déblocage.
            if (value?.IsTpm is true && !_isTpmLocked) _ = CheckLockoutAsync(false, quiet: true);
        }
    }

    public bool HasKeys => Keys.Count > 0;

    /// <summary>Le libellé indiqué (phrase de passe ou code PIN).</summary>
    public string SecretLabel => SelectedKey?.SecretLabel ?? "Phrase de passe de la clé";

    /// <summary>True pour une clé de la puce de sécurité (une seule touche).</summary>
    public bool IsTpmKey => SelectedKey?.IsTpm == true;

    /// <summary>True pendant la connexion.</summary>
    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            if (!SetProperty(ref _isBusy, value)) return;
            OnPropertyChanged(nameof(CanLogin));
            BrowseKeyCommand.RaiseCanExecuteChanged();
            ShowEnrollCommand.RaiseCanExecuteChanged();
            RefreshCommand.RaiseCanExecuteChanged();
            DeleteTpmKeyCommand.RaiseCanExecuteChanged();
            RecheckLockoutCommand.RaiseCanExecuteChanged();
        }
    }

    public bool CanLogin => SelectedKey is not null && !IsBusy && !(IsTpmKey && LockoutBlocksLogin);

    /// <summary>Indique que la puce refuse de nouveaux essais jusqu'à la fin connue de son blocage temporaire.</summary>
    private bool LockoutBlocksLogin => _isTpmLocked && _lockoutUntil is { } until && until > _shell.Environment.Time.GetUtcNow();

    /// <summary>Message d'erreur montré sous les boutons.</summary>
    public string? ErrorMessage
    {
        get => _errorMessage;
        private set
        {
            if (SetProperty(ref _errorMessage, value)) OnPropertyChanged(nameof(HasError));
        }
    }

    public bool HasError => !string.IsNullOrEmpty(ErrorMessage);

    /// <summary>Message d'information (expiration d'un essai, clé supprimée...).</summary>
    public string? StatusMessage
    {
        get => _statusMessage;
        private set
        {
            if (SetProperty(ref _statusMessage, value)) OnPropertyChanged(nameof(HasStatus));
        }
    }

    public bool HasStatus => !string.IsNullOrEmpty(StatusMessage);

    /// <summary>Le serveur visé, montré pour confirmation.</summary>
    public string? ServerHost => _shell.ServerHost;

    /// <summary>Le dossier des clés (affiché pour y déposer un fichier.key).</summary>
    public string KeysDirectory => _shell.Environment.KeysDirectory;

    /// <summary>True quand un code PIN de la puce a été refusé : les boutons de connexion des clés de la puce se désactivent jusqu'au déblocage de la protection anti-essais de la puce (lu chez elle), au lieu de compter des essais dans le vide (chaque erreur abaisse le compteur commun à la puce).</summary>
    public bool IsTpmLocked
    {
        get => _isTpmLocked;
        private set
        {
            if (!SetProperty(ref _isTpmLocked, value)) return;
            OnPropertyChanged(nameof(ShowTpmLockout));
            OnPropertyChanged(nameof(CanLogin));
        }
    }

    public bool ShowTpmLockout => IsTpmLocked && IsTpmKey;

    /// <summary>Le message de la protection anti-essais : le compte à rebours du déblocage temporaire quand la puce l'offre, ou la consigne (sans compte à rebours qui mentirait) quand elle est définitive.</summary>
    public string? LockoutText
    {
        get => _lockoutText;
        private set => SetProperty(ref _lockoutText, value);
    }

    public RelayCommand BrowseKeyCommand { get; }
    public RelayCommand ShowEnrollCommand { get; }
    public RelayCommand RefreshCommand { get; }
    public RelayCommand OpenKeysFolderCommand { get; }
    public AsyncRelayCommand DeleteTpmKeyCommand { get; }
    public AsyncRelayCommand RecheckLockoutCommand { get; }

    /// <summary>Choisir un fichier .key avec les boutons : il entre dans la liste, et le lanceur s'en souvient.</summary>
    private void BrowseKey()
    {
        string? file = _shell.Environment.Dialogs.PickOpenFile(
            "Choisir votre clé d'administrateur", "Clé d'administrateur (*.key, *.tpmkey)|*.key;*.tpmkey",
            Directory.Exists(KeysDirectory) ? KeysDirectory : null);
        if (file is null) return;
        // The reserved signing key is rejected before parsing, so it can never be remembered as a
        // login key.
        if (AdminKeyLocator.IsReserved(file))
        {
            ErrorMessage = "Ce fichier est la clé de signature du launcher : choisissez votre clé d'administrateur.";
            return;
        }
        AdminKeyEntry? entry = AdminKeyLocator.Describe(file);
        if (entry is null)
        {
            ErrorMessage = "Ce fichier n'est pas une clé d'administrateur (fichier .key chiffré créé par le launcher ou tools\\admin-key.bat, ou référence .tpmkey d'une clé de la puce de ce PC).";
            return;
        }
        ErrorMessage = null;
        // The picked file is remembered and saved before the list is rebuilt, so the locator finds
        // it and it becomes selected.
        _shell.Settings.Remember(entry.Path);
        _shell.Settings.Save(_shell.Environment.SettingsPath);
        LoadKeys(entry.Path);
    }

    private void OpenKeysFolder()
    {
        Directory.CreateDirectory(KeysDirectory);
        _shell.Environment.Dialogs.OpenFolder(KeysDirectory);
    }

    /// <summary>Se connecte avec la phrase (clé fichier) ou le code PIN (clé TPM) : sur succès, ouvre l'espace d'administration.</summary>
    public async Task LoginAsync(string passphrase)
    {
        AdminKeyEntry? key = SelectedKey;
        // IsBusy blocks a second submission while a login is already running.
        if (key is null || IsBusy) return;
        if (string.IsNullOrEmpty(passphrase))
        {
            ErrorMessage = key.IsTpm ? "Saisissez le code PIN de la clé." : "Saisissez la phrase de passe de la clé.";
            return;
        }
        // This comes after the empty check, so a missing PIN is still reported while the chip is
        // locked.
        if (!CanLogin) return;     // Le PC est bloqué par la protection de la puce : le bouton est grisé.
        IsBusy = true;
        ErrorMessage = null;
        AdminConnection? connection = null;
        TpmPinException? pinError = null;
        try
        {
            AdminEnvironment environment = _shell.Environment;
            var login = new AdminLoginService(environment.Client, environment.ClientName, environment.Tpm, environment.RootKeys);
            connection = await login.LoginAsync(key.Path, passphrase);
        }
        catch (Exception exception)
        {
            ErrorMessage = ApiErrorText.Describe(exception, duringLogin: true);
            if (exception is ApiException api) Log.Warn($"Administration : connexion refusée ({api.Status} {api.Code}).");
            // The PIN error is kept so the lockout check can run after the busy state is released.
            pinError = exception as TpmPinException;
        }
        finally
        {
            // IsBusy is cleared before the lockout check, so the commands are enabled again while
            // the chip is read.
            IsBusy = false;
        }
        if (connection is null)
        {
            if (pinError is not null) await OnTpmPinRefusedAsync(pinError);
            return;
        }
        Log.Info($"Administration : connexion de {connection.Session.Profile!.DisplayName} ({connection.Session.Profile.Role}).");
        _shell.Settings.Remember(key.Path);
        _shell.Settings.Save(_shell.Environment.SettingsPath);
        try
        {
            await _shell.OpenWorkspaceAsync(connection);
        }
        catch (Exception exception)
        {
            // L'espace d'administration n'a pas pu s'ouvrir après une connexion réussie : l'écran de connexion reste affiché avec un message.
            Log.Error("Administration : ouverture de l'espace d'administration", exception);
            ErrorMessage = ApiErrorText.Describe(exception, duringLogin: false);
        }
    }

    /// <summary>Le serveur a refusé le code PIN d'une clé de la puce : on vérifie l'état de la protection anti-essais de la puce, pour montrer le blocage ou rappeler les essais restants.</summary>
    private async Task OnTpmPinRefusedAsync(TpmPinException error)
    {
        TpmLockoutInfo? info = await CheckLockoutAsync(error.IsLockedOut);
        // Once locked, the generic refusal text is cleared. When unlocked, the remaining-tries
        // hint is shown only if the chip reports a nonzero maximum.
        if (_isTpmLocked) ErrorMessage = null;           // Le bouton, le libellé d'état et l'avertissement le disent déjà.
        else if (info is not null && info.MaxTries > 0)
            ErrorMessage = $"Code PIN incorrect. Encore {info.RemainingTries} essai(s) avant le blocage temporaire de la puce "
                + "(compteur commun à la puce : les codes faux de Windows Hello comptent aussi).";
    }

    /// <summary>Vérifie (hors de l'interface) l'état de la protection anti-essais de la puce, après la vérification précédente. Une lecture qui échoue s'en remet à <paramref name="knownLocked"/> ; avec <paramref name="quiet"/>, un déblocage ne s'annonce pas.</summary>
    private Task<TpmLockoutInfo?> CheckLockoutAsync(bool knownLocked, bool quiet = false)
    {
        // LockoutCheck is replaced synchronously, before any await, so the next caller chains
        // behind this check rather than beside it. The latest check therefore always settles the
        // state last.
        Task<TpmLockoutInfo?> check = CheckAfterAsync(LockoutCheck, knownLocked, quiet);
        LockoutCheck = check;
        return check;
    }

    /// <summary>La vérification, attendue après la précédente : l'état se conclut du côté de la vérification la plus récente, jamais d'une lecture plus ancienne qui finit après coup.</summary>
    private async Task<TpmLockoutInfo?> CheckAfterAsync(Task previous, bool knownLocked, bool quiet)
    {
        // A failed earlier check is swallowed here so it cannot block the next one.
        try { await previous; }
        catch (Exception) { /* une vérification précédente ratée ne doit pas empêcher la suivante de lire l'état actuel */ }
        return await CheckCoreAsync(knownLocked, quiet);
    }

    private async Task<TpmLockoutInfo?> CheckCoreAsync(bool knownLocked, bool quiet)
    {
        IAdminTpm? tpm = _shell.Environment.Tpm;
        // With no chip or after disposal, the state is left untouched and null is returned.
        if (tpm is null || _disposed) return null;
        TpmLockoutInfo? info = null;
        try { info = await BackgroundWork.RunAsync(tpm.GetLockoutInfo); }
        catch (Exception exception) { Log.Warn("Administration : état de la protection anti-essais de la puce illisible (" + exception.Message + ")."); }
        // After disposal, no property of a closed window is changed, even if a read succeeded.
        if (_disposed) return info;          // Fermée pendant la vérification : on ne touche plus l'interface d'une fenêtre fermée.
        bool wasLocked = _isTpmLocked;
        // When the chip cannot be read, knownLocked decides. Rechecks pass false, so an unreadable
        // chip clears a lock that was only assumed.
        if (info?.IsLockedOut ?? knownLocked)
        {
            DateTimeOffset now = _shell.Environment.Time.GetUtcNow();
            _lockoutHeals = info?.HealsWithTime ?? true;                  // Bloqué sans état lisible : on parie sur le déblocage temporaire.
            _lockoutInterval = info?.RecoveryInterval ?? TimeSpan.Zero;   // Sans valeur lue, pas de promesse d'intervalle inventée.
            // With a healing lockout, a MaxWait of 10 min gives a deadline of now + 10 min. Each
            // new check recomputes it from the current time.
            _lockoutUntil = info is null || !info.HealsWithTime ? null : now + info.MaxWait;   // Durée inconnue ou mode définitif : rien à afficher comme compte à rebours.
            IsTpmLocked = true;
            // At most one timer exists, and only when a deadline is known and the environment
            // allows timers. Later checks reuse the running timer.
            if (_lockoutUntil is not null && _lockoutTimer is null && _shell.Environment.StartTimers)
                _lockoutTimer = _shell.Environment.Time.CreateTimer(_ => _shell.Environment.Ui.Post(() => _ = TickLockoutAsync()), null, LockoutTick, LockoutTick);   // Disposé par Dispose() (fermeture) et StopLockout(). Pas de timer sans temps maximal à afficher (durée inconnue).
            UpdateLockoutText();
            Log.Info(info is null
                ? "Administration : puce TPM bloquée (protection anti-essais), durée inconnue."
                : $"Administration : puce TPM bloquée ({info.Failures}/{info.MaxTries} erreurs, une erreur oubliée toutes les {info.RecoveryInterval}).");
        }
        else
        {
            StopLockout();
            // wasLocked was captured before StopLockout cleared the flag. An unlock is announced
            // only if a lock was actually shown and the check is not quiet.
            if (wasLocked && !quiet) StatusMessage = "La puce de sécurité accepte de nouveau les codes PIN : vous pouvez réessayer.";
        }
        return info;
    }

    /// <summary>Une seconde de plus : le décompte du déblocage, et une nouvelle vérification à la fin du décompte ; rien tant qu'une vérification est en cours.</summary>
    internal async Task TickLockoutAsync()
    {
        // Ticks are ignored while a check is still pending, so a slow chip read never starts a
        // second, overlapping check.
        if (!_isTpmLocked || _disposed || !LockoutCheck.IsCompleted) return;
        UpdateLockoutText();
        OnPropertyChanged(nameof(CanLogin));
        // Once the deadline passes, the chip is read again. If it is still locked, a fresh
        // deadline replaces the old one.
        if (_lockoutUntil is { } until && _shell.Environment.Time.GetUtcNow() >= until)
            await CheckLockoutAsync(false);
    }

    private void UpdateLockoutText()
    {
        if (!_lockoutHeals)       // Mode définitif : pas de compte à rebours, la consigne seulement.
        {
            LockoutText = "La puce de sécurité est bloquée après trop de codes PIN faux, et ne se débloque pas d'elle-même sur ce PC : "
                + "un administrateur de ce PC doit réinitialiser sa protection anti-essais. En attendant, utilisez une clé « fichier ».";
            return;
        }
        if (_lockoutUntil is not { } deadline)
        {
            LockoutText = "La puce de sécurité est temporairement bloquée après trop de codes PIN faux. Elle se débloque d'elle-même au bout d'un moment "
                + "(de quelques minutes à quelques heures selon le PC), uniquement PC allumé. Réessayez plus tard, ou utilisez une clé « fichier ».";
            return;
        }
        TimeSpan left = deadline - _shell.Environment.Time.GetUtcNow();
        // A deadline already reached shows the checking text until the next read decides.
        LockoutText = left > TimeSpan.Zero
            ? $"La puce de sécurité est bloquée après trop de codes PIN faux. Elle sera de nouveau utilisable dans {FormatWait(left)} au plus "
                + $"(une erreur est oubliée toutes les {FormatWait(_lockoutInterval)}, PC allumé)."
            : "Vérification de la puce…";
    }

    private void StopLockout()
    {
        _lockoutTimer?.Dispose();
        _lockoutTimer = null;
        _lockoutUntil = null;
        LockoutText = null;
        IsTpmLocked = false;
    }

    /// <summary>Une durée d'attente en français court : les heures, ou les minutes et les secondes.</summary>
    internal static string FormatWait(TimeSpan wait)
    {
        if (wait < TimeSpan.Zero) wait = TimeSpan.Zero;
        // Partial seconds round up, so the wait is never understated. For example, 59.2 s shows as
        // "1 min" and 125 s as "2 min 05 s".
        long seconds = (long)Math.Ceiling(wait.TotalSeconds);
        if (seconds < 60) return $"{seconds} s";
        if (seconds < 3600) return seconds % 60 == 0 ? $"{seconds / 60} min" : $"{seconds / 60} min {seconds % 60:00} s";
        // Past one hour, partial minutes round up. For example, 3601 s gives 61 min and shows "1 h
        // 01 min".
        long minutes = (seconds + 59) / 60;
        return minutes % 60 == 0 ? $"{minutes / 60} h" : $"{minutes / 60} h {minutes % 60:00} min";
    }

    /// <summary>Supprime la clé de la puce de ce PC et ses fichiers, après confirmation (irréversible, et le serveur ne le sait pas).</summary>
    private async Task DeleteTpmKeyAsync()
    {
        AdminKeyEntry? key = SelectedKey;
        if (key is null || !key.IsTpm || IsBusy) return;
        IAdminTpm? tpm = _shell.Environment.Tpm;
        if (tpm is null)
        {
            ErrorMessage = "La puce de sécurité (TPM) n'est pas accessible sur ce PC : la clé ne peut pas être supprimée ici.";
            return;
        }
        if (!_shell.Environment.Dialogs.Confirm(
                "Supprimer la clé de la puce ?",
                $"La clé « {key.Name} » ({key.Detail}) sera effacée DÉFINITIVEMENT de la puce de sécurité de ce PC, "
                    + $"avec ses fichiers {Path.GetFileName(key.Path)} et {Path.GetFileNameWithoutExtension(key.Path)}.pub.{'\n'}{'\n'}"
                    + "Elle ne pourra plus jamais servir à se connecter, sur aucun PC. Si c'était votre seule clé, il faudra une nouvelle invitation"
                    + $" (ou la commande add-key sur le serveur).{'\n'}{'\n'}"
                    + $"Pensez aussi à la révoquer sur le serveur (identifiant de clé {key.KeyId ?? "inconnu"}).",
                "Supprimer définitivement", "Annuler", destructive: true))
            return;
        IsBusy = true;
        ErrorMessage = null;
        try
        {
            AdminTpmKeyReference reference = AdminTpmKeyFile.Load(key.Path);
            // The chip key is deleted first. If that throws, the files and the remembered path
            // stay as they were.
            await BackgroundWork.RunAsync(() => { tpm.DeleteKey(reference.KeyName); return true; });
            // Files that could not be removed are listed to the user instead of failing the whole
            // deletion.
            IReadOnlyList<string> leftover = AdminTpmKeyFile.DeleteFiles(key.Path);
            // Le souvenir des chemins de clés : l'entrée disparaît des listes, son fichier n'y pointe plus.
            _shell.Settings.Forget(key.Path);
            _shell.Settings.Save(_shell.Environment.SettingsPath);
            Log.Info($"Administration : clé TPM {key.KeyId} supprimée de la puce ({key.Path}).");
            StatusMessage = $"Clé « {key.Name} » supprimée de la puce de ce PC. "
                + $"Révoquez-la aussi sur le serveur (identifiant de clé {key.KeyId ?? "inconnu"} : commande revoke-key sur le VPS)."
                + (leftover.Count == 0 ? "" : " Fichier(s) à supprimer à la main : " + string.Join(", ", leftover) + ".");
            // Reloading with no path selects the first remaining key, or none if the list is
            // empty.
            LoadKeys(null);
        }
        catch (Exception exception)
        {
            Log.Warn("Administration : suppression de la clé TPM impossible (" + exception.Message + ").");
            ErrorMessage = "Suppression impossible : " + ApiErrorText.Describe(exception, duringLogin: false);
        }
        finally
        {
            IsBusy = false;
        }
    }

    private void LoadKeys(string? select)
    {
        Keys.Clear();
        foreach (AdminKeyEntry key in AdminKeyLocator.Find(KeysDirectory, _shell.Settings.KeyPaths)) Keys.Add(key);
        // A path that is missing from the list falls back to the first key. SelectedKey's setter
        // then refreshes its dependents and may start a quiet chip check.
        SelectedKey = Keys.FirstOrDefault(k => string.Equals(k.Path, select, StringComparison.OrdinalIgnoreCase)) ?? Keys.FirstOrDefault();
        OnPropertyChanged(nameof(HasKeys));
    }

    /// <summary>Arrête le décompte du déblocage.</summary>
    public void Dispose()
    {
        // Dispose can safely be called twice. Checks still in flight see _disposed and leave the
        // UI alone.
        if (_disposed) return;
        _disposed = true;
        _lockoutTimer?.Dispose();
        _lockoutTimer = null;
    }
}
