using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Cabinet.Tests;

/// <summary>The launcher reads its game files relative to the current directory: tests that touch it run one at a time.</summary>
[CollectionDefinition("GameRoot", DisableParallelization = true)]
public sealed class GameRootCollection
{
}

/// <summary>An empty temporary game root made the current directory for the test's lifetime.</summary>
public sealed class TempGameRoot : IDisposable
{
    private readonly string _previous = Environment.CurrentDirectory;

    public TempGameRoot()
    {
        Path = Directory.CreateTempSubdirectory("cabinet-").FullName;
        Environment.CurrentDirectory = Path;
    }

    public string Path { get; }

    public void Dispose()
    {
        Environment.CurrentDirectory = _previous;
        Directory.Delete(Path, recursive: true);
    }
}

/// <summary>A small HTTP server on 127.0.0.1 answering each request with the handler.</summary>
public sealed class LoopbackServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly Func<HttpListenerRequest, (int Status, string Body)> _handler;

    public LoopbackServer(Func<HttpListenerRequest, (int Status, string Body)> handler)
    {
        _handler = handler;
        Port = FreePort();
        _listener.Prefixes.Add($"http://127.0.0.1:{Port}/");
        _listener.Start();
        _ = Task.Run(LoopAsync);
    }

    public int Port { get; }

    public string BaseUrl => $"http://127.0.0.1:{Port}/";

    public List<string> RequestBodies { get; } = new();

    public static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    private async Task LoopAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception) when (!_listener.IsListening)
            {
                return;
            }

            using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                lock (RequestBodies)
                    RequestBodies.Add(reader.ReadToEnd());

            var (status, body) = _handler(context.Request);
            var bytes = Encoding.UTF8.GetBytes(body);
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            context.Response.ContentLength64 = bytes.Length;
            await context.Response.OutputStream.WriteAsync(bytes);
            context.Response.Close();
        }
    }

    public void Dispose() => _listener.Close();
}
