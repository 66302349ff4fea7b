/*
 * Provides the in-process HTTP server the tests run against and the data they feed it. StartAsync
 * builds the server on a free loopback port, with its data under a fresh temp folder, and
 * DisposeAsync stops it and deletes that folder. TestData loads the root test key and builds a
 * valid PNG by hand, chunk CRCs included. It also lays out a release folder with a zip, per-file
 * objects and a manifest.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using LauncherApiServer;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;

namespace GameLauncher.Server.Tests;

/// <summary>Le stand-in du serveur, démarré dans le processus sur 127.0.0.1 avec un port libre.</summary>
public sealed class StandIn : IAsyncDisposable
{
    private readonly WebApplication _app;

    /// <summary>
    /// Instances only come from StartAsync, after the app has started, so Server.Origin already
    /// carries the bound port.
    /// </summary>
    private StandIn(WebApplication app, string root)
    {
        _app = app;
        Root = root;
        Server = app.Services.GetRequiredService<LauncherApiServer.Server>();
        ApiUrl = new Uri(Server.Origin + "/api/");
    }

    public string Root { get; }
    public LauncherApiServer.Server Server { get; }
    public Uri ApiUrl { get; }
    /// <summary>
    /// Builds a URL on the server origin: Public("catalog/catalog.json") gives
    /// Origin/catalog/catalog.json.
    /// </summary>
    public Uri Public(string path) => new(Server.Origin + "/" + path);

    public static async Task<StandIn> StartAsync(bool requireSignatures = false)
    {
        var root = Directory.CreateTempSubdirectory("gl-standin-").FullName;
        // Port 0 lets the OS choose a port. Server data goes to root/server, and only the test
        // game id is configured.
        var app = LauncherApiServer.Server.Build(new ServerOptions
        {
            Urls = "http://127.0.0.1:0", DataDir = Path.Combine(root, "server"), Games = [TestData.GameId],
            RequireSignatures = requireSignatures,
        });
        await app.StartAsync();
        return new StandIn(app, root);
    }

    public async ValueTask DisposeAsync()
    {
        await _app.StopAsync();
        await _app.DisposeAsync();
        // An IOException while deleting the folder is ignored, so teardown cannot fail a test.
        try { Directory.Delete(Root, recursive: true); } catch (IOException) { }
    }
}

public static class TestData
{
    public const string GameId = "MonJeu";

    /// <summary>La clé racine de test (stubs/keys), copiée à côté des tests par le projet du stand-in.</summary>
    public static ECDsa RootKey()
    {
        // The caller owns the returned key and disposes it.
        var key = ECDsa.Create();
        key.ImportFromPem(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "keys", "update-signing.key")));
        return key;
    }

    /// <summary>PNG RVB 8 bits valide (sommes de contrôle comprises).</summary>
    public static byte[] Png(int width, int height, byte shade = 90)
    {
        var raw = new MemoryStream();
        // Each scanline is filter byte 0 followed by width pixels of three bytes: shade, x and y,
        // each cast to a byte. A 40 by 30 image thus has 30 rows of 121 bytes.
        for (var y = 0; y < height; y++)
        {
            raw.WriteByte(0);
            for (var x = 0; x < width; x++) { raw.WriteByte(shade); raw.WriteByte((byte)x); raw.WriteByte((byte)y); }
        }
        var idat = new MemoryStream();
        // The using block closes the compressor, so the zlib stream is complete before
        // idat.ToArray reads it.
        using (var z = new ZLibStream(idat, CompressionLevel.Fastest, leaveOpen: true)) raw.WriteTo(z);
        var header = new byte[13];
        BinaryPrimitives.WriteInt32BigEndian(header, width);
        BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), height);
        // IHDR holds width and height big-endian, bit depth 8 and color type 2, which is RGB; the
        // last three bytes stay 0 for compression, filter and interlace.
        header[8] = 8; header[9] = 2;
        var png = new MemoryStream();
        // The standard eight-byte PNG signature comes first.
        png.Write([0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A]);
        Chunk(png, "IHDR", header);
        Chunk(png, "IDAT", idat.ToArray());
        Chunk(png, "IEND", []);
        return png.ToArray();
    }

    private static void Chunk(Stream png, string type, byte[] body)
    {
        // A chunk is a 4-byte length, a 4-byte type, the body and a 4-byte CRC, hence 12 extra
        // bytes; IEND has an empty body and is 12 bytes.
        var bytes = new byte[12 + body.Length];
        BinaryPrimitives.WriteInt32BigEndian(bytes, body.Length);
        Encoding.ASCII.GetBytes(type).CopyTo(bytes, 4);
        body.CopyTo(bytes, 8);
        // The CRC covers the type and the body but not the length.
        BinaryPrimitives.WriteUInt32BigEndian(bytes.AsSpan(8 + body.Length), Crc32(bytes.AsSpan(4, 4 + body.Length)));
        png.Write(bytes);
    }

    private static uint Crc32(ReadOnlySpan<byte> data)
    {
        var crc = 0xFFFFFFFFu;
        foreach (var b in data)
        {
            crc ^= b;
            // Bitwise CRC-32 with the reflected polynomial PNG uses. It starts from all ones and
            // is inverted at the end.
            for (var k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320u ^ (crc >> 1) : crc >> 1;
        }
        return ~crc;
    }

    /// <summary>
    /// Lowercase hex SHA-256, used both for object paths and for the manifest hashes.
    /// </summary>
    public static string Sha(byte[] data) => Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();

    /// <summary>Dossier de publication comme en produit ManifestBuilder : manifest.json, archive .zip et objects/aa/sha.bin.</summary>
    public static string Release(string folder, string version, IReadOnlyDictionary<string, byte[]> files, string notes)
    {
        Directory.CreateDirectory(folder);
        var zipPath = Path.Combine(folder, $"{GameId}-{version}.zip");
        using (var zip = ZipFile.Open(zipPath, ZipArchiveMode.Create))
            foreach (var (path, content) in files)
            {
                using var entry = zip.CreateEntry(path).Open();
                entry.Write(content);
                var sha = Sha(content);
                // Objects are stored by content hash under a folder named by its first two hex
                // characters, for example objects/ab/abcd….bin.
                var obj = Path.Combine(folder, "objects", sha[..2], sha + ".bin");
                Directory.CreateDirectory(Path.GetDirectoryName(obj)!);
                File.WriteAllBytes(obj, content);
            }
        // The zip is read back only after its using block has closed it, so the size and hash
        // describe the finished archive.
        var archive = File.ReadAllBytes(zipPath);
        var manifest = new
        {
            formatVersion = 1, gameId = GameId, version, executable = files.Keys.First(), releaseDate = DateTimeOffset.UtcNow,
            archive = new { url = Path.GetFileName(zipPath), size = archive.LongLength, sha256 = Sha(archive) },
            objectsBaseUrl = "objects/",
            files = files.Select(f => new { path = f.Key, size = f.Value.LongLength, sha256 = Sha(f.Value) }),
            changelog = new[] { new { version, date = DateTimeOffset.UtcNow, title = notes, changes = new[] { notes } } },
        };
        var manifestPath = Path.Combine(folder, "manifest.json");
        File.WriteAllText(manifestPath, JsonSerializer.Serialize(manifest, new JsonSerializerOptions { WriteIndented = true }));
        return manifestPath;
    }
}
