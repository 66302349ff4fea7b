/*
 * Provides two services: self-update of the launcher executable, and dialogs for modules. The
 * constructor builds an update client only when an update URL and at least one embedded public key
 * exist; otherwise `DisabledReason` explains why. At startup, `RunStartupCheckAsync` checks for an
 * update within a short timeout and then either installs it or keeps it in `SkippedUpdate`.
 * `InstallAsync` downloads the update and checks the host again before swapping the executable. It
 * then starts the new process and waits for that process to signal a named event through
 * `ConfirmStartedAsync`; without the signal, it rolls back. The persisted settings (`AutoUpdate`,
 * `LastCheck`, `FailedVersion`) are shared by all these paths. `ModuleDialogs` wraps message, file
 * and clipboard dialogs around an owner window that it resolves on each call.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Windows;
using GameLauncher.Core;
using GameLauncher.Core.Models;
using GameLauncher.Core.SelfUpdate;
using GameLauncher.Core.Services;
using GameLauncher.Core.Utils;
using GameLauncher.Modules;
using GameLauncher.Services;
using GameLauncher.ViewModels;
using GameLauncher.Views;

namespace GameLauncher.Platform;

/// <summary>
/// Met à jour le launcher lui-même depuis son endpoint de mise à jour (<c>launcherUpdateUrl</c>
/// du catalogue).
///
/// Le mécanisme est distinct de l'installation du jeu et réutilise les briques génériques de
/// <c>GameLauncher.Core.SelfUpdate</c> (téléchargement, signature, permutation de l'exécutable).
///
/// Une mise à jour <b>prioritaire</b> (correctif publié) est installée au démarrage même si la
/// mise à jour automatique est désactivée.
/// </summary>
public sealed class LauncherUpdateService : ILauncherUpdateService
{
    /// <summary>Ressource embarquée contenant la clé publique de signature des mises à jour.</summary>
    public const string PublicKeyResourceName = "update-signing.pub";

    /// <summary>
    /// Caps how long `RestartAsync` polls for the new instance's signal before it kills that
    /// instance and rolls back.
    /// </summary>
    private static readonly TimeSpan RestartTimeout = TimeSpan.FromSeconds(60);
    /// <summary>
    /// Keeps an offline launch from waiting more than six seconds; when the token expires, the
    /// cancellation reaches the catch in `RunStartupCheckAsync` and the current version starts
    /// normally.
    /// </summary>
    private static readonly TimeSpan StartupCheckTimeout = TimeSpan.FromSeconds(6);

    /// <summary>
    /// Null means updating is disabled; `IsEnabled` is derived from this field, and every method
    /// that would reach the server tests it first.
    /// </summary>
    private readonly LauncherUpdateClient? _client;
    private readonly ILauncherRestartHost _host;
    /// <summary>
    /// Resolved at each install, so the dialog gets whatever window is current at that moment
    /// rather than the window that existed at construction.
    /// </summary>
    private readonly Func<Window?> _owner;

    private readonly string _settingsPath;
    private readonly SelfUpdateSettings _settings;
    /// <summary>
    /// The process id is appended in `InstallAsync`; `ConfirmStartedAsync` checks for the `Local\`
    /// start and the `.LauncherUpdated.` marker, so both sides must keep this format.
    /// </summary>
    private readonly string _eventPrefix;

    public LauncherUpdateService(
        LauncherCatalog catalog,
        HttpDownloader http,
        string executablePath,
        Version currentVersion,
        ILauncherRestartHost host,
        Func<Window?> owner)
    {
        _host = host;
        _owner = owner;

        ExecutablePath = executablePath;
        // The target keeps the directory of the running file but always uses the canonical name,
        // so the two paths can differ. For example, running `C:\Games\Old.exe` with entry assembly
        // `GameLauncher` gives `C:\Games\GameLauncher.exe`.
        TargetPath = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(executablePath))!, CanonicalFileName);
        CurrentVersionValue = currentVersion;
        CurrentVersion = VersionUtil.Display(currentVersion);

        _settingsPath = SelfUpdateSettings.GetPath(catalog.DataDirectory);
        // Loaded once; each later change (`AutoUpdate`, `LastCheck`, `FailedVersion`) is written
        // back with `Save` to this same path.
        _settings = SelfUpdateSettings.Load(_settingsPath);

        // Suffixé du PID de l'instance qui le crée : plusieurs launchers simultanés ont donc
        // chacun le leur.
        _eventPrefix = $"Local\\{Sanitize(catalog.Publisher)}.{Sanitize(catalog.LauncherId)}.LauncherUpdated.";

        // Un exécutable mono-fichier n'a pas d'emplacement d'assembly sur disque.
        IsSingleFileBuild = string.IsNullOrEmpty(typeof(LauncherUpdateService).Assembly.Location);

        // The order of the tests decides the reported reason: a missing URL is reported before
        // missing or unreadable keys.
        var keys = LoadTrustedKeys();
        if (string.IsNullOrWhiteSpace(catalog.LauncherUpdateUrl))
        {
            DisabledReason = "Mise à jour du launcher non configurée (« launcherUpdateUrl » absent de launcher.json).";
        }
        else if (keys.Count == 0)
        {
            DisabledReason = "Mise à jour du launcher non configurée (clé publique Security\\update-signing.pub absente).";
        }
        else
        {
            // A malformed URL makes the `Uri` constructor throw; the client constructor may throw
            // too. Either way the message becomes `DisabledReason` and `_client` stays null.
            try
            {
                _client = new LauncherUpdateClient(http, new Uri(catalog.LauncherUpdateUrl), catalog.LauncherId,
                    currentVersion, keys, TargetPath);
                Log.Info($"Mise à jour du launcher : {catalog.LauncherUpdateUrl} " +
                         $"(clé(s) {string.Join(", ", keys.Select(k => k.KeyId))}{(IsSingleFileBuild ? "" : ", version de développement : installation désactivée")}).");
            }
            catch (Exception ex)
            {
                DisabledReason = ex.Message;
            }
        }

        // Whichever reason disabled updating is logged once, here.
        if (DisabledReason is not null)
            Log.Warn(DisabledReason);
    }

    public string ExecutablePath { get; }
    public string TargetPath { get; }

    /// <summary>Nom canonique du binaire installé.</summary>
    public static string CanonicalFileName
    {
        get
        {
            // Falls back to a fixed name when no entry assembly is available.
            var baseName = Assembly.GetEntryAssembly()?.GetName().Name ?? "GameLauncher";
            return baseName + ".exe";
        }
    }

    public Version CurrentVersionValue { get; }

    public string CurrentVersion { get; }

    public bool IsSingleFileBuild { get; }

    public bool IsEnabled => _client is not null;
    public string? DisabledReason { get; }

    /// <summary>
    /// Installer automatiquement les mises à jour du launcher. Réglage
    /// persistant (voir <see cref="SelfUpdateSettings"/>).
    /// </summary>
    public bool AutoUpdate
    {
        get => _settings.AutoUpdate;
        set
        {
            // An unchanged value neither rewrites the settings file nor logs.
            if (_settings.AutoUpdate == value)
                return;
            _settings.AutoUpdate = value;
            _settings.Save(_settingsPath);
            Log.Info("Mise à jour automatique du launcher : " + (value ? "activée" : "désactivée") + ".");
        }
    }

    // ---- Vérification ------------------------------------------------------

    public async Task<LauncherUpdateCheck> CheckAsync(CancellationToken ct = default)
    {
        // When disabled, this throws with `DisabledReason` as the message, so callers that cannot
        // show an error must test `_client` first.
        var client = _client ?? throw new InvalidOperationException(DisabledReason);
        var result = await client.CheckAsync(ct);

        // Reached only after a successful check; a failed or cancelled query leaves the previous
        // `LastCheck` untouched.
        _settings.LastCheck = DateTimeOffset.Now;
        _settings.Save(_settingsPath);
        return result;
    }

    /// <summary>
    /// Mise à jour disponible mais non installée au démarrage. On la mémorise ici plutôt que de
    /// ne rien faire, sinon elle ne serait plus proposée nulle part jusqu'au prochain démarrage.
    /// </summary>
    public LauncherUpdateCheck? SkippedUpdate { get; private set; }

    /// <summary>
    /// Vérification au démarrage : installe la mise à jour disponible si la mise à jour automatique
    /// est active ou si elle est prioritaire, sauf si cette version a déjà échoué ou si le dossier
    /// du launcher n'est pas accessible en écriture. Retourne <c>true</c> si la nouvelle version a
    /// démarré.
    /// </summary>
    public async Task<bool> RunStartupCheckAsync()
    {
        // Runs on every start, even when updating is disabled or the build is multi-file, because
        // it comes before the early return; `ConfirmStartedAsync` passes `true` instead.
        ExecutableSwapper.CleanupLeftovers(TargetPath, CurrentVersionValue, false);

        // A multi-file build cannot replace itself, so it skips the network check entirely.
        if (_client is null || !IsSingleFileBuild)
            return false;

        LauncherUpdateCheck check;
        try
        {
            // If the token expires, the resulting exception is caught below like any network
            // failure.
            using var timeout = new CancellationTokenSource(StartupCheckTimeout);
            check = await CheckAsync(timeout.Token);
        }
        catch (Exception ex)
        {
            // Pas d'Internet, serveur injoignable : on lance normalement avec la version actuelle.
            Log.Warn("Recherche de mise à jour du launcher au démarrage impossible : " + ex.Message);
            return false;
        }
        if (!check.IsAvailable)
            return false;

        // Worked cases: automatic update off and not priority, so the update is remembered and
        // nothing is installed; priority, so the code goes on whatever `AutoUpdate` says.
        if (!AutoUpdate && !check.IsPriority)
        {
            SkippedUpdate = check;
            return false;
        }
        if (check.IsPriority)
            Log.Warn($"Launcher {check.AvailableDisplay} : mise à jour PRIORITAIRE (correctif publié en {check.Release.PriorityVersion})" +
                     (AutoUpdate ? "." : ", installée bien que la mise à jour automatique soit désactivée (réglage conservé)."));

        // Compared as display strings, ignoring case. Priority updates also pass through this
        // test, so a version that failed to start is not retried automatically, because the
        // restart failure path always records it.
        if (string.Equals(_settings.FailedVersion, check.AvailableDisplay, StringComparison.OrdinalIgnoreCase))
        {
            Log.Warn("Launcher " + check.AvailableDisplay + " : installation automatique ignorée " +
                     "(échec précédent). Installation possible depuis Paramètres du launcher › " +
                     "Vérifier les mises à jour.");
            SkippedUpdate = check;
            return false;
        }

        try
        {
            // Only `UnauthorizedAccessException` is handled here; any other exception from this
            // call reaches the caller of `RunStartupCheckAsync`.
            ExecutableSwapper.EnsureDirectoryWritable(TargetPath); // dossier non accessible au démarrage : pas de boucle d'erreur ce lancement-là
        }
        catch (UnauthorizedAccessException ex)
        {
            Log.Warn("Launcher " + check.AvailableDisplay + " disponible mais non installable automatiquement : " + ex.Message);
            SkippedUpdate = check;
            return false;
        }
        // True means the new version confirmed its start and the host was already asked to exit.
        if (await InstallAsync(check, automatic: true))
            return true;

        // A failed priority update stays offered; a failed non-priority automatic install is
        // recorded in `FailedVersion` by `InstallAsync` instead.
        if (check.IsPriority)
            SkippedUpdate = check;
        return false;
    }

    // ---- Installation ------------------------------------------------------

    public bool IsInstalling { get; private set; }

    public async Task<bool> InstallAsync(LauncherUpdateCheck update, bool automatic)
    {
        // `IsInstalling` blocks re-entry, so a second request while the update window is open
        // returns false at once.
        if (_client is null || !update.IsAvailable || IsInstalling) return false;
        var owner = _owner();

        // `RunStartupCheckAsync` already returns early for such builds, so this message can only
        // appear for an install the user started.
        if (!IsSingleFileBuild)
        {
            ModernDialog.ShowMessage(owner, "Version de développement",
                "Ce launcher a été lancé depuis Visual Studio (plusieurs fichiers) : " +
                "il ne peut pas se remplacer lui-même.\n\n" +
                "La mise à jour automatique fonctionne avec la version publiée " +
                "(GameLauncher.exe unique, profil « win-x64 »).", DialogKind.Info);
            return false;
        }

        // A non-null value is a message from the host explaining why a restart is impossible right
        // now.
        var blocker = _host.GetRestartBlocker();
        if (blocker is not null)
        {
            // Rien n'est téléchargé tant que le redémarrage est impossible.
            ModernDialog.ShowMessage(owner, "Mise à jour du launcher", blocker, DialogKind.Info);
            return false;
        }

        // Reset only by `Finish`; every path after this point either goes through `Finish` or ends
        // with the host exiting.
        IsInstalling = true;
        var vm = new LauncherUpdateViewModel(update, automatic);
        var window = new LauncherUpdateWindow { DataContext = vm };
        // Only `MainWindow` supports dimming; any other owner is still disabled while the update
        // window is open.
        var main = owner as MainWindow;
        if (owner is not null)
        {
            window.Owner = owner;
            window.ShowInTaskbar = false;
            window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            main?.SetDimmed(true);
            owner.IsEnabled = false;
        }

        using var cts = new CancellationTokenSource();
        // Only cancellation from this source counts as a user cancel in the filtered catch below.
        vm.CancelRequested += () => cts.Cancel();

        window.Show();
        window.Activate();

        try
        {
            // The staged result is handed to `Swap`. `SetVerified` is reached only if the download
            // returns without throwing; an `UpdateSecurityException` is turned into a message by
            // `FriendlyMessage`.
            var staged = await _client.DownloadAsync(update, vm.Progress, cts.Token);
            vm.SetVerified();
            // The delay takes the token, so cancelling during this pause is still treated as a
            // user cancel.
            await Task.Delay(700, cts.Token); // laisser la barre atteindre 100 %

            // Re-vérifier AVANT de couper quoi que ce soit : le téléchargement a duré, une
            // exécution peut avoir commencé entretemps.
            var lateBlocker = _host.GetRestartBlocker();
            // Throwing here sends control to the general catch: the user sees the message and, for
            // a non-priority automatic install, the version is recorded as failed.
            if (lateBlocker is not null)
                throw new InvalidOperationException(lateBlocker + "\n\nRéessayez ensuite depuis Paramètres du launcher › Vérifier les mises à jour.");

            // Unique to this old process, for example the prefix followed by `4242`; it is passed
            // to the new process on its command line.
            var eventName = _eventPrefix + Environment.ProcessId;
            ExecutableSwapper.SwapResult swap;
            // Created unsignalled before the swap and restart, so the new process can open it with
            // `TryOpenExisting`; it stays alive until `RestartAsync` returns.
            using (var ready = new EventWaitHandle(false, EventResetMode.ManualReset, eventName))
            {
                vm.SetInstalling();
                // The swap result is used both to start the new file and, on failure, to roll
                // back.
                swap = ExecutableSwapper.Swap(ExecutablePath, TargetPath, staged);

                vm.SetRestarting();
                if (owner is not null)
                {
                    window.Owner = null;        // sinon fermée avec le parent
                    window.ShowInTaskbar = true;
                }
                // On confirmation, the earlier failure mark is cleared, the window closes and the
                // host exits without returning to `Finish`.
                if (await RestartAsync(swap, ready, eventName, update.Release.ParsedVersion))
                {
                    _settings.FailedVersion = null;
                    _settings.Save(_settingsPath);
                    window.CloseFromService();
                    _host.ExitForRestart();
                    return true;
                }

                // A version that failed to start is recorded for automatic and manual installs
                // alike, so the startup check will not install it automatically again.
                RememberFailure(update);
                vm.SetError(
                    $"La version {update.AvailableDisplay} n'a pas pu démarrer : l'ancienne version " +
                    $"({CurrentVersion}) a été remise en place. Rien n'est perdu.\n\n" +
                    "Détails dans le journal (Paramètres du launcher › Ouvrir le dossier des journaux).");
            }
        }
        catch (OperationCanceledException) when (cts.IsCancellationRequested)
        {
            // The filter limits this branch to the user's cancel; any other
            // `OperationCanceledException` goes to the general handler.
            Log.Info("Mise à jour du launcher annulée par l'utilisateur (le téléchargement reprendra plus tard).");
            Finish(window, owner, main);
            return false;
        }
        catch (Exception ex)
        {
            Log.Error("Mise à jour du launcher impossible", ex);
            // A failed priority automatic install is deliberately not recorded, so the next start
            // tries again; failures of installs the user started are not recorded here either.
            var priority = automatic && update.IsPriority;
            if (automatic && !priority)
                RememberFailure(update);
            vm.SetError(FriendlyMessage(ex) +
                (priority
                    ? "\n\nCette mise à jour est importante : elle sera retentée au prochain démarrage " +
                      "du launcher (ou dès maintenant depuis Paramètres du launcher › Vérifier les mises à jour)."
                    : automatic
                        ? "\n\nVous pourrez réessayer depuis Paramètres du launcher › Vérifier les mises à jour."
                        : ""));
        }

        // The window was detached from its owner before the restart; it is reattached only if the
        // owner is still visible, so the error dialog goes back over it.
        if (owner is not null && window.Owner is null && owner.IsVisible)
        {
            window.Owner = owner;
            window.ShowInTaskbar = false;
        }
        // `IsInstalling` stays true until the user dismisses the error.
        await vm.WaitForCloseAsync();
        Finish(window, owner, main);
        return false;
    }

    private void RememberFailure(LauncherUpdateCheck update)
    {
        // Stored as the display string, which is the form compared in `RunStartupCheckAsync` and
        // `ConfirmStartedAsync`.
        _settings.FailedVersion = update.AvailableDisplay;
        _settings.Save(_settingsPath);
    }

    private void Finish(LauncherUpdateWindow window, Window? owner, MainWindow? main)
    {
        // The owner is enabled again before the update window closes, so it can take activation
        // afterwards.
        IsInstalling = false;
        if (owner is not null)
        {
            owner.IsEnabled = true;
            main?.SetDimmed(false);
        }
        window.CloseFromService();
        owner?.Activate();
    }

    // ---- Redémarrage avec repli --------------------------------------------

    private async Task<bool> RestartAsync(ExecutableSwapper.SwapResult swap, EventWaitHandle ready, string eventName, Version expectedVersion)
    {
        Process? process = null;
        try
        {
            // The host is released before the new process starts; `ResumeAfterFailedRestart` at
            // the end undoes this when the restart fails.
            _host.ReleaseForRestart();

            process = await StartNewVersionAsync(swap.ExecutablePath, eventName, expectedVersion);
            Log.Info($"Nouvelle version du launcher lancée (processus {process.Id}), attente de confirmation…");

            var clock = Stopwatch.StartNew();
            // Non-blocking `WaitOne(0)` with 150 ms pauses, which gives at most about 400 polls
            // over the 60-second limit.
            while (clock.Elapsed < RestartTimeout)
            {
                if (ready.WaitOne(0))
                {
                    Log.Info("La nouvelle version du launcher a démarré : fermeture de l'ancienne.");
                    return true;
                }
                // A new process that exits early ends the wait at once instead of using the full
                // timeout.
                if (process.HasExited)
                {
                    Log.Error($"La nouvelle version du launcher s'est arrêtée au démarrage (code {process.ExitCode}).");
                    break;
                }
                await Task.Delay(150);
            }

            if (!process.HasExited)
                Log.Error("La nouvelle version du launcher ne répond pas.");
        }
        catch (Exception ex)
        {
            Log.Error("Lancement de la nouvelle version du launcher impossible", ex);
        }

        // A new process still running is killed with its whole tree and waited on for up to 10 s
        // before the files are restored.
        try
        {
            if (process is not null && !process.HasExited)
            {
                process.Kill(entireProcessTree: true);
                using var wait = new CancellationTokenSource(TimeSpan.FromSeconds(10));
                await process.WaitForExitAsync(wait.Token);
            }
        }
        catch (Exception ex) { Log.Warn("Arrêt de la nouvelle version : " + ex.Message); }
        finally { process?.Dispose(); }

        try
        {
            // A failed rollback is only logged, and the host is resumed anyway.
            ExecutableSwapper.Rollback(swap);
        }
        catch (Exception ex)
        {
            Log.Error("Restauration de l'ancienne version du launcher impossible", ex);
        }
        // Sinon le lanceur resterait fermé sans aucune fenêtre.
        _host.ResumeAfterFailedRestart();
        return false;
    }

    private async Task<Process> StartNewVersionAsync(string executable, string eventName, Version expectedVersion)
    {
        // The positional arguments are the marker, the old process id, the event name and the
        // expected version, followed by the host's own arguments; the new process must read them
        // in this order.
        var info = new ProcessStartInfo(executable)
        {
            UseShellExecute = false,
            WorkingDirectory = Path.GetDirectoryName(executable)!,
        };
        info.ArgumentList.Add("--updated");
        info.ArgumentList.Add(Environment.ProcessId.ToString());
        info.ArgumentList.Add(eventName);
        info.ArgumentList.Add(VersionUtil.Display(expectedVersion));
        foreach (var argument in _host.GetRestartArguments())
            info.ArgumentList.Add(argument);

        // Un antivirus peut verrouiller le fichier juste après la permutation : quelques
        // tentatives espacées plutôt qu'un échec immédiat.
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                // A null result is turned into an exception so it is retried like any other start
                // failure.
                return Process.Start(info) ?? throw new InvalidOperationException("Process.Start a renvoyé null.");
            }
            catch (Exception ex) when (attempt < 4)
            {
                // Attempts 1 to 3 are retried after 700, 1400 and 2100 ms; a fourth failure
                // propagates to the catch in `RestartAsync`.
                Log.Warn($"Lancement de la nouvelle version, tentative {attempt} : {ex.Message}");
                await Task.Delay(700 * attempt);
            }
        }
    }

    // ---- Confirmation côté nouvelle version --------------------------------

    /// <summary>
    /// Vérifie que cet exécutable est bien la version attendue par l'instance qui l'a lancé.
    /// Une version illisible est acceptée.
    /// </summary>
    public bool IsExpectedVersion(string expectedVersion)
    {
        // An unreadable argument is accepted rather than blocking the start.
        if (!VersionUtil.TryParse(expectedVersion, out var expected))
            return true;
        if (expected == CurrentVersionValue)
            return true;

        Log.Error($"Mise à jour du launcher incohérente : version {VersionUtil.Display(expected)} attendue, " +
                  $"cet exécutable est en version {CurrentVersion}. Vérifiez <Version> dans GameLauncher.csproj.");
        return false;
    }

    /// <summary>Appelé par la nouvelle version : prévient l'ancienne puis attend sa fin.</summary>
    public async Task ConfirmStartedAsync(int previousProcessId, string eventName)
    {
        // The name comes from the command line, so it must be at most 200 characters, have the
        // expected start and marker, and already exist; otherwise nothing is signalled.
        if (string.IsNullOrWhiteSpace(eventName) ||
            eventName.Length > 200 ||
            !eventName.StartsWith("Local\\", StringComparison.Ordinal) ||
            !eventName.Contains(".LauncherUpdated.", StringComparison.Ordinal) ||
            !EventWaitHandle.TryOpenExisting(eventName, out var ready))
        {
            Log.Warn("Mise à jour du launcher : l'ancienne instance n'a pas pu être prévenue.");
            return;
        }
        using (ready)
        {
            // Signalling lets the old instance's polling loop in `RestartAsync` return true.
            ready.Set();
        }

        Log.Info("Launcher mis à jour : version " + CurrentVersion + " démarrée.");
        // If this version had been recorded as failed, starting it successfully clears that mark.
        if (string.Equals(_settings.FailedVersion, CurrentVersion, StringComparison.OrdinalIgnoreCase))
        {
            _settings.FailedVersion = null;
            _settings.Save(_settingsPath);
        }

        bool previousExited = false;
        try
        {
            // `GetProcessById` throws `ArgumentException` when no such process exists, which
            // counts as already exited. The wait is capped at 30 s; when it runs out, control
            // lands in the bare catch and leftovers are not cleaned up.
            using var previous = Process.GetProcessById(previousProcessId);
            using var wait = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            await previous.WaitForExitAsync(wait.Token);
            previousExited = true;
        }
        catch (ArgumentException) { previousExited = true; } // déjà terminée
        catch { /* attente abandonnée : on ne nettoie pas (risque de concurrence avec l'ancienne) */ }

        if (previousExited)
            ExecutableSwapper.CleanupLeftovers(ExecutablePath, CurrentVersionValue, true);
    }

    // ---- Divers -------------------------------------------------------------

    internal static IReadOnlyList<(string KeyId, byte[] PublicKey)> LoadRootKeys() =>
        LoadTrustedKeys().Select(k => (k.KeyId, k.SubjectPublicKeyInfo)).ToList();

    /// <summary>
    /// Returns an empty list when the resource is missing or cannot be parsed; the constructor
    /// turns that empty list into a `DisabledReason`.
    /// </summary>
    private static IReadOnlyList<GameLauncher.Core.SelfUpdate.UpdateSignature.TrustedKey> LoadTrustedKeys()
    {
        try
        {
            // Reads from this assembly's manifest, so the resource name must match
            // `PublicKeyResourceName` exactly.
            using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(PublicKeyResourceName);
            if (stream is null)
                return Array.Empty<GameLauncher.Core.SelfUpdate.UpdateSignature.TrustedKey>(); // ressource absente : mise à jour désactivée, voir DisabledReason

            using var reader = new StreamReader(stream);
            return GameLauncher.Core.SelfUpdate.UpdateSignature.ParsePublicKeys(reader.ReadToEnd());
        }
        catch (Exception ex)
        {
            Log.Error("Clé publique de mise à jour illisible", ex);
            return Array.Empty<GameLauncher.Core.SelfUpdate.UpdateSignature.TrustedKey>();
        }
    }

    /// <summary>
    /// Keeps only characters for which `char.IsLetterOrDigit` is true, including non-ASCII letters;
    /// for example, `Acme Games!` becomes `AcmeGames`.
    /// </summary>
    private static string Sanitize(string value) => new(value.Where(char.IsLetterOrDigit).ToArray());

    /// <summary>Message d'erreur compréhensible.</summary>
    public static string FriendlyMessage(Exception ex) => ex switch
    {
        UpdateSecurityException security =>
            "Mise à jour refusée par sécurité : " + security.Message + "\n\nVotre launcher n'a pas été modifié.",
        HttpRequestException http => "Impossible de contacter le serveur de mise à jour.\n\n" + http.Message,
        TimeoutException timeout => timeout.Message,
        UnauthorizedAccessException denied => denied.Message,
        IOException io => "Erreur d'écriture sur le disque : " + io.Message,
        _ => ex.Message,
    };
}

/// <summary>
/// Service <see cref="IModuleDialogs"/> : boîtes de dialogue des modules.
///
/// <b>Propriétaire volontairement paresseux</b> (<c>Func&lt;Window?&gt;</c> résolu à chaque appel) :
/// <c>null</c> si la fenêtre n'est pas encore chargée ou n'est pas visible.
/// </summary>
public sealed class ModuleDialogs : IModuleDialogs
{
    private readonly Func<Window?> _owner;

    public ModuleDialogs(Func<Window?> owner) => _owner = owner;

    private Window? Owner
    {
        get
        {
            var w = _owner();
            // A window that is not loaded or not visible gives null, so the dialog opens without
            // an owner.
            return w is { IsLoaded: true, IsVisible: true } ? w : null;
        }
    }

    public void ShowMessage(string title, string message, ModuleMessageKind kind = ModuleMessageKind.Info)
    {
        // Any kind not listed here falls back to `Info`.
        var dialogKind = kind switch
        {
            ModuleMessageKind.Success => DialogKind.Success,
            ModuleMessageKind.Warning => DialogKind.Warning,
            ModuleMessageKind.Error => DialogKind.Error,
            _ => DialogKind.Info,
        };
        ModernDialog.ShowMessage(Owner, title, message, dialogKind);
    }

    /// <summary>
    /// `danger` only selects the `Danger` style; the result is the dialog's `Confirmed` flag.
    /// </summary>
    public bool Confirm(string title, string message, string confirmText, string cancelText = "Annuler", bool danger = false)
        => ModernDialog.ShowConfirm(Owner, title, message, confirmText, cancelText,
            danger ? DialogKind.Danger : DialogKind.Confirm).Confirmed;

    public string? PickOpenFile(string title, string filter, string? initialDirectory)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = title,
            Filter = filter,
            Multiselect = false,
            CheckFileExists = true,
            // Suit les raccourcis `.lnk` vers le vrai fichier plutôt que le raccourci lui-même.
            DereferenceLinks = true,
        };
        // A blank or non-existent directory is ignored, and the dialog then picks its own start
        // folder.
        if (!string.IsNullOrWhiteSpace(initialDirectory) && Directory.Exists(initialDirectory))
            dialog.InitialDirectory = initialDirectory;

        var owner = Owner;
        // `ShowDialog` returns a nullable bool, so both false and null count as cancel.
        var ok = owner is null ? dialog.ShowDialog() == true : dialog.ShowDialog(owner) == true;
        return ok ? dialog.FileName : null;
    }

    public string? PickSaveFile(string title, string filter, string defaultFileName, string? initialDirectory)
    {
        // With `OverwritePrompt` off, an existing file name is returned without asking;
        // `AddExtension` appends the filter's extension when the user types none.
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = title,
            Filter = filter,
            FileName = defaultFileName,
            OverwritePrompt = false,
            AddExtension = true,
        };
        if (!string.IsNullOrWhiteSpace(initialDirectory) && Directory.Exists(initialDirectory))
            dialog.InitialDirectory = initialDirectory;

        var owner = Owner;
        var ok = owner is null ? dialog.ShowDialog() == true : dialog.ShowDialog(owner) == true;
        return ok ? dialog.FileName : null;
    }

    public void CopyToClipboard(string text)
    {
        // `Clipboard.SetText` peut sporadiquement échouer avec le presse-papiers déjà verrouillé par
        // une autre application. Reprendre quelques fois absorbe l'essentiel de ces cas avant
        // d'afficher une erreur visible à l'utilisateur.
        const int maxAttempts = 3;
        // A `COMException` on attempts 1 and 2 waits 60 ms and retries; on attempt 3 the filter
        // fails, the general catch logs the error and tells the user.
        for (var attempt = 1; attempt <= maxAttempts; attempt++)
        {
            try
            {
                Clipboard.SetText(text);
                return;
            }
            catch (System.Runtime.InteropServices.COMException ex) when (attempt < maxAttempts)
            {
                Log.Warn($"Presse-papiers occupé ({ex.ErrorCode:X8}), nouvel essai.");
                Thread.Sleep(60);
            }
            catch (Exception ex)
            {
                Log.Error("Copie dans le presse-papiers impossible", ex);
                ShowMessage("Copie impossible",
                    "Le presse-papiers est utilisé par une autre application : réessayez.",
                    ModuleMessageKind.Warning);
                return;
            }
        }
    }

    public void OpenFolder(string path)
    {
        // Only fully qualified local directories that exist are opened; for example, `C:\Games`
        // passes while `\\server\share` is rejected.
        if (!Path.IsPathFullyQualified(path) ||
            path.StartsWith(@"\\", StringComparison.Ordinal) ||
            path.StartsWith("//", StringComparison.Ordinal) ||
            !Directory.Exists(path))
        {
            Log.Warn("Ouverture de dossier refusée (chemin local attendu) : " + path);
            return;
        }
        try
        {
            // Quoting keeps paths that contain spaces as a single argument to Explorer.
            Process.Start(new ProcessStartInfo("explorer.exe", "\"" + path + "\"") { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            Log.Error("Ouverture du dossier impossible : " + path, ex);
        }
    }
}
