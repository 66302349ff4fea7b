/*
 * Drives first-run enrollment on a PC: the user picks a key label, TPM or encrypted-file storage,
 * a target path and an invitation code, then creates the key and registers it with the server. The
 * constructor starts a TPM availability check without awaiting it and wires the commands for going
 * back to login, changing the path, copying the fingerprint, opening the key folder and
 * continuing. SubmitAsync validates the secret, calls AdminEnrollmentService.CreateKeyAsync,
 * remembers and saves the key path in the shell settings, and then stores the result. Once the
 * result is set the view switches from form to result, and the mode, the path and further
 * submissions are locked.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using GameLauncher.ApiClient;
using GameLauncher.Core.Utils;
using GameLauncher.Modules.Admin.Services;
using GameLauncher.Mvvm;


namespace GameLauncher.Modules.Admin.ViewModels;

/// <summary>Premier lancement sur un poste : créer la clé, avec un code d'invitation.</summary>
public sealed class EnrollViewModel : ObservableObject
{
    /// <summary>
    /// The shell provides the client, the TPM, the dialogs, the keys directory and the settings,
    /// and handles the return to login.
    /// </summary>
    private readonly AdminShellViewModel _shell;
    private string _keyLabel;
    private string _keyPath;
    private bool _useTpm;
    private bool _isBusy;
    private string? _errorMessage;
    private AdminKeyCreation? _result;
    /// <summary>
    /// Stays null until the TPM check completes. IsCheckingTpm, IsTpmAvailable and TpmStatus read
    /// null as "still checking, not available".
    /// </summary>
    private TpmAvailability? _tpm;
    private string _invitationCode = "";

    public EnrollViewModel(AdminShellViewModel shell)
    {
        _shell = shell;
        _keyLabel = Environment.MachineName;
        // The first suggestion is for file mode, because _useTpm starts false.
        _keyPath = AdminKeyLocator.SuggestNewKeyPath(shell.Environment.KeysDirectory, tpm: false);
        BackCommand = new RelayCommand(() => shell.ShowLogin(), () => !IsBusy);
        ChangePathCommand = new RelayCommand(ChangePath, () => !IsBusy && !IsDone);
        CopyFingerprintCommand = new RelayCommand(() =>
        {
            // Does nothing until a key has been created.
            if (_result != null)
            {
                shell.Environment.Dialogs.CopyToClipboard(_result.Fingerprint);
            }
        });
        OpenKeyFolderCommand = new RelayCommand(() =>
        {
            // Before creation this opens the folder of the planned path, and afterwards the folder
            // of the created key. Nothing happens if the folder does not exist.
            string? folder = Path.GetDirectoryName(_result?.KeyPath ?? KeyPath);
            if (folder != null && Directory.Exists(folder))
            {
                shell.Environment.Dialogs.OpenFolder(folder);
            }
        });
        // A message is passed only when the server registered the key or returned an
        // unconfirmed-enrollment note. A key-only result returns to login with just the key path.
        ContinueCommand = new RelayCommand(() => shell.ShowLogin(
            _result?.Enrollment == null && _result?.EnrollmentUnconfirmed == null
                ? null
                : "Connectez-vous dès que votre clé a été approuvée.",
            _result?.KeyPath));

        // Started without awaiting and kept in TpmCheck so it can be awaited. If it throws, _tpm
        // stays null and TpmCheck holds the fault.
        TpmCheck = CheckTpmAsync();
    }

    public string InvitationCode
    {
        get => _invitationCode;
        set => SetProperty(ref _invitationCode, value ?? "");
    }

    public string KeyLabel
    {
        get => _keyLabel;
        set => SetProperty(ref _keyLabel, value ?? "");
    }

    public string KeyPath
    {
        get => _keyPath;
        private set => SetProperty(ref _keyPath, value);
    }

    public bool IsCheckingTpm => _tpm == null;
    public bool IsTpmAvailable => _tpm?.IsAvailable ?? false;
    public string TpmStatus => _tpm?.Message ?? "Vérification de la puce de sécurité (TPM) de ce PC…";
    public bool CanChooseTpm => IsTpmAvailable && !IsBusy && !IsDone;
    public bool CanChooseFile => !IsBusy && !IsDone;

    public bool UseTpm
    {
        get => _useTpm;
        set
        {
            // A rejected change still raises UseTpm and UseFile, so a bound control that already
            // flipped re-reads the stored value.
            if ((value && !IsTpmAvailable) || IsBusy || IsDone || value == _useTpm)
            {
                OnPropertyChanged(nameof(UseTpm));
                OnPropertyChanged(nameof(UseFile));
                return;
            }

            _useTpm = value;
            ErrorMessage = null;
            // Suggests a new path in the current folder that suits the new mode, or in the keys
            // directory if KeyPath has no folder. Any path picked through ChangePath is replaced.
            KeyPath = AdminKeyLocator.SuggestNewKeyPath(Path.GetDirectoryName(KeyPath) ?? _shell.Environment.KeysDirectory, value);
            // Every mode-dependent label and limit is re-notified.
            foreach (string property in new[] { nameof(UseTpm), nameof(UseFile), nameof(MinSecretLength), nameof(SecretLabel), nameof(ConfirmationLabel), nameof(SecretHint), nameof(KeyFileLabel) })
            {
                OnPropertyChanged(property);
            }
        }
    }

    public bool UseFile
    {
        get => !_useTpm;
        // Setting UseFile to false is ignored; file mode is left only by setting UseTpm to true.
        set { if (value) { UseTpm = false; } }
    }

    /// <summary>
    /// For example, an 8-character secret is accepted as a TPM PIN but rejected as a file
    /// passphrase.
    /// </summary>
    public int MinSecretLength => UseTpm ? 6 : 12;
    public string SecretLabel => UseTpm
        ? "Code PIN de la clé (au moins 6 caractères)"
        : "Phrase de passe (au moins 12 caractères)";
    public string ConfirmationLabel => UseTpm ? "Confirmation du code PIN" : "Confirmation";
    public string SecretHint => UseTpm
        ? "Le code PIN est vérifié par la puce elle-même, qui se bloque temporairement après plusieurs erreurs (ces erreurs comptent aussi pour les autres usages de la puce, comme le code PIN Windows Hello). Cette clé ne peut être ni copiée ni sauvegardée : gardez aussi une clé « fichier » de secours."
        : "Une phrase de plusieurs mots est plus sûre et plus facile à retenir. Elle ne peut pas être récupérée : en cas d'oubli, il faudra une nouvelle invitation.";
    public string KeyFileLabel => UseTpm ? "Fichier de référence (aucun secret : la clé reste dans la puce)" : "Fichier de la clé";

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            if (!SetProperty(ref _isBusy, value))
            {
                return;
            }

            // Only Back and ChangePath depend on IsBusy. The other commands have no busy
            // predicate.
            BackCommand.RaiseCanExecuteChanged();
            ChangePathCommand.RaiseCanExecuteChanged();
            OnPropertyChanged(nameof(CanChooseTpm));
            OnPropertyChanged(nameof(CanChooseFile));
        }
    }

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

    /// <summary>
    /// Treats an empty message the same as null.
    /// </summary>
    public bool HasError => !string.IsNullOrEmpty(ErrorMessage);
    public bool IsDone => _result != null;
    public bool IsForm => _result == null;
    public bool IsEnrolled => _result?.Enrollment != null;
    /// <summary>
    /// True when the key was created but the server neither registered it nor sent an
    /// unconfirmed-enrollment note.
    /// </summary>
    public bool IsKeyOnly => _result is { Enrollment: null, EnrollmentUnconfirmed: null };
    public bool IsUnconfirmed => _result?.EnrollmentUnconfirmed != null;
    public string UnconfirmedText => _result?.EnrollmentUnconfirmed ?? "";
    public bool IsTpmKey => _result?.IsTpm ?? false;
    public string Fingerprint => _result?.Fingerprint ?? "";
    public string CreatedKeyPath => _result?.KeyPath ?? "";
    public string PublicKeyPath => _result?.PublicKeyPath ?? "";
    public string AccountName => _result?.Enrollment?.DisplayName ?? "";

    public RelayCommand BackCommand { get; }
    public RelayCommand ChangePathCommand { get; }
    public RelayCommand CopyFingerprintCommand { get; }
    public RelayCommand OpenKeyFolderCommand { get; }
    public RelayCommand ContinueCommand { get; }
    internal Task TpmCheck { get; }

    /// <summary>Crée la clé puis l'enregistrement auprès du serveur.</summary>
    public async Task SubmitAsync(string secret, string confirmation)
    {
        // Ignores calls while busy or after a result, so a double submit cannot create two keys.
        if (IsBusy || IsDone)
        {
            return;
        }

        if (UseTpm && !IsTpmAvailable)
        {
            ErrorMessage = "La puce de sécurité (TPM) n'est pas utilisable sur ce PC : choisissez « Fichier chiffré ».";
            return;
        }

        if (secret.Length < MinSecretLength)
        {
            ErrorMessage = UseTpm
                ? $"Le code PIN doit contenir au moins {MinSecretLength} caractères."
                : $"La phrase de passe doit contenir au moins {MinSecretLength} caractères.";
            return;
        }

        // The comparison is ordinal, so case and accents must match exactly.
        if (!string.Equals(secret, confirmation, StringComparison.Ordinal))
        {
            ErrorMessage = UseTpm ? "Les deux codes PIN sont différents." : "Les deux phrases de passe sont différentes.";
            return;
        }

        IsBusy = true;
        ErrorMessage = null;
        try
        {
            // A new service is built for each submission from the shell's client and TPM.
            var service = new AdminEnrollmentService(_shell.Environment.Client, _shell.Environment.Tpm);
            AdminKeyCreation created = await service.CreateKeyAsync(KeyPath, secret, InvitationCode, KeyLabel, useTpm: UseTpm);
            // The path is saved before _result is set. An exception while saving is caught below
            // like any other and leaves the form in place.
            _shell.Settings.Remember(created.KeyPath);
            _shell.Settings.Save(_shell.Environment.SettingsPath);
            string medium = created.IsTpm ? "puce TPM" : "fichier";
            string detail = created.Enrollment != null
                ? $"clé {created.KeyId} ({medium}) enregistrée pour {created.Enrollment.DisplayName}, en attente d'approbation"
                : created.EnrollmentUnconfirmed != null
                    ? $"clé {created.KeyId} ({medium}) créée, enregistrement non confirmé par le serveur"
                    : $"clé créée ({created.KeyId}, {medium})";
            Log.Info($"Administration : {detail}.");
            // Setting _result is what makes IsDone true. Every property derived from it is then
            // notified.
            _result = created;
            foreach (string property in new[]
            {
                nameof(IsDone), nameof(IsForm), nameof(IsEnrolled), nameof(IsKeyOnly), nameof(IsUnconfirmed),
                nameof(UnconfirmedText), nameof(IsTpmKey), nameof(Fingerprint), nameof(CreatedKeyPath),
                nameof(PublicKeyPath), nameof(AccountName), nameof(CanChooseTpm), nameof(CanChooseFile),
            })
            {
                OnPropertyChanged(property);
            }

            // ChangePath depends on IsDone, so it is re-queried here. Back is re-queried when
            // IsBusy resets in finally.
            ChangePathCommand.RaiseCanExecuteChanged();
        }
        catch (Exception error)
        {
            // Every failure is shown to the user. Only API refusals log status and code, and
            // non-API failures are logged only in TPM mode.
            ErrorMessage = ApiErrorText.Describe(error);
            if (error is ApiException apiError)
            {
                Log.Warn($"Administration : enregistrement refusé ({apiError.Status} {apiError.Code}).");
            }
            else if (UseTpm)
            {
                Log.Warn($"Administration : création de la clé TPM impossible ({error.Message}).");
            }
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task CheckTpmAsync()
    {
        // Once the check finishes, the four properties that read _tpm are notified.
        _tpm = await _shell.CheckTpmAsync();
        foreach (string property in new[] { nameof(IsCheckingTpm), nameof(IsTpmAvailable), nameof(TpmStatus), nameof(CanChooseTpm) })
        {
            OnPropertyChanged(property);
        }
    }

    private void ChangePath()
    {
        string? folder = Path.GetDirectoryName(KeyPath);
        string extension = UseTpm ? ".tpmkey" : ".key";
        string filter = UseTpm ? "Référence de clé TPM (*.tpmkey)|*.tpmkey" : "Clé d'administrateur (*.key)|*.key";
        // The dialog starts in the current key folder only if it exists, and cancelling leaves
        // KeyPath unchanged.
        string? path = _shell.Environment.Dialogs.PickSaveFile(
            "Emplacement de la nouvelle clé",
            filter,
            Path.GetFileName(KeyPath),
            folder != null && Directory.Exists(folder) ? folder : null);
        if (path == null)
        {
            return;
        }

        // The mode's extension is added when missing. For example, "poste" becomes "poste.key" in
        // file mode, while "poste.KEY" is kept because the check ignores case.
        if (!path.EndsWith(extension, StringComparison.OrdinalIgnoreCase))
        {
            path += extension;
        }

        KeyPath = path;
    }
}
