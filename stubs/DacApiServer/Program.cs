// STAND-IN — this is NOT the production DAC API server of the cabinet launcher: it is a minimal
// replacement, written to run and test the cabinet launcher (GameLauncher/Cabinet) on 127.0.0.1.
// It serves only the routes the launcher calls (DACApiService, UpdateService), under /DACLauncher/,
// from its data folder, read again on each request:
//   server.json          ChinaHost announced by init; wrong passwords allowed before a 5-minute lockout
//   accounts.json        accounts: password, state (active / banned), machine serials, card codes
//   versions/<v>/ICF1    the game versions announced by init, keyed by the MD5 of their ICF1
//   launcher/<v>.zip     launcher update packages: the highest version is announced and served
// Failed tries and lockouts are kept in memory.
//
//   dotnet run --project stubs/DacApiServer -- [--urls http://127.0.0.1:5090] [--data stubs/DacApiServer/data]
using System.Security.Cryptography;
using System.Text.Json;

namespace DacApiServer;

public sealed class ServerOptions
{
    public string Urls = "http://127.0.0.1:5090";
    public string DataDir = "data";
}

public sealed record Settings(string? ChinaHost, int Tries = 5);

public sealed record StoredAccount(string Account, string Password, string State, List<string> MachineSerials, List<string> CardAccessCodes);

public sealed record LoginRequest(string? Account, string? Password);

public sealed class Server(string dataDir)
{
    public const string BasePath = "/DACLauncher/";
    static readonly TimeSpan Lockout = TimeSpan.FromMinutes(5);
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    readonly Dictionary<string, (int Failures, DateTimeOffset LockedUntil)> _tries = new();

    T? Read<T>(string name)
    {
        var path = Path.Combine(dataDir, name);
        return File.Exists(path) ? JsonSerializer.Deserialize<T>(File.ReadAllText(path), Json) : default;
    }

    /// <summary>app.ChinaHost, the newest launcher package and its address, game.versions by ICF1 MD5.</summary>
    public object Init(HttpRequest request)
    {
        var app = new Dictionary<string, string?> { ["ChinaHost"] = Read<Settings>("server.json")?.ChinaHost };
        if (NewestPackage() is { } package)
        {
            app["LauncherVersion"] = Path.GetFileNameWithoutExtension(package);
            app["LauncherUrl"] = $"{request.Scheme}://{request.Host}{BasePath}launcher/{Uri.EscapeDataString(package)}";
        }

        var versions = new Dictionary<string, string>();
        var versionsDir = Path.Combine(dataDir, "versions");
        foreach (var dir in Directory.Exists(versionsDir) ? Directory.GetDirectories(versionsDir) : [])
        {
            var icf = Path.Combine(dir, "ICF1");
            if (File.Exists(icf))
                versions[Convert.ToHexString(MD5.HashData(File.ReadAllBytes(icf))).ToLowerInvariant()] = Path.GetFileName(dir);
        }
        return new { app, game = new { versions } };
    }

    /// <summary>File name of the launcher package with the highest version number, if any.</summary>
    string? NewestPackage()
    {
        var dir = Path.Combine(dataDir, "launcher");
        return (Directory.Exists(dir) ? Directory.GetFiles(dir, "*.zip") : [])
            .Select(Path.GetFileName)
            .Where(name => Version.TryParse(Path.GetFileNameWithoutExtension(name), out _))
            .OrderByDescending(name => Version.Parse(Path.GetFileNameWithoutExtension(name)!))
            .FirstOrDefault();
    }

    /// <summary>
    /// Unknown account or wrong password: auth_failed (with the tries left for a known account); the
    /// last allowed wrong password locks the account out (banned) for 5 minutes; a banned account:
    /// auth_banned; otherwise success with the account's machine serials and card codes.
    /// </summary>
    public IResult Login(LoginRequest body)
    {
        if (string.IsNullOrEmpty(body.Account) || string.IsNullOrEmpty(body.Password))
            return Results.Json(new { status = "error" }, statusCode: 400);
        var account = Read<List<StoredAccount>>("accounts.json")?.FirstOrDefault(a => a.Account == body.Account);
        if (account == null)
            return Results.Json(new { status = "auth_failed" }, statusCode: 401);

        lock (_tries)
        {
            var (failures, lockedUntil) = _tries.GetValueOrDefault(account.Account);
            if (lockedUntil > DateTimeOffset.UtcNow)
                return Results.Json(new { status = "banned" }, statusCode: 429);
            if (account.Password != body.Password)
            {
                var tries = Read<Settings>("server.json")?.Tries ?? 5;
                if (++failures >= tries)
                {
                    _tries[account.Account] = (0, DateTimeOffset.UtcNow + Lockout);
                    return Results.Json(new { status = "banned" }, statusCode: 429);
                }
                _tries[account.Account] = (failures, default);
                return Results.Json(new { status = "auth_failed", remaining = tries - failures }, statusCode: 401);
            }
            _tries.Remove(account.Account);
        }

        if (account.State == "banned")
            return Results.Json(new { status = "auth_banned" }, statusCode: 403);
        return Results.Json(new { status = "success", machineSerials = account.MachineSerials, cardAccessCodes = account.CardAccessCodes });
    }

    public IResult Package(string file)
    {
        var path = Path.GetFullPath(Path.Combine(dataDir, "launcher", Path.GetFileName(file)));
        return File.Exists(path) ? Results.File(path, "application/zip") : Results.NotFound();
    }

    public static WebApplication Build(ServerOptions options)
    {
        var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions { Args = [] });
        builder.WebHost.UseUrls(options.Urls);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var server = new Server(Path.GetFullPath(options.DataDir));
        var app = builder.Build();
        app.MapGet(BasePath + "init", (HttpRequest request) => Results.Json(server.Init(request)));
        app.MapPost(BasePath + "login", (LoginRequest body) => server.Login(body));
        app.MapGet(BasePath + "launcher/{file}", (string file) => server.Package(file));
        return app;
    }

    public static int Main(string[] args)
    {
        var options = new ServerOptions();
        for (var i = 0; i < args.Length; i += 2)
        {
            switch (i + 1 < args.Length ? args[i] : null)
            {
                case "--urls": options.Urls = args[i + 1]; break;
                case "--data": options.DataDir = args[i + 1]; break;
                default:
                    Console.Error.WriteLine("Usage: DacApiServer [--urls http://127.0.0.1:5090] [--data DIR]");
                    return 2;
            }
        }

        var app = Build(options);
        app.Start();
        Console.WriteLine($"DAC API stand-in: DacApi:BaseUrl = {app.Urls.First()}{BasePath} (data: {Path.GetFullPath(options.DataDir)})");
        app.WaitForShutdown();
        return 0;
    }
}
