/*
 * Shared test helpers. StaticServer serves bytes from its Files dictionary over HttpListener on a
 * free loopback port, records each request, and answers an open-ended Range header with a 206
 * reply. TestKeys holds a fresh root key and content signer, builds keyrings signed by the root,
 * signs content messages through ContentSigning, and creates unique temporary folders.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using GameLauncher.Contracts.Security;
using GameLauncher.Contracts.Signing;

namespace GameLauncher.Core.Tests;

/// <summary>Petit serveur de fichiers en mémoire sur 127.0.0.1, avec reprise « Range: bytes=N- ».</summary>
public sealed class StaticServer : IDisposable
{
    private readonly HttpListener _listener = new();

    public StaticServer()
    {
        // Binding a TcpListener to port 0 lets the operating system pick a free port, which is
        // read back and released before HttpListener takes it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        BaseUri = new Uri($"http://127.0.0.1:{port}/");
        _listener.Prefixes.Add(BaseUri.ToString());
        _listener.Start();
        // The accept loop runs in the background, so the constructor returns as soon as the
        // listener has started.
        _ = Task.Run(LoopAsync);
    }

    public Uri BaseUri { get; }
    /// <summary>
    /// Tests fill this dictionary while request tasks on other threads read it, so it uses a
    /// concurrent collection.
    /// </summary>
    public ConcurrentDictionary<string, byte[]> Files { get; } = new();
    /// <summary>Requêtes reçues : chemin, suivi de « @N » pour une reprise à l'octet N.</summary>
    public ConcurrentQueue<string> Requests { get; } = new();

    public Uri Url(string path) => new(BaseUri, path);

    private async Task LoopAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            // GetContextAsync throws once Dispose closes the listener, and that exception ends the
            // loop.
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) { return; }
            // Each request is served on its own task, so a long response does not hold up
            // accepting the next one.
            _ = Task.Run(() => Serve(context));
        }
    }

    private void Serve(HttpListenerContext context)
    {
        var response = context.Response;
        try
        {
            var path = context.Request.Url!.AbsolutePath.TrimStart('/');
            var range = context.Request.Headers["Range"];
            // range[6..^1] strips the leading bytes= and the trailing dash, so bytes=100000- is
            // logged as path@100000. Only this open-ended form is handled.
            Requests.Enqueue(range is null ? path : $"{path}@{range[6..^1]}");
            if (!Files.TryGetValue(path, out var data))
            {
                response.StatusCode = 404;
                return;
            }
            // A range that does not parse as a number falls back to 0, which sends the whole file
            // with the default status.
            var from = range is not null && long.TryParse(range[6..^1], out var start) ? start : 0;
            if (from > 0)
            {
                response.StatusCode = 206;
                response.AddHeader("Content-Range", $"bytes {from}-{data.Length - 1}/{data.Length}");
            }
            // Example: a 300000-byte file resumed at 100000 sends 200000 bytes with Content-Range
            // bytes 100000-299999/300000.
            response.ContentLength64 = data.Length - from;
            response.OutputStream.Write(data, (int)from, (int)(data.Length - from));
        }
        catch (Exception)
        {
        }
        finally
        {
            // Errors while serving are swallowed and Close is guarded too, so one failed request
            // cannot stop the server.
            try { response.Close(); } catch (Exception) { }
        }
    }

    public void Dispose() => _listener.Close();
}

/// <summary>Clé racine de test, clé de signature du contenu, trousseaux et signatures.</summary>
public static class TestKeys
{
    public static readonly ECDsa Root = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    public static readonly ECDsa Signer = ECDsa.Create(ECCurve.NamedCurves.nistP256);

    /// <summary>
    /// The key id is computed from the root's public key, so services given RootKeys can match
    /// keyrings signed by Root.
    /// </summary>
    public static IReadOnlyList<(string KeyId, byte[] PublicKey)> RootKeys { get; } =
        new[] { (AdminKeys.ComputeKeyId(Root.ExportSubjectPublicKeyInfo()), Root.ExportSubjectPublicKeyInfo()) };

    /// <summary>Trousseau signé par <paramref name="root"/> (la racine de test par défaut), tous types de contenu.</summary>
    public static byte[] SignedKeyring(long sequence, ECDsa key, ECDsa? root = null)
    {
        var spki = key.ExportSubjectPublicKeyInfo();
        var keyring = new KeyringDocument
        {
            Sequence = sequence,
            IssuedAt = DateTimeOffset.UtcNow,
            Keys =
            {
                new KeyringKey
                {
                    KeyId = AdminKeys.ComputeKeyId(spki),
                    PublicKey = Convert.ToBase64String(spki),
                    Name = "Éditeur de test",
                    Scopes = new[] { "manifest", "catalog", "maintenance" }.Select(ContentKinds.ScopeOf).Distinct().ToList(),
                },
            },
        };
        // The keyring is signed with root when one is given, otherwise with the test Root.
        return System.Text.Encoding.UTF8.GetBytes(Keyring.Serialize(Keyring.Sign(keyring, root ?? Root)));
    }

    public static ContentSignature Sign(string kind, string id, string digest, ECDsa? key = null, DateTimeOffset? at = null)
    {
        key ??= Signer;
        var keyId = AdminKeys.ComputeKeyId(key.ExportSubjectPublicKeyInfo());
        // The same truncated time goes into both the signed message and the returned SignedAt, so
        // a verifier that rebuilds the message gets the same input.
        var signedAt = ContentSigning.Truncate(at ?? DateTimeOffset.UtcNow);
        var message = ContentSigning.Message(kind, id, signedAt, keyId, digest);
        return new ContentSignature { KeyId = keyId, SignedAt = signedAt, Value = Convert.ToBase64String(AdminKeys.Sign(key, message)) };
    }

    public static string TempDirectory()
    {
        // Eight hex characters from a new GUID keep each test's folder apart; nothing here deletes
        // the folders.
        var path = Path.Combine(Path.GetTempPath(), "gl-core-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(path);
        return path;
    }
}
