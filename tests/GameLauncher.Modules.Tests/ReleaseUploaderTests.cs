/*
 * Writes a small release folder on disk and checks that ReleaseUploader.Inspect accepts it when
 * complete. It also checks that Inspect rejects the folder once an object file is missing, once
 * the archive no longer has the manifest's size, or when another game id is requested.
 * WriteRelease builds the manifest, the archive and the content-addressed object files from the
 * same Sha helper, so hashes in the manifest and on disk agree. Each test instance owns a TempDir
 * that is deleted in Dispose, so every test starts from an empty folder.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using GameLauncher.Contracts.Publishing;
using GameLauncher.Modules.Admin.Publishing;

namespace GameLauncher.Modules.Tests;

public sealed class ReleaseUploaderTests : IDisposable
{
    private readonly TempDir _dir = new();

    public void Dispose() => _dir.Dispose();

    /// <summary>
    /// Lowercase hex SHA-256, the form used both for the manifest's sha256 fields and as input to
    /// ManifestCheck.ObjectPath.
    /// </summary>
    private static string Sha(byte[] data) => Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();

    /// <summary>Dossier de publication tel que ManifestBuilder le produit : manifest, archive et objects/.</summary>
    private string WriteRelease()
    {
        // Two files with different contents give two distinct object hashes, which is why the
        // accepting test expects exactly 2 objects.
        var files = new Dictionary<string, byte[]>
        {
            ["game.exe"] = Encoding.ASCII.GetBytes("MZ exécutable du jeu"),
            ["data/niveau1.dat"] = Encoding.ASCII.GetBytes("données du niveau 1"),
        };
        // Each content is stored at the relative path ObjectPath derives from its hash, and that
        // path's parent directories are created first.
        foreach (var content in files.Values)
        {
            var path = Path.Combine(_dir.Path, ManifestCheck.ObjectPath(Sha(content)));
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllBytes(path, content);
        }
        // The archive only needs a known length and hash; the truncation case later rewrites it
        // shorter to break the size check.
        var archive = Encoding.ASCII.GetBytes("PK archive complète");
        File.WriteAllBytes(_dir.File("demo-1.0.0.zip"), archive);
        // Relative archive url and objectsBaseUrl: the accepting test expects the archive path to
        // resolve next to manifest.json.
        var manifest = new
        {
            formatVersion = 1,
            gameId = "demo",
            version = "1.0.0",
            executable = "game.exe",
            archive = new { url = "demo-1.0.0.zip", size = archive.Length, sha256 = Sha(archive) },
            objectsBaseUrl = "objects/",
            files = files.Select(f => new { path = f.Key, size = f.Value.Length, sha256 = Sha(f.Value) }),
        };
        var manifestPath = _dir.File("manifest.json");
        File.WriteAllText(manifestPath, JsonSerializer.Serialize(manifest));
        return manifestPath;
    }

    [Fact]
    public void Un_dossier_de_publication_complet_est_accepte()
    {
        // The id is asked for as "DEMO" while the manifest says "demo", so acceptance also shows
        // the game id comparison ignores case.
        var release = ReleaseUploader.Inspect(WriteRelease(), "DEMO");

        Assert.Equal("1.0.0", release.Summary.Version);
        Assert.Equal(2, release.Summary.Objects.Count);
        // Every object hash listed in the summary must map through ObjectFile to a file that
        // exists on disk.
        Assert.All(release.Summary.Objects.Keys, sha => Assert.True(File.Exists(release.ObjectFile(sha))));
        Assert.Equal(_dir.File("demo-1.0.0.zip"), release.ArchivePath);
        // The reported digest must be the hash of the manifest bytes exactly as written.
        Assert.Equal(Sha(File.ReadAllBytes(release.ManifestPath)), release.ManifestSha256);
    }

    /// <summary>
    /// Each case starts from a valid folder, introduces one defect, and expects a fragment of the
    /// exception message.
    /// </summary>
    [Theory]
    [InlineData("objet absent", "absent.")]
    [InlineData("archive tronquée", "taille différente de celle du manifest")]
    [InlineData("autre jeu", "pas de « autre »")]
    public void Un_dossier_incomplet_ou_d_un_autre_jeu_est_refuse(string defect, string expected)
    {
        var manifestPath = WriteRelease();
        var gameId = "demo";
        switch (defect)
        {
            case "objet absent":
                // Removes the first .bin file found under objects, so one hash listed in the
                // manifest has no file.
                File.Delete(Directory.GetFiles(_dir.File("objects"), "*.bin", SearchOption.AllDirectories)[0]);
                break;
            case "archive tronquée":
                // The archive still exists, but at two bytes its size no longer matches the
                // manifest's size field.
                File.WriteAllText(_dir.File("demo-1.0.0.zip"), "PK");
                break;
            default:
                // The folder stays valid; only the requested game id differs, and the message is
                // expected to name it.
                gameId = "autre";
                break;
        }

        var error = Assert.Throws<ReleaseCheckException>(() => ReleaseUploader.Inspect(manifestPath, gameId));
        Assert.Contains(expected, error.Message);
    }
}
