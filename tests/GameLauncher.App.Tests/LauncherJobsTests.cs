/*
 * End-to-end tests of the launcher's jobs. Each test writes a launcher.json pointing at an
 * in-process StaticServer, publishes version 1.0 of Mon Jeu there, and wires LauncherViewModel and
 * GameViewModel. The wiring uses the real downloader, installer, manifest client and content
 * trust, with InMemoryServices as the shell. Tests then execute the bound commands; jobs finish
 * asynchronously, so Until polls for a banner title, state or shell event before asserting.
 * Publish can replace the manifest mid-test to offer 2.0, and removing the manifest makes checks
 * fail.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using GameLauncher.Contracts.Maintenance;
using GameLauncher.Core.Models;
using GameLauncher.Core.SelfUpdate;
using GameLauncher.Core.Services;
using GameLauncher.Core.Tests;
using GameLauncher.Core.Trust;
using GameLauncher.Core.Utils;
using GameLauncher.Platform;
using GameLauncher.Services;
using GameLauncher.ViewModels;

namespace GameLauncher.App.Tests;

/// <summary>
/// Les métiers du launcher par les commandes que lient ses fenêtres, sur LauncherViewModel et GameViewModel
/// construits comme App.StartAsync les construit. « Mon Jeu » est publié en deux versions sur 127.0.0.1.
/// </summary>
public sealed class LauncherJobsTests : IDisposable
{
    /// <summary>
    /// V1 and V2 differ only in data/niveau.txt, so an update or a repair shows in that one file.
    /// </summary>
    private static readonly Dictionary<string, byte[]> V1 = GameFiles("niveau 1");
    private static readonly Dictionary<string, byte[]> V2 = GameFiles("niveau 2");

    private readonly StaticServer _server = new();
    /// <summary>
    /// The config folder, launcher.json, install directory and launcher path all live under this
    /// root, which Dispose deletes.
    /// </summary>
    private readonly string _root = TestKeys.TempDirectory();
    private readonly string _installDir;
    private readonly InMemoryServices _shell;
    private readonly LauncherCatalog _catalog;
    private readonly LauncherViewModel _launcher;
    private readonly GameViewModel _game;
    private readonly string _settingsPath;

    public LauncherJobsTests()
    {
        // Les données du launcher (AppData) restent dans le dossier du test.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(_root, "config")).FullName);
        _installDir = Path.Combine(_root, "Jeux", "Mon Jeu");
        // The executable need not exist; it is only a path handed to the shell and the update
        // client.
        var exe = Path.Combine(_root, "launcher", "GameLauncher.exe");
        _shell = new InMemoryServices(exe, _installDir);
        var json = Path.Combine(_root, "launcher.json");
        // gameArguments is added after the manifest's LaunchArguments: the play test expects
        // "-fullscreen -lang fr".
        File.WriteAllText(json, $$"""
            { "gameId": "monjeu", "gameName": "Mon Jeu", "manifestUrl": "{{_server.Url("jeu/manifest.json")}}",
              "gameExecutable": "Jeu.exe", "gameArguments": "-lang fr", "contentSigning": "off",
              "launcherUpdateUrl": "{{_server.Url("launcher/update.json")}}" }
            """);
        // Published before the catalog and view models exist, so the first manifest fetch already
        // finds 1.0.
        Publish("1.0", V1);

        // Comme App.StartAsync, sauf : contenu non signé (ni trousseau ni clé racine) ; dialogues sans le
        // GameDialogService d'App, qui affiche d'abord le jeu (thème WPF) ; LauncherUpdates pour LauncherUpdateService.
        _catalog = LauncherCatalog.Load(json);
        _catalog.PrepareStorage(allowMigration: true);
        var game = _catalog.Games[0];
        _settingsPath = _catalog.GetGameSettingsPath(game);
        // Mise à jour automatique coupée : une mise à jour attend le bouton.
        new LauncherSettings { AutoUpdate = false }.Save(_settingsPath);
        var http = new HttpDownloader();
        var trust = new ContentTrustService(http.GetBytesAsync, _catalog.DataDirectory, null, [],
            _catalog.ContentSigning, _catalog.KeyringMinSequence);
        var preferences = LauncherPreferences.Load(LauncherPreferences.GetPath(_catalog.DataDirectory),
            LauncherSettings.Load(_settingsPath));
        var version = typeof(LauncherViewModel).Assembly.GetName().Version!;
        // The update test signs its release with update-signing.key from the test output, which
        // must pair with this embedded public key.
        using var key = typeof(LauncherViewModel).Assembly.GetManifestResourceStream(LauncherUpdateService.PublicKeyResourceName)!;
        var updates = new LauncherUpdates(new LauncherUpdateClient(http, new Uri(_catalog.LauncherUpdateUrl!), _catalog.LauncherId,
            version, UpdateSignature.ParsePublicKeys(new StreamReader(key).ReadToEnd()), exe));
        _launcher = new LauncherViewModel(_catalog, _shell, _shell, preferences, VersionUtil.Display(version), updates);
        // vm is declared first so the GameWindowService lambdas can capture it; they only run
        // after the assignment, hence vm!.
        GameViewModel? vm = null;
        vm = new GameViewModel(game, LauncherSettings.Load(_settingsPath), _settingsPath, preferences,
            new GameInstaller(http), new ManifestClient(http, new Uri(game.ManifestUrl), trust, game.GameId),
            _shell, _shell, _shell,
            new GameWindowService(_shell, () => _launcher.IsAnyOtherGameBusy(vm!), () => _launcher.IsExitConfirmed = true),
            VersionUtil.Display(version), updates, _catalog.DataDirectory);
        _launcher.AddGame(vm);
        _game = vm;
    }

    /// <summary>Jeu.exe est un script qui écrit ses arguments à côté de lui.</summary>
    private static Dictionary<string, byte[]> GameFiles(string level) => new()
    {
        ["Jeu.exe"] = "#!/bin/sh\necho \"$@\" > \"$0.args\"\n"u8.ToArray(),
        ["data/niveau.txt"] = Encoding.UTF8.GetBytes(level),
        ["data/commun.bin"] = new byte[20_000],
    };

    /// <summary>
    /// Lowercase hex SHA-256, used for manifest hashes and object paths alike.
    /// </summary>
    private static string Sha(byte[] data) => Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();

    /// <summary>Archive, objets et manifest d'une version, comme les publie l'éditeur.</summary>
    private void Publish(string version, Dictionary<string, byte[]> files, string? archiveUrl = null)
    {
        // leaveOpen keeps the MemoryStream alive after the ZipArchive is disposed; the archive is
        // complete only once that dispose writes it out, so ToArray comes after the block.
        using var buffer = new MemoryStream();
        using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create, leaveOpen: true))
        {
            foreach (var (path, data) in files)
            {
                using var entry = zip.CreateEntry(path).Open();
                entry.Write(data);
            }
        }
        var archive = buffer.ToArray();
        // Every file is also stored under its hash-derived object path, so files can be fetched
        // one at a time as well as through the archive.
        _server.Files[$"jeu/{version}.zip"] = archive;
        foreach (var data in files.Values) _server.Files["jeu/objects/" + GameManifest.GetObjectPath(Sha(data))] = data;
        // Each Publish overwrites the manifest, so publishing 2.0 makes it the current version
        // while 1.0.zip stays on the server.
        _server.Files["jeu/manifest.json"] = JsonSerializer.SerializeToUtf8Bytes(new GameManifest
        {
            GameId = "monjeu",
            Version = version,
            Executable = "Jeu.exe",
            LaunchArguments = "-fullscreen",
            Archive = new ArchiveInfo { Url = archiveUrl ?? $"{version}.zip", Size = archive.Length, Sha256 = Sha(archive) },
            Files = files.Select(f => new ManifestFile { Path = f.Key, Size = f.Value.Length, Sha256 = Sha(f.Value) }).ToList(),
        }, JsonDefaults.Options);
    }

    /// <summary>
    /// Polls every 20 ms and fails once 30,000 ms of delays have added up, 1,500 polls, with the
    /// condition's source text in the message; time spent evaluating the condition is not counted.
    /// </summary>
    private static async Task Until(Func<bool> condition, [CallerArgumentExpression(nameof(condition))] string what = "")
    {
        for (var waited = 0; !condition(); waited += 20)
        {
            Assert.True(waited < 30_000, "Toujours faux après 30 s : " + what);
            await Task.Delay(20);
        }
    }

    private byte[] Installed(string path) => File.ReadAllBytes(Path.Combine(_installDir, path));

    private async Task InstallAsync()
    {
        // Initialization runs first so the game state is known before the primary command decides
        // to install.
        await _launcher.InitializeAsync(false, null);
        _game.PrimaryCommand.Execute(null);
        // The banner title is the only signal that the background job has finished.
        await Until(() => _game.BannerTitle == "Installation terminée");
    }

    private async Task CheckFindsVersion2Async()
    {
        Publish("2.0", V2);
        _game.CheckUpdatesCommand.Execute(null);
        await Until(() => _game.BannerTitle == "Mise à jour disponible");
    }

    public void Dispose()
    {
        _launcher.Dispose();
        _server.Dispose();
        // An IOException while deleting is ignored, so a file still held open cannot fail the
        // test.
        try { Directory.Delete(_root, true); }
        catch (IOException) { }
    }

    [Fact]
    public async Task PrimaryCommandInstallsRegistersAndCreatesTheShortcut()
    {
        await InstallAsync();

        Assert.Equal(LauncherState.Ready, _game.State);
        Assert.Equal(V1["data/niveau.txt"], Installed("data/niveau.txt"));
        Assert.Equal(("1.0", Path.GetFullPath(_installDir)), (_shell.Registration?.Version, _shell.Registration?.InstallPath));
        Assert.True(_shell.ShortcutExists);
    }

    [Fact]
    public async Task CheckUpdatesSaysUpToDateThenServerUnreachable()
    {
        await InstallAsync();

        _game.CheckUpdatesCommand.Execute(null);
        await Until(() => _game.BannerTitle == "Le jeu est à jour");
        // Without the manifest the next check fails.
        _server.Files.TryRemove("jeu/manifest.json", out _);
        _game.CheckUpdatesCommand.Execute(null);
        await Until(() => _shell.Events.Contains("Serveur injoignable"));

        // A failed check leaves the game Ready; only the badge reports offline.
        Assert.Equal((LauncherState.Ready, "Installé · hors ligne"), (_game.State, _game.StateBadgeText));
    }

    [Fact]
    public async Task PrimaryCommandUpdatesToTheNewVersion()
    {
        await InstallAsync();
        await CheckFindsVersion2Async();
        // With 2.0 pending, the primary button turns into an update.
        Assert.Equal("METTRE À JOUR", _game.PrimaryText);

        _game.PrimaryCommand.Execute(null);
        await Until(() => _game.BannerTitle == "Mise à jour terminée");

        Assert.Equal(V2["data/niveau.txt"], Installed("data/niveau.txt"));
        Assert.Equal(("2.0", LauncherState.Ready), (_shell.Registration?.Version, _game.State));
    }

    [Fact]
    public async Task VerifyFindsTheDamagedFileAndRepairsItOnConfirmation()
    {
        await InstallAsync();
        File.WriteAllText(Path.Combine(_installDir, "data", "niveau.txt"), "abîmé");

        _game.VerifyCommand.Execute(null);
        await Until(() => _game.BannerTitle == "Réparation terminée");

        Assert.Contains("Fichiers endommagés", _shell.Events);
        Assert.Equal(V1["data/niveau.txt"], Installed("data/niveau.txt"));
    }

    [Fact]
    public async Task RepairDownloadsAVanishedInstallAgain()
    {
        // The registration points at a directory that was never created, so initialization finds
        // the game Broken.
        _shell.Registration = new GameRegistration(_installDir, "1.0", "Jeu.exe", null);
        await _launcher.InitializeAsync(false, null);
        Assert.Equal(LauncherState.Broken, _game.State);

        _game.RepairCommand.Execute(null);
        await Until(() => _game.BannerTitle == "Réparation terminée");

        // Repair first asks for confirmation, which Answer grants by default.
        Assert.Contains("Réparer le jeu", _shell.Events);
        Assert.Equal(V1["Jeu.exe"], Installed("Jeu.exe"));
        Assert.Equal(LauncherState.Ready, _game.State);
    }

    [Fact]
    public async Task ForgetDropsAVanishedInstall()
    {
        _shell.Registration = new GameRegistration(_installDir, "1.0", "Jeu.exe", null);
        await _launcher.InitializeAsync(false, null);

        _game.ForgetCommand.Execute(null);

        // Asserted without Until: the forget finishes inside Execute.
        Assert.Null(_shell.Registration);
        Assert.Equal(LauncherState.NotInstalled, _game.State);
    }

    [Fact]
    public async Task LocateAdoptsTheGameFoundUnderThePickedFolder()
    {
        var found = Path.Combine(_root, "Ailleurs", "Mon Jeu");
        // The 1.0 archive is extracted outside the install directory, and the picked folder is its
        // parent, so Locate has to find Mon Jeu beneath it.
        ZipFile.ExtractToDirectory(new MemoryStream(_server.Files["jeu/1.0.zip"]), found);
        await _launcher.InitializeAsync(false, null);
        _shell.PickedFolder = Path.GetDirectoryName(found);

        _game.LocateCommand.Execute(null);
        await Until(() => _game.BannerTitle == "Jeu localisé");

        Assert.Equal(("1.0", found), (_shell.Registration?.Version, _shell.Registration?.InstallPath));
        Assert.Equal(LauncherState.Ready, _game.State);
    }

    [Fact]
    public async Task UninstallRemovesTheGameItsRegistrationAndShortcut()
    {
        await InstallAsync();

        _game.UninstallCommand.Execute(null);
        await Until(() => _game.BannerTitle == "Désinstallation terminée");

        Assert.Contains("Désinstaller Mon Jeu", _shell.Events);
        Assert.False(File.Exists(Path.Combine(_installDir, "Jeu.exe")));
        Assert.Null(_shell.Registration);
        Assert.False(_shell.ShortcutExists);
        Assert.Equal(LauncherState.NotInstalled, _game.State);
    }

    [Fact]
    public async Task PlayStartsTheGameWithItsArgumentsAndRestoresTheLauncherWhenItEnds()
    {
        await InstallAsync();
        var exe = Path.Combine(_installDir, "Jeu.exe");
        // L'archive ne porte pas le droit d'exécution d'Unix.
        File.SetUnixFileMode(exe, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

        _game.PrimaryCommand.Execute(null);
        // Restore is queued when the game ends; Minimize was queued earlier, at launch.
        await Until(() => _shell.Events.Contains("Restore"));

        // Jeu.exe writes its arguments to Jeu.exe.args, manifest arguments first, then those of
        // launcher.json.
        Assert.Equal("-fullscreen -lang fr", File.ReadAllText(exe + ".args").Trim());
        Assert.Contains("Minimize", _shell.Events);
        Assert.Equal(LauncherState.Ready, _game.State);
    }

    [Fact]
    public async Task CancelStopsAnInstallInProgress()
    {
        // Serveur qui accepte la connexion sans jamais répondre : le téléchargement reste en cours.
        using var silent = new TcpListener(IPAddress.Loopback, 0);
        // The listener is started but never accepts: the OS still completes connections into its
        // backlog, so the client waits for a response forever.
        silent.Start();
        Publish("1.0", V1, $"http://127.0.0.1:{((IPEndPoint)silent.LocalEndpoint).Port}/1.0.zip");
        await _launcher.InitializeAsync(false, null);
        _game.PrimaryCommand.Execute(null);
        // Cancel becomes executable only once the install is running.
        await Until(() => _game.CancelCommand.CanExecute(null));

        _game.CancelCommand.Execute(null);
        await Until(() => _game.BannerTitle == "Opération annulée");

        // A cancelled install leaves the game not installed and writes no registration.
        Assert.Equal(LauncherState.NotInstalled, _game.State);
        Assert.Null(_shell.Registration);
    }

    [Fact]
    public async Task GameSettingsAreSavedCreateTheShortcutAndStartThePendingUpdate()
    {
        await InstallAsync();
        await CheckFindsVersion2Async();
        GameSettingsViewModel? pane = null;
        // OnSettings runs while the dialog is open: the pane is edited and its commands run before
        // true is returned, which saves the settings.
        _shell.OnSettings = settings =>
        {
            pane = (GameSettingsViewModel)settings;
            pane.AutoUpdate = true;
            // One decrease leads to the saved value of 3 asserted below.
            pane.DecreaseParallelCommand.Execute(null);
            pane.CreateShortcutCommand.Execute(null);
            return true;
        };

        _game.OpenSettingsCommand.Execute(null);
        // With AutoUpdate now on and 2.0 pending, saving the settings starts the update.
        await Until(() => _game.BannerTitle == "Mise à jour terminée");

        Assert.Equal(DialogKind.Success, pane!.ShortcutStatusKind);
        var saved = LauncherSettings.Load(_settingsPath);
        Assert.Equal((true, 3), (saved.AutoUpdate, saved.MaxParallelDownloads));
        Assert.Equal(V2["data/niveau.txt"], Installed("data/niveau.txt"));
    }

    [Fact]
    public void LauncherSettingsAreSavedAndCloseThenHidesToTray()
    {
        _shell.OnSettings = settings =>
        {
            var pane = (LauncherSettingsViewModel)settings;
            pane.CloseOnLaunch = true;
            pane.CloseToTray = true;
            return true;
        };

        _launcher.OpenLauncherSettingsCommand.Execute(null);
        _launcher.CloseCommand.Execute(null);

        var saved = LauncherPreferences.Load(LauncherPreferences.GetPath(_catalog.DataDirectory));
        Assert.Equal((true, false, true), (saved.CloseOnLaunch, saved.MinimizeOnLaunch, saved.CloseToTray));
        // ShowSettings queues nothing, so closing with CloseToTray on gives HideToTray as the only
        // event.
        Assert.Equal("HideToTray", Assert.Single(_shell.Events));
    }

    [Fact]
    public void LauncherUpdateCheckFindsTheReleaseSignedWithTheEmbeddedKey()
    {
        // 1,000 zero bytes; only their size and hash enter the release.
        var exe = new byte[1000];
        var release = new LauncherRelease
        {
            Product = _catalog.LauncherId,
            Version = "2.0.0",
            File = "GameLauncher-2.0.0.exe",
            Size = exe.Length,
            Sha256 = Sha(exe),
            PublishedAt = DateTimeOffset.UtcNow,
        };
        using var key = ECDsa.Create();
        key.ImportFromPem(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "update-signing.key")));
        _server.Files["launcher/update.json"] = Encoding.UTF8.GetBytes(
            UpdateSignature.CreateEnvelope(JsonSerializer.SerializeToUtf8Bytes(release, JsonDefaults.Options), key));
        LauncherSettingsViewModel? pane = null;
        _shell.OnSettings = settings =>
        {
            pane = (LauncherSettingsViewModel)settings;
            // Le bouton « Rechercher » de la fenêtre ouverte, attendu hors du contexte de synchronisation.
            Task.Run(pane.CheckLauncherUpdateCommand.ExecuteAsync).Wait();
            // Returning false closes without saving; the pane's status is read afterwards.
            return false;
        };

        _launcher.OpenLauncherSettingsCommand.Execute(null);

        Assert.True(pane!.IsLauncherUpdateAvailable, pane.LauncherStatus);
        Assert.Contains("2.0.0", pane.LauncherStatus);
    }

    [Fact]
    public async Task MaintenanceBlocksEverythingButUninstallUntilItEnds()
    {
        await InstallAsync();

        // An enabled maintenance document relabels the primary button and disables the commands.
        _launcher.ApplyMaintenance(new MaintenanceDocument { Enabled = true, Message = "Serveurs en travaux" });

        Assert.Equal("MAINTENANCE", _game.PrimaryText);
        Assert.False(_game.PrimaryCommand.CanExecute(null) || _game.VerifyCommand.CanExecute(null)
                     || _launcher.OpenLauncherSettingsCommand.CanExecute(null));
        // Uninstall stays available during maintenance.
        Assert.True(_game.UninstallCommand.CanExecute(null));

        _launcher.ApplyMaintenance(null);
        // Polled because the label may not return to JOUER within ApplyMaintenance itself.
        await Until(() => _game.PrimaryText == "JOUER");
        Assert.True(_game.PrimaryCommand.CanExecute(null));
    }
}
