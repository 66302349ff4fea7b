using System.IO.Pipes;
using System.Reflection;
using System.Windows;
using GameLauncher.Core.Catalog;
using GameLauncher.Core.Maintenance;
using GameLauncher.Core.Models;
using GameLauncher.Core.SelfUpdate;
using GameLauncher.Core.Services;
using GameLauncher.Core.Trust;
using GameLauncher.Core.Utils;
using GameLauncher.Modules;
using GameLauncher.Modules.Admin;
using GameLauncher.Modules.Admin.Accounts;
using GameLauncher.Modules.Admin.Audit;
using GameLauncher.Modules.Admin.Catalog;
using GameLauncher.Modules.Admin.Changelog;
using GameLauncher.Modules.Admin.Files;
using GameLauncher.Modules.Admin.Maintenance;
using GameLauncher.Modules.Admin.Publishing;
using GameLauncher.Modules.Admin.Signing;
using GameLauncher.Modules.Feedback;
using GameLauncher.Platform;
using GameLauncher.Services;
using GameLauncher.ViewModels;
using GameLauncher.Views;
using FeedbackAdminModule = GameLauncher.Modules.Admin.Feedback.FeedbackAdminModule;

namespace GameLauncher;

/// <summary>
/// Démarrage du launcher : launcher.json à côté de l'exécutable, instance unique, services,
/// view models, fenêtre principale. Arguments : <c>--game &lt;id&gt;</c> (raccourci du Bureau),
/// <c>--uninstall &lt;id&gt;</c> (« Applications et fonctionnalités »),
/// <c>--updated &lt;pid&gt; &lt;événement&gt; &lt;version&gt; …</c> (nouvelle version après une mise à jour).
/// </summary>
public partial class App : Application, ILauncherRestartHost
{
    private readonly CancellationTokenSource _lifetime = new();
    private string[] _args = [];
    private string _instanceName = "";
    private Mutex? _instance;
    private CancellationTokenSource? _listening;
    private MainWindow? _main;
    private MainWindowService? _window;
    private LauncherViewModel? _launcher;
    private AdminWindowService? _admin;

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        _args = e.Args;
        var updated = IsUpdatedStart(_args);
        var args = updated ? _args[4..] : _args;
        var uninstall = args.Contains("--uninstall", StringComparer.OrdinalIgnoreCase);
        var uninstallGameId = Arg(args, "--uninstall");
        var launchGameId = Arg(args, "--game");

        LauncherCatalog catalog, declared;
        try
        {
            // Chargé deux fois : la présentation du catalogue modifie la copie affichée ; l'éditeur
            // d'administration a besoin des valeurs propres à l'hôte.
            var path = Path.Combine(AppContext.BaseDirectory, "launcher.json");
            catalog = LauncherCatalog.Load(path);
            declared = LauncherCatalog.Load(path);
        }
        catch (Exception ex)
        {
            ModernDialog.ShowMessage(null, "Configuration illisible", "launcher.json : " + ex.Message, DialogKind.Error);
            Shutdown(1);
            return;
        }

        _instanceName = catalog.SingleInstanceName;
        _instance = new Mutex(true, _instanceName, out var owns);
        if (!owns)
        {
            _instance.Dispose();
            _instance = null;
            // Une désinstallation peut tourner à côté du launcher ouvert ; tout le reste lui est transmis.
            if (!uninstall)
            {
                Forward(PipeName, args);
                Shutdown(0);
                return;
            }
        }

        try
        {
            await StartAsync(catalog, declared, owns, updated, uninstall, uninstallGameId, launchGameId);
        }
        catch (Exception ex)
        {
            Log.Error("Démarrage du launcher impossible", ex);
            ModernDialog.ShowMessage(_main is { IsVisible: true } ? _main : null, "Erreur au démarrage", ex.Message, DialogKind.Error);
            Shutdown(1);
        }
    }

    private async Task StartAsync(LauncherCatalog catalog, LauncherCatalog declared, bool owns, bool updated,
        bool uninstall, string? uninstallGameId, string? launchGameId)
    {
        var storage = catalog.PrepareStorage(allowMigration: owns);
        Log.Initialize(Path.Combine(catalog.DataDirectory, "logs"));
        var exe = Environment.ProcessPath ?? Path.Combine(AppContext.BaseDirectory, LauncherUpdateService.CanonicalFileName);
        var version = Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(1, 0, 0);
        var versionText = VersionUtil.Display(version);
        Log.Info($"{catalog.LauncherName} {versionText} : démarrage ({string.Join(" ", _args)}).");
        foreach (var message in storage)
        {
            if (message.StartsWith("! ", StringComparison.Ordinal)) Log.Warn(message[2..]);
            else Log.Info(message);
        }
        foreach (var error in new[] { catalog.ContentSigningError, catalog.CatalogUrlError, catalog.KeyringUrlError, catalog.ApiUrlError })
        {
            if (error is not null) Log.Warn(error);
        }

        var http = new HttpDownloader();
        var rootKeys = LauncherUpdateService.LoadRootKeys();
        var trust = new ContentTrustService(http.GetBytesAsync, catalog.DataDirectory,
            catalog.KeyringUrl is null ? null : new Uri(catalog.KeyringUrl), rootKeys,
            catalog.ContentSigning, catalog.KeyringMinSequence);

        // Le catalogue en cache façonne ce démarrage ; le catalogue frais est récupéré pour le suivant.
        if (catalog.CatalogUrl is not null)
        {
            var catalogService = new CatalogService(http, catalog.DataDirectory, new Uri(catalog.CatalogUrl), trust);
            if (catalogService.LoadCached() is { } cached)
            {
                CatalogMerger.Apply(catalog, cached, ThemeManager.BuiltInThemes, catalogService.CachedImage,
                    game => string.Equals(game.GameId, launchGameId ?? uninstallGameId, StringComparison.OrdinalIgnoreCase)
                            || new RegistryService(game, exe, catalog.DataFolderName, ownsLauncherInstance: false).Read() is not null);
            }
            _ = RefreshCatalogAsync(catalogService);
        }

        var maintenance = new MaintenanceService(http.GetBytesAsync,
            MaintenanceService.PublishedUrl(catalog.KeyringUrl, catalog.CatalogUrl), trust);
        var formsUrl = FeedbackFormsService.PublishedUrl(catalog.KeyringUrl, catalog.CatalogUrl);
        var forms = formsUrl is null ? null : new FeedbackFormsService(http.GetBytesAsync, formsUrl, catalog.DataDirectory, trust);
        var preferences = LauncherPreferences.Load(LauncherPreferences.GetPath(catalog.DataDirectory),
            LauncherSettings.Load(catalog.GetGameSettingsPath(catalog.Games[0])));

        _main = new MainWindow();
        var main = _main;
        var dialogs = new WpfDialogService(() => _main);
        _window = new MainWindowService(main, catalog.LauncherName, () => _launcher?.Quit());
        var window = _window;
        // La fenêtre de mise à jour ne peut prendre la fenêtre principale pour propriétaire qu'une fois celle-ci affichée.
        var updates = new LauncherUpdateService(catalog, http, exe, version, this, () => main.IsLoaded ? main : null);
        var launcher = new LauncherViewModel(catalog, window, dialogs, preferences, versionText, updates);
        _launcher = launcher;

        foreach (var game in catalog.Games)
        {
            var settingsPath = catalog.GetGameSettingsPath(game);
            var registry = new RegistryService(game, exe, catalog.DataFolderName, owns);
            registry.MigrateLegacyKey();
            GameViewModel? vm = null;
            vm = new GameViewModel(game, LauncherSettings.Load(settingsPath), settingsPath, preferences,
                new GameInstaller(http), new ManifestClient(http, new Uri(game.ManifestUrl), trust, game.GameId),
                registry, new ShortcutService(game, exe, registry),
                new GameDialogService(dialogs, () => launcher.SelectedGame = vm),
                new GameWindowService(window, () => launcher.IsAnyOtherGameBusy(vm!), () => launcher.IsExitConfirmed = true),
                versionText, updates, catalog.DataDirectory)
            {
                IconImage = ThemeManager.LoadImage(game.Icon),
                TileImage = ThemeManager.LoadImage(game.Background),
            };
            launcher.AddGame(vm);
        }

        var modules = new ModuleCatalog(new ILauncherModule[]
        {
            new AdminModule(), new MaintenanceAdminModule(), new CatalogAdminModule(), new FeedbackAdminModule(),
            new ChangelogAdminModule(), new PublishAdminModule(), new FilesAdminModule(), new AccountsAdminModule(),
            new SigningAdminModule(), new AuditAdminModule(),
        });
        _admin = new AdminWindowService(main, modules, catalog, declared, catalog.ApiUrl, catalog.ApiUrlError, versionText,
            ThemeManager.BuiltInThemes, new PlayerSigningCheck(trust.GetKeyringAsync, catalog.ContentSigning),
            maintenanceChanged: () => _ = maintenance.RefreshAsync(_lifetime.Token));
        var feedback = new FeedbackWindowService(main, catalog.ApiUrl, versionText, forms);
        launcher.IsHelpAvailable = feedback.IsAvailable;

        main.DataContext = launcher;
        main.Closed += (_, _) => Shutdown();
        launcher.AttachTransition(main);
        main.AdminRequested += _admin.Open;
        main.HelpRequested += game => feedback.Open(game.GameId, game.GameName, game.InstalledVersion ?? "");
        maintenance.Changed += document => Dispatcher.BeginInvoke(() => launcher.ApplyMaintenance(document));
        if (owns) Listen();

        if (updated)
        {
            if (!updates.IsExpectedVersion(_args[3]))
            {
                // Sans confirmation, l'ancienne instance voit ce processus s'arrêter et remet sa version en place.
                Shutdown(1);
                return;
            }
            if (int.TryParse(_args[1], out var previous))
                _ = updates.ConfirmStartedAsync(previous, _args[2]);
        }
        else if (owns && await updates.RunStartupCheckAsync())
        {
            // La nouvelle version a démarré et ExitForRestart a été appelé. Une désinstallation
            // lancée à côté du launcher ouvert ne remplace jamais l'exécutable.
            return;
        }

        launcher.SelectedGame = launcher.ResolveInitialGame(uninstall ? uninstallGameId : launchGameId);
        main.Show();
        _ = WatchMaintenanceAsync(maintenance);
        await launcher.InitializeAsync(uninstall, uninstallGameId, launchGameId);
    }

    /// <summary>Le drapeau de maintenance tout de suite, puis à intervalles réguliers.</summary>
    private async Task WatchMaintenanceAsync(MaintenanceService maintenance)
    {
        await maintenance.RefreshAsync(_lifetime.Token);
        await maintenance.RunAsync(_lifetime.Token);
    }

    /// <summary>Catalogue et images à jour pour le prochain démarrage ; les images qu'il ne cite plus sont retirées.</summary>
    private static async Task RefreshCatalogAsync(CatalogService catalogService)
    {
        try
        {
            if (await catalogService.FetchAsync() is not { } document) return;
            foreach (var info in document.Games.Values)
            {
                await catalogService.GetImageAsync(info.Icon);
                await catalogService.GetImageAsync(info.Background);
            }
            catalogService.PruneImages(document);
        }
        catch (Exception ex)
        {
            Log.Warn("Mise à jour du catalogue : " + ex.Message);
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _lifetime.Cancel();
        _listening?.Cancel();
        _admin?.Dispose();
        _launcher?.Dispose();
        _window?.Dispose();
        ReleaseInstance();
        Log.Info("Launcher fermé.");
        base.OnExit(e);
    }

    // ---- Instance unique : une seconde instance passe ses arguments à la première ----

    private string PipeName => _instanceName.Replace('\\', '.');

    private static void Forward(string pipeName, string[] args)
    {
        try
        {
            using var client = new NamedPipeClientStream(".", pipeName, PipeDirection.Out, PipeOptions.CurrentUserOnly);
            client.Connect(3000);
            using var writer = new StreamWriter(client);
            writer.Write(string.Join('\n', args));
        }
        catch (Exception ex)
        {
            Log.Warn("Launcher déjà ouvert, mais injoignable : " + ex.Message);
        }
    }

    private void Listen()
    {
        _listening = new CancellationTokenSource();
        var token = _listening.Token;
        var pipeName = PipeName;
        _ = Task.Run(async () =>
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    await using var server = new NamedPipeServerStream(pipeName, PipeDirection.In, 1,
                        PipeTransmissionMode.Byte, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
                    await server.WaitForConnectionAsync(token);
                    using var reader = new StreamReader(server);
                    var args = (await reader.ReadToEndAsync(token)).Split('\n', StringSplitOptions.RemoveEmptyEntries);
                    await Dispatcher.BeginInvoke(() => OnForwarded(args));
                }
                catch (OperationCanceledException)
                {
                    return;
                }
                catch (Exception ex)
                {
                    Log.Warn("Canal de l'instance unique : " + ex.Message);
                    await Task.Delay(1000, token).ContinueWith(_ => { });
                }
            }
        });
    }

    private void OnForwarded(string[] args)
    {
        if (Arg(args, "--game") is { } gameId) _launcher?.LaunchFromShortcut(gameId);
        else _window?.Restore();
    }

    private void ReleaseInstance()
    {
        if (_instance is null) return;
        try { _instance.ReleaseMutex(); }
        catch (ApplicationException) { }
        _instance.Dispose();
        _instance = null;
    }

    // ---- ILauncherRestartHost ----

    public string? GetRestartBlocker() => _launcher?.Games.Any(g => g.IsBusy) == true
        ? "Une opération est en cours sur un jeu : la mise à jour du launcher attendra qu'elle soit terminée."
        : null;

    public void ReleaseForRestart()
    {
        _listening?.Cancel();
        ReleaseInstance();
        _window?.Dispose();
        _main?.Hide();
    }

    public IEnumerable<string> GetRestartArguments() => IsUpdatedStart(_args) ? _args[4..] : _args;

    public void ResumeAfterFailedRestart()
    {
        _instance = new Mutex(true, _instanceName, out var owns);
        if (owns) Listen();
        _main?.Show();
    }

    public void ExitForRestart()
    {
        if (_launcher is not null) _launcher.IsExitConfirmed = true;
        Shutdown(0);
    }

    private static bool IsUpdatedStart(string[] args) =>
        args.Length >= 4 && string.Equals(args[0], "--updated", StringComparison.OrdinalIgnoreCase);

    private static string? Arg(string[] args, string name)
    {
        var index = Array.FindIndex(args, a => string.Equals(a, name, StringComparison.OrdinalIgnoreCase));
        return index >= 0 && index + 1 < args.Length && !args[index + 1].StartsWith("--", StringComparison.Ordinal)
            ? args[index + 1]
            : null;
    }
}
