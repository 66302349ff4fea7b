using GameLauncher.ApiClient;
using GameLauncher.Contracts.Security;
using GameLauncher.Core.Models;
using GameLauncher.Modules;
using GameLauncher.Modules.Admin;
using GameLauncher.Modules.Admin.Accounts;
using GameLauncher.Modules.Admin.Audit;
using GameLauncher.Modules.Admin.Catalog;
using GameLauncher.Modules.Admin.Changelog;
using GameLauncher.Modules.Admin.Feedback;
using GameLauncher.Modules.Admin.Files;
using GameLauncher.Modules.Admin.Maintenance;
using GameLauncher.Modules.Admin.Publishing;
using GameLauncher.Modules.Admin.Signing;
using GameLauncher.Modules.Admin.ViewModels;

namespace GameLauncher.Server.Tests;

/// <summary>Boîtes de dialogue de test : confirme tout, rend les fichiers mis en file.</summary>
public sealed class TestDialogs : IModuleDialogs
{
    /// <summary>
    /// File paths handed out in order by PickOpenFile; tests enqueue one before triggering a
    /// browse, and an empty queue reads as a cancelled picker.
    /// </summary>
    public Queue<string> OpenFiles { get; } = new();
    public Queue<string> SaveFiles { get; } = new();
    /// <summary>
    /// Every ShowMessage is kept as "title : message", so tests match messages by title with
    /// StartsWith.
    /// </summary>
    public List<string> Messages { get; } = new();

    public void ShowMessage(string title, string message, ModuleMessageKind kind = ModuleMessageKind.Info) => Messages.Add(title + " : " + message);
    /// <summary>
    /// Always confirms, so destructive commands run without a prompt.
    /// </summary>
    public bool Confirm(string title, string message, string confirmText, string cancelText = "Annuler", bool destructive = false) => true;
    public string? PickOpenFile(string title, string filter, string? initialDirectory = null) => OpenFiles.TryDequeue(out var f) ? f : null;
    public string? PickSaveFile(string title, string filter, string defaultFileName, string? initialDirectory = null) => SaveFiles.TryDequeue(out var f) ? f : null;
    public void CopyToClipboard(string text) { }
    public void OpenFolder(string path) { }
}

/// <summary>La console d'administration telle que l'hôte l'assemble, sur un PC de test (dossier à part).</summary>
public sealed class AdminConsole : IAsyncDisposable
{
    /// <summary>
    /// Used for both fields at enrollment and as LoginAsync's default, so only a test passing
    /// another value sees a refused passphrase.
    /// </summary>
    public const string Passphrase = "phrase de passe de test";

    /// <summary>
    /// Only the console that started the server disposes it.
    /// </summary>
    private readonly bool _ownsServer;

    private AdminConsole(StandIn standIn, string pc, bool ownsServer = false)
    {
        _ownsServer = ownsServer;
        StandIn = standIn;
        // Settings file and keys folder live under this per-PC folder, so two consoles on one
        // server share neither.
        Dir = Path.Combine(standIn.Root, pc);
        var dir = Dir;
        // The root key is only needed for its public key, which becomes the environment's single
        // trusted root key; it is disposed when the constructor ends.
        using var root = TestData.RootKey();
        var spki = root.ExportSubjectPublicKeyInfo();
        Shell = new AdminShellViewModel(new AdminEnvironment
        {
            Client = new LauncherApiClient(standIn.ApiUrl, "GameLauncher/1.0.0"),
            Modules = new ModuleCatalog(new ILauncherModule[]
            {
                new AdminModule(), new MaintenanceAdminModule(), new CatalogAdminModule(), new FeedbackAdminModule(),
                new ChangelogAdminModule(), new PublishAdminModule(), new FilesAdminModule(), new AccountsAdminModule(),
                new SigningAdminModule(), new AuditAdminModule(),
            }),
            Games = [new LauncherConfig { GameId = TestData.GameId, GameName = "Mon Jeu", ManifestUrl = standIn.Public($"games/{TestData.GameId}/manifest.json").ToString() }],
            Dialogs = Dialogs,
            Ui = ImmediateDispatcher.Instance,
            SettingsPath = Path.Combine(dir, "admin.json"),
            LauncherVersion = "1.0.0",
            RootKeys = [(AdminKeys.ComputeKeyId(spki), spki)],
            StartTimers = false,
            KeysDirectory = Path.Combine(dir, "keys"),
        });
    }

    public StandIn StandIn { get; }
    public string Dir { get; }
    public TestDialogs Dialogs { get; } = new();
    /// <summary>
    /// Replaced by each EnrollAsync with the key file it created.
    /// </summary>
    public string KeyPath { get; private set; } = "";
    public AdminShellViewModel Shell { get; }
    /// <summary>
    /// Throws whenever the shell shows another screen, such as after locking or a refused login.
    /// </summary>
    public AdminWorkspaceViewModel Workspace => Shell.Screen as AdminWorkspaceViewModel ?? throw new InvalidOperationException("Pas de session ouverte.");

    public static AdminConsole Create(StandIn standIn, string pc) => new(standIn, pc);

    /// <summary>Un serveur neuf, un propriétaire (clé créée par la console, ajoutée par « add-owner ») connecté.</summary>
    public static async Task<AdminConsole> StartOwnerAsync(bool requireSignatures = false)
    {
        var console = new AdminConsole(await StandIn.StartAsync(requireSignatures), "pc-alice", ownsServer: true);
        await console.AddOwnerAndLoginAsync("Alice");
        return console;
    }

    /// <summary>Un autre propriétaire, sur un autre PC, du même serveur.</summary>
    public static async Task<AdminConsole> StartSecondOwnerAsync(AdminConsole first, string pc, string name = "Carole")
    {
        var console = Create(first.StandIn, pc);
        await console.AddOwnerAndLoginAsync(name);
        return console;
    }

    /// <summary>
    /// Enrolls with an empty code to get a bare key, then registers it as an owner directly in the
    /// server state and saves it before logging in with that key.
    /// </summary>
    private async Task AddOwnerAndLoginAsync(string name)
    {
        var key = await EnrollAsync("", "PC de " + name);
        // State changes and the save happen under the server's lock.
        lock (StandIn.Server.Lock)
        {
            StandIn.Server.AddOwner(name, File.ReadAllText(key.PublicKeyPath), "PC de " + name);
            StandIn.Server.Save();
        }
        await LoginAsync(key.CreatedKeyPath);
    }

    /// <summary>« J'ai une invitation » : crée la clé, l'enregistre avec le code (vide : clé seule).</summary>
    public async Task<EnrollViewModel> EnrollAsync(string code, string label)
    {
        // Screen is the enroll view model only after ShowEnroll, hence the order before the cast.
        Shell.ShowEnroll();
        var enroll = (EnrollViewModel)Shell.Screen!;
        enroll.InvitationCode = code;
        enroll.KeyLabel = label;
        await enroll.SubmitAsync(Passphrase, Passphrase);
        // Fails the test with the screen's own error message if enrollment did not finish.
        Assert.True(enroll.IsDone, enroll.ErrorMessage);
        KeyPath = enroll.CreatedKeyPath;
        return enroll;
    }

    /// <summary>Connexion ; rend l'écran de connexion pour lire son message quand elle échoue.</summary>
    public async Task<LoginViewModel> LoginAsync(string keyPath, string passphrase = Passphrase)
    {
        // The login screen is returned even on failure so tests can read its ErrorMessage.
        Shell.ShowLogin(null, keyPath);
        var login = (LoginViewModel)Shell.Screen!;
        await login.LoginAsync(passphrase);
        return login;
    }

    /// <summary>Ouvre une page comme la navigation et attend la fin de son chargement.</summary>
    public async Task<T> OpenAsync<T>(string panelId) where T : AdminPanelViewModel
    {
        Workspace.Navigate(panelId);
        // Cast to T; a panel id naming another page type throws InvalidCastException here.
        var panel = (T)Workspace.SelectedPanel!.ViewModel!;
        await Idle(panel);
        return panel;
    }

    /// <summary>Attend que la page reste au repos : une activation peut enchaîner plusieurs chargements.</summary>
    public static async Task Idle(AdminPanelViewModel panel)
    {
        // Polls every 10 ms until five consecutive idle reads, giving up after 2000 polls; a load
        // between reads resets the count, e.g. busy then five idle reads returns after six polls.
        for (int i = 0, quiet = 0; i < 2000 && quiet < 5; i++)
        {
            quiet = panel.IsBusy ? 0 : quiet + 1;
            await Task.Delay(10);
        }
        // After a timeout the page is still busy, so this fails the test instead of returning a
        // half-loaded page.
        Assert.False(panel.IsBusy);
    }

    public async ValueTask DisposeAsync()
    {
        // Shell first, then the server, and the server only when this console started it.
        await Shell.DisposeAsync();
        if (_ownsServer) await StandIn.DisposeAsync();
    }
}
