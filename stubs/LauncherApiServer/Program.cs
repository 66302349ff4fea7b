// STAND-IN — ceci n'est PAS le serveur de production du launcher : c'est un remplaçant minimal,
// écrit pour faire tourner et tester la console d'administration (Modules.Admin), le formulaire d'aide
// (Modules.Feedback) et les téléchargements du cœur (Core) sur 127.0.0.1. Il ne sert que les routes que le
// client (ApiClient : LauncherApiClient / AdminSession) appelle, avec les mêmes messages signés, empreintes,
// règles et options JSON (projet Contracts référencé), un état en mémoire recopié dans data/state.json
// et les fichiers publics de data/www/ (avec HTTP Range).
//
//   dotnet run --project stubs/LauncherApiServer -- [serve] [--urls http://127.0.0.1:5080] [--data data]
//        [--games MonJeu,Autre] [--origin URL] [--require-signatures] [--root-key keys/update-signing.pub]
//   ... -- add-owner <nom> <fichier.pub>                    propriétaire actif, clé active
//   ... -- sign-keyring <demande.json> <signé.json>         signe une demande de trousseau (clé racine)
//   ... -- sign-update <fichier> --version V --product P    publie launcher/<fichier> et update.json signé
using System.Security.Cryptography;
using System.Text.Json;
using GameLauncher.Contracts;
using GameLauncher.Contracts.Security;
using GameLauncher.Contracts.Signing;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.FileProviders;

namespace LauncherApiServer;

public sealed class ServerOptions
{
    public string Urls = "http://127.0.0.1:5080";
    public string DataDir = "data";
    public string? Origin, Version, Product;
    public List<string> Games = new();
    public bool RequireSignatures;
    public string RootKey = Path.Combine(AppContext.BaseDirectory, "keys", "update-signing.pub");
    public string RootPrivateKey = Path.Combine(AppContext.BaseDirectory, "keys", "update-signing.key");

    public static ServerOptions Parse(string[] args, out List<string> positional)
    {
        var o = new ServerOptions();
        positional = new();
        for (var i = 0; i < args.Length; i++)
        {
            string Next() => i + 1 < args.Length ? args[++i] : throw new ArgumentException($"Valeur manquante après {args[i]}.");
            switch (args[i])
            {
                case "--urls": o.Urls = Next(); break;
                case "--data": o.DataDir = Next(); break;
                case "--origin": o.Origin = Next(); break;
                case "--games": o.Games = Next().Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList(); break;
                case "--require-signatures": o.RequireSignatures = true; break;
                case "--root-key": o.RootKey = Next(); break;
                case "--root-private-key": o.RootPrivateKey = Next(); break;
                case "--version": o.Version = Next(); break;
                case "--product": o.Product = Next(); break;
                default: positional.Add(args[i]); break;
            }
        }
        return o;
    }
}

public sealed partial class Server
{
    public ServerOptions Options { get; }
    public State State { get; }
    public string DataDir { get; }
    public string WwwDir { get; }
    public string Origin { get; private set; } = "";
    public string PublicBase { get; private set; } = "";
    public string ImagesBase { get; private set; } = "";
    public List<(string KeyId, byte[] PublicKeySpki)> RootKeys { get; } = new();
    string StatePath => Path.Combine(DataDir, "state.json");

    public Server(ServerOptions options)
    {
        Options = options;
        DataDir = Path.GetFullPath(options.DataDir);
        WwwDir = Path.Combine(DataDir, "www");
        Directory.CreateDirectory(WwwDir);
        State = State.Load(StatePath);
        if (options.Games.Count > 0) State.Games = options.Games;
        if (LoadRootKey(options.RootKey, options.RootPrivateKey) is { } spki)
            RootKeys.Add((AdminKeys.ComputeKeyId(spki), spki));
        if (options.Origin is not null) SetOrigin(options.Origin);
    }

    public void Save() => State.Save(StatePath);

    void SetOrigin(string address)
    {
        var uri = new Uri(address);
        Origin = SignedMessages.NormalizeOrigin(uri);
        PublicBase = Origin + "/";
        ImagesBase = PublicBase + "catalog/images/";
    }

    /// <summary>Clé publique racine (PEM) ; à défaut, la moitié publique de la clé privée voisine.</summary>
    static byte[]? LoadRootKey(string publicPath, string privatePath)
    {
        using var key = ECDsa.Create();
        if (File.Exists(publicPath)) key.ImportFromPem(File.ReadAllText(publicPath));
        else if (File.Exists(privatePath)) key.ImportFromPem(File.ReadAllText(privatePath));
        else return null;
        return key.ExportSubjectPublicKeyInfo();
    }

    /// <summary>L'hôte : API sous /api/, fichiers publics de www/ à la racine (HTTP Range).</summary>
    public static WebApplication Build(ServerOptions options)
    {
        var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions { Args = [] });
        builder.WebHost.UseUrls(options.Urls);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var server = new Server(options);
        builder.Services.AddSingleton(server);
        var app = builder.Build();
        app.UseStaticFiles(new StaticFileOptions
        {
            FileProvider = new PhysicalFileProvider(server.WwwDir),
            ServeUnknownFileTypes = true,
            DefaultContentType = "application/octet-stream",
        });
        server.MapAuth(app);
        server.MapAccounts(app);
        server.MapContent(app);
        server.MapPublications(app);
        server.MapFeedback(app);
        app.Lifetime.ApplicationStarted.Register(() =>
        {
            if (server.Origin.Length == 0)
                server.SetOrigin(app.Services.GetRequiredService<IServer>().Features
                    .Get<IServerAddressesFeature>()!.Addresses.First());
        });
        return app;
    }

    public static int Main(string[] args)
    {
        var options = ServerOptions.Parse(args, out var positional);
        var command = positional.FirstOrDefault() ?? "serve";
        switch (command)
        {
            case "serve":
                var app = Build(options);
                app.Start();
                var server = app.Services.GetRequiredService<Server>();
                Console.WriteLine($"Stand-in de l'API : {server.Origin}/api/ ; fichiers publics : {server.PublicBase} ({server.WwwDir})");
                Console.WriteLine($"Jeux : {string.Join(", ", server.State.Games)} ; clés racine : {string.Join(", ", server.RootKeys.Select(k => k.KeyId))}");
                app.WaitForShutdown();
                return 0;
            case "add-owner" when positional.Count == 3:
                var s = new Server(options);
                var admin = s.AddOwner(positional[1], File.ReadAllText(positional[2]), Path.GetFileNameWithoutExtension(positional[2]));
                s.Save();
                Console.WriteLine($"Propriétaire « {admin.DisplayName} » ajouté, clé {admin.Keys[0].KeyId}.");
                return 0;
            case "sign-keyring" when positional.Count == 3:
                using (var root = LoadPrivateKey(options))
                {
                    var request = Keyring.Parse(File.ReadAllBytes(positional[1])) ?? throw new InvalidDataException("Demande vide.");
                    if (request.IssuedAt == default) request = request with { IssuedAt = DateTimeOffset.UtcNow };
                    File.WriteAllText(positional[2], Keyring.Serialize(Keyring.Sign(request, root)));
                }
                Console.WriteLine($"Trousseau signé : {positional[2]}");
                return 0;
            case "sign-update" when positional.Count == 2 && options is { Version: { } version, Product: { } product }:
                using (var root = LoadPrivateKey(options))
                    PublishLauncher(Path.Combine(Path.GetFullPath(options.DataDir), "www"), positional[1], version, product, root);
                Console.WriteLine("launcher/update.json signé.");
                return 0;
            default:
                Console.Error.WriteLine("Commandes : serve | add-owner <nom> <fichier.pub> | sign-keyring <demande.json> <signé.json> | sign-update <fichier> --version V --product P");
                return 2;
        }
    }

    static ECDsa LoadPrivateKey(ServerOptions options)
    {
        var key = ECDsa.Create();
        key.ImportFromPem(File.ReadAllText(options.RootPrivateKey));
        return key;
    }

    /// <summary>Crée un propriétaire actif avec une clé active, depuis le PEM écrit à côté de la clé.</summary>
    public StoredAdmin AddOwner(string name, string publicKeyPem, string keyLabel)
    {
        using var key = ECDsa.Create();
        key.ImportFromPem(publicKeyPem);
        var spki = AdminKeys.ParsePublicKey(Convert.ToBase64String(key.ExportSubjectPublicKeyInfo()));
        var keyId = AdminKeys.ComputeKeyId(spki);
        if (State.Admins.Any(a => a.Keys.Any(k => k.KeyId == keyId)))
            throw new InvalidOperationException($"La clé {keyId} est déjà enregistrée.");
        var now = DateTimeOffset.UtcNow;
        var admin = new StoredAdmin
        {
            Id = Guid.NewGuid(), DisplayName = name, Role = "owner", Status = "active", CreatedAt = now,
            Keys = [new StoredKey { KeyId = keyId, Label = keyLabel, Status = "active", PublicKey = Convert.ToBase64String(spki), AddedAt = now }],
        };
        State.Admins.Add(admin);
        Audit("cli.add_owner", "ok", null, null, null, admin.DisplayName, keyId);
        return admin;
    }

    /// <summary>Copie l'exécutable dans launcher/ et écrit update.json, enveloppe signée par la clé racine.</summary>
    public static void PublishLauncher(string wwwDir, string file, string version, string product, ECDsa root)
    {
        var name = Path.GetFileName(file);
        var bytes = File.ReadAllBytes(file);
        Files.WriteAtomic(Path.Combine(wwwDir, "launcher", name), bytes);
        var payload = JsonSerializer.SerializeToUtf8Bytes(new
        {
            format = 1, product, version, file = name, size = bytes.LongLength, sha256 = Files.Sha256(bytes),
            publishedAt = DateTimeOffset.UtcNow, notes = Array.Empty<string>(), changelog = Array.Empty<object>(),
        });
        var envelope = new
        {
            format = 1, algorithm = "ECDSA-P256-SHA256", keyId = AdminKeys.ComputeKeyId(root.ExportSubjectPublicKeyInfo()),
            payload = Convert.ToBase64String(payload), signature = Convert.ToBase64String(AdminKeys.Sign(root, payload)),
        };
        Files.WriteAtomic(Path.Combine(wwwDir, "launcher", "update.json"),
            JsonSerializer.Serialize(envelope, new JsonSerializerOptions { WriteIndented = true }));
    }
}
