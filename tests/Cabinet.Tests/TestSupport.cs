/*
 * Shared fixtures for the Cabinet tests. TempGameRoot moves the process's current directory into a
 * fresh temp folder and restores it on dispose, which is why tests that use it share the
 * non-parallel GameRoot collection. DacStandIn writes a data folder holding server settings, two
 * accounts, a 1.05 version with ICF1 and one launcher zip. It starts Server on a loopback port
 * chosen by the OS and builds a service provider whose DACApiService targets the server's base
 * path. Disposal releases the services, stops the server and deletes the data folder.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using DacApiServer;
using GameLauncher.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Cabinet.Tests;

/// <summary>The launcher reads its game files relative to the current directory: tests that touch it run one at a time.</summary>
[CollectionDefinition("GameRoot", DisableParallelization = true)]
public sealed class GameRootCollection
{
}

/// <summary>An empty temporary game root made the current directory for the test's lifetime.</summary>
public sealed class TempGameRoot : IDisposable
{
    /// <summary>
    /// This is captured as a field initializer, before the constructor changes the current
    /// directory, so Dispose can put the original back.
    /// </summary>
    private readonly string _previous = Environment.CurrentDirectory;

    public TempGameRoot()
    {
        Path = Directory.CreateTempSubdirectory("cabinet-").FullName;
        Environment.CurrentDirectory = Path;
    }

    public string Path { get; }

    public void Dispose()
    {
        // The directory is restored before the delete because on Windows a process's current
        // directory cannot be removed.
        Environment.CurrentDirectory = _previous;
        Directory.Delete(Path, recursive: true);
    }
}

/// <summary>
/// The DAC API stand-in (stubs/DacApiServer) on a free 127.0.0.1 port with a data folder of its own,
/// and the cabinet's services registered as App.cs registers them, DacApi:BaseUrl pointing at it.
/// </summary>
public sealed class DacStandIn : IAsyncDisposable
{
    public const string ChinaHost = "aime.test";
    public const string Icf1 = "icf data";
    /// <summary>
    /// 200,000 bytes made from i*7 cut to a byte, so the content is not uniform and a byte-exact
    /// comparison after extraction tells something.
    /// </summary>
    public static readonly byte[] PackageFile = Enumerable.Range(0, 200_000).Select(i => (byte)(i * 7)).ToArray();

    private readonly WebApplication _server;
    private readonly string _data;
    private readonly ServiceProvider _services;

    private DacStandIn(WebApplication server, string data)
    {
        _server = server;
        _data = data;
        // Urls is read after StartAsync, so it carries the port the OS bound for the :0 request;
        // the first address becomes the origin.
        Origin = server.Urls.First();
        _services = Services(Origin + Server.BasePath);
    }

    public string Origin { get; }

    public T Get<T>() where T : notnull => _services.GetRequiredService<T>();

    /// <summary>Accounts player/secret and banned/secret, 3 tries, game version 1.05, one launcher package.</summary>
    public static async Task<DacStandIn> StartAsync(string launcherVersion = "999.0")
    {
        var data = Directory.CreateTempSubdirectory("dacapi-").FullName;
        // In the $$ raw string, doubled braces interpolate ChinaHost while single braces stay
        // literal JSON.
        File.WriteAllText(Path.Combine(data, "server.json"), $$"""{ "chinaHost": "{{ChinaHost}}", "tries": 3 }""");
        File.WriteAllText(Path.Combine(data, "accounts.json"), """
            [ { "account": "player", "password": "secret", "state": "active", "machineSerials": ["A69E-01A8888"], "cardAccessCodes": ["11112222333344445555"] },
              { "account": "banned", "password": "secret", "state": "banned", "machineSerials": [], "cardAccessCodes": [] } ]
            """);
        Directory.CreateDirectory(Path.Combine(data, "versions", "1.05"));
        File.WriteAllText(Path.Combine(data, "versions", "1.05", "ICF1"), Icf1);
        Directory.CreateDirectory(Path.Combine(data, "launcher"));
        // The zip is named after launcherVersion; the update tests expect that name back as the
        // server version.
        using (var zip = ZipFile.Open(Path.Combine(data, "launcher", launcherVersion + ".zip"), ZipArchiveMode.Create))
        using (var entry = zip.CreateEntry("bin/GameLauncher.Cabinet.dll", CompressionLevel.NoCompression).Open())
            entry.Write(PackageFile);

        var server = Server.Build(new ServerOptions { Urls = "http://127.0.0.1:0", DataDir = data });
        await server.StartAsync();
        return new DacStandIn(server, data);
    }

    /// <summary>The registrations of App.cs that need no WPF.</summary>
    public static ServiceProvider Services(string baseUrl)
    {
        var configuration = new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string?> { ["DacApi:BaseUrl"] = baseUrl })
            .Build();
        var services = new ServiceCollection();
        services.AddSingleton<ConfigService>();
        // DefaultBaseUrl is used only if the key is absent, which cannot happen with the in-memory
        // collection above.
        services.AddSingleton(_ => new DACApiService(configuration["DacApi:BaseUrl"] ?? DACApiService.DefaultBaseUrl));
        services.AddSingleton<UpdateService>();
        return services.BuildServiceProvider();
    }

    public static string NoServerUrl() => $"http://127.0.0.1:{FreePort()}/";

    private static int FreePort()
    {
        // Binding port 0 and stopping right away yields a port with no listener, so connections
        // there get refused; another process could still claim it in between.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    public async ValueTask DisposeAsync()
    {
        // The service provider is disposed before the server stops and its data folder is deleted.
        await _services.DisposeAsync();
        await _server.StopAsync();
        await _server.DisposeAsync();
        Directory.Delete(_data, recursive: true);
    }
}
