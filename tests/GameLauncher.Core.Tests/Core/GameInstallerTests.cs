using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using GameLauncher.Core.Models;
using GameLauncher.Core.Services;
using GameLauncher.Core.Utils;

namespace GameLauncher.Core.Tests;

public class GameInstallerTests : IDisposable
{
    private static readonly byte[] Big = RandomBytes(150_000);

    private static readonly Dictionary<string, byte[]> V1 = new()
    {
        ["Jeu.exe"] = Encoding.UTF8.GetBytes("exe-1"),
        ["data/a.bin"] = Big,
        ["data/b.txt"] = Encoding.UTF8.GetBytes("texte 1"),
        ["data/vieux.txt"] = Encoding.UTF8.GetBytes("obsolète"),
    };

    private static readonly Dictionary<string, byte[]> V2 = new()
    {
        ["Jeu.exe"] = Encoding.UTF8.GetBytes("exe-1"),
        ["data/a.bin"] = Big,
        ["data/b.txt"] = Encoding.UTF8.GetBytes("texte 2"),
        ["data/c1.txt"] = Encoding.UTF8.GetBytes("nouveau"),
        ["data/c2.txt"] = Encoding.UTF8.GetBytes("nouveau"),
    };

    private readonly StaticServer _server = new();
    private readonly HttpDownloader _http = new();
    private readonly string _dir = Path.Combine(TestKeys.TempDirectory(), "Mon Jeu");

    private static byte[] RandomBytes(int count)
    {
        var bytes = new byte[count];
        new Random(1).NextBytes(bytes);
        return bytes;
    }

    private static string Sha(byte[] data) => Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();

    /// <summary>Publie une version (archive, objets, manifest) puis la relit comme le launcher.</summary>
    private async Task<GameManifest> PublishAsync(string version, Dictionary<string, byte[]> files,
        Action<ZipArchive>? extraEntries = null)
    {
        using var buffer = new MemoryStream();
        using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create, leaveOpen: true))
        {
            foreach (var (path, data) in files)
            {
                using var entry = zip.CreateEntry(path).Open();
                entry.Write(data);
            }
            extraEntries?.Invoke(zip);
        }
        var archive = buffer.ToArray();
        _server.Files[$"jeu/{version}.zip"] = archive;
        foreach (var data in files.Values)
            _server.Files["jeu/objects/" + GameManifest.GetObjectPath(Sha(data))] = data;

        var manifest = new GameManifest
        {
            GameId = "monjeu",
            Version = version,
            Executable = "Jeu.exe",
            Archive = new ArchiveInfo { Url = $"{version}.zip", Size = archive.Length, Sha256 = Sha(archive) },
            Files = files.Select(f => new ManifestFile { Path = f.Key, Size = f.Value.Length, Sha256 = Sha(f.Value) }).ToList(),
        };
        _server.Files["jeu/manifest.json"] = JsonSerializer.SerializeToUtf8Bytes(manifest, JsonDefaults.Options);
        return await new ManifestClient(_http, _server.Url("jeu/manifest.json"), null, "monjeu").FetchAsync(default);
    }

    public void Dispose() => _server.Dispose();

    private byte[] Local(string path) => File.ReadAllBytes(Path.Combine(_dir, path));

    private async Task<GameManifest> InstallV1Async()
    {
        var manifest = await PublishAsync("1.0", V1);
        await new GameInstaller(_http).InstallAsync(manifest, _dir, null, default);
        return manifest;
    }

    [Fact]
    public async Task InstallExtractsArchiveAndRecordsState()
    {
        var manifest = await InstallV1Async();

        foreach (var (path, data) in V1) Assert.Equal(data, Local(path));
        var state = InstallStateStore.Load(_dir)!;
        Assert.Equal("1.0", state.Version);
        Assert.Equal(4, state.Files.Count);
        Assert.True((await new GameInstaller(_http).VerifyAsync(manifest, _dir, state, true, null, default)).IsValid);
    }

    [Fact]
    public async Task UpdateDownloadsOnlyChangedObjectsOnce()
    {
        await InstallV1Async();
        var v2 = await PublishAsync("2.0", V2);
        _server.Requests.Clear();

        var state = await new GameInstaller(_http).UpdateAsync(v2, _dir, null, default);

        foreach (var (path, data) in V2) Assert.Equal(data, Local(path));
        Assert.False(File.Exists(Path.Combine(_dir, "data/vieux.txt")));
        Assert.Equal("2.0", state.Version);
        var expected = new[] { V2["data/b.txt"], V2["data/c1.txt"] }
            .Select(d => "jeu/objects/" + GameManifest.GetObjectPath(Sha(d))).OrderBy(p => p);
        Assert.Equal(expected, _server.Requests.OrderBy(p => p));
    }

    [Fact]
    public async Task RepairRestoresCorruptedAndMissingFiles()
    {
        var manifest = await InstallV1Async();
        File.WriteAllBytes(Path.Combine(_dir, "data/a.bin"), new byte[Big.Length]);
        File.Delete(Path.Combine(_dir, "data/b.txt"));
        var installer = new GameInstaller(_http);

        var before = await installer.VerifyAsync(manifest, _dir, InstallStateStore.Load(_dir)!, true, null, default);
        var state = await installer.RepairAsync(manifest, _dir, null, default);

        Assert.Equal(new[] { "data/b.txt", "data/a.bin" }, before.BadFiles.Select(f => f.Path));
        Assert.Equal(Big, Local("data/a.bin"));
        Assert.True((await installer.VerifyAsync(manifest, _dir, state, false, null, default)).IsValid);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task UninstallKeepsLauncherAndOnlyWipesPlayerFilesOnRequest(bool deleteEverything)
    {
        var manifest = await InstallV1Async();
        var launcher = Path.Combine(_dir, "GameLauncher.exe");
        File.WriteAllText(launcher, "launcher");
        Directory.CreateDirectory(Path.Combine(_dir, "saves"));
        File.WriteAllText(Path.Combine(_dir, "saves", "slot1.sav"), "partie");

        var result = await new GameInstaller(_http).UninstallAsync(_dir, manifest, deleteEverything, null, default,
            LauncherSelfFiles.Get(launcher));

        Assert.All(V1.Keys, path => Assert.False(File.Exists(Path.Combine(_dir, path))));
        Assert.True(File.Exists(launcher));
        Assert.Equal(1, result.LauncherFilesKept);
        Assert.Equal(!deleteEverything, File.Exists(Path.Combine(_dir, "saves", "slot1.sav")));
        Assert.Equal(deleteEverything ? 0 : 1, result.RemainingFiles);
    }

    [Fact]
    public async Task TamperedObjectIsNeverInstalled()
    {
        await InstallV1Async();
        var v2 = await PublishAsync("2.0", V2);
        // Même taille, autre contenu : l'empreinte ne correspond plus au manifest.
        _server.Files["jeu/objects/" + GameManifest.GetObjectPath(Sha(V2["data/b.txt"]))] = Encoding.UTF8.GetBytes("texte X");

        await Assert.ThrowsAsync<InvalidDataException>(() => new GameInstaller(_http).UpdateAsync(v2, _dir, null, default));

        Assert.Equal(V1["data/b.txt"], Local("data/b.txt"));
    }

    [Fact]
    public async Task ArchiveEntryOutsideGameFolderIsRefused()
    {
        var manifest = await PublishAsync("1.0", new() { ["Jeu.exe"] = V1["Jeu.exe"] },
            zip => zip.CreateEntry("../evade.txt").Open().Dispose());

        await Assert.ThrowsAsync<InvalidDataException>(() => new GameInstaller(_http).InstallAsync(manifest, _dir, null, default));

        Assert.False(File.Exists(Path.Combine(Path.GetDirectoryName(_dir)!, "evade.txt")));
    }

    [Theory]
    [InlineData("../evade.txt")]
    [InlineData("data/../../evade.txt")]
    [InlineData("/etc/evade.txt")]
    [InlineData("C:/evade.txt")]
    [InlineData("data//a.txt")]
    public void ManifestWithUnsafePathIsInvalid(string path)
    {
        var manifest = new GameManifest
        {
            Version = "1.0",
            Executable = "Jeu.exe",
            Archive = new ArchiveInfo { Url = "1.0.zip", Size = 1, Sha256 = new string('a', 64) },
            Files =
            {
                new ManifestFile { Path = "Jeu.exe", Size = 1, Sha256 = new string('b', 64) },
                new ManifestFile { Path = path, Size = 1, Sha256 = new string('c', 64) },
            },
        };

        Assert.Throws<InvalidDataException>(manifest.Validate);
    }
}
