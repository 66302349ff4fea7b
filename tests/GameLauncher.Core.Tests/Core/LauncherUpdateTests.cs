/*
 * Exercises LauncherUpdateClient against a local StaticServer. Publish writes a signed update.json
 * envelope and the release executable, and Client builds a client at version 1.0.0 that trusts
 * only UpdateKey. CheckAsync reads and verifies the release, and DownloadAsync then fetches and
 * checks the file. One test resumes a download from a partial file, and the other covers three
 * cases that must end in UpdateSecurityException.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using GameLauncher.Contracts.Changelog;
using GameLauncher.Core.Services;
using GameLauncher.Core.SelfUpdate;
using GameLauncher.Core.Utils;

namespace GameLauncher.Core.Tests;

public class LauncherUpdateTests
{
    private const string Product = "MonJeuLauncher";
    /// <summary>
    /// This is a shared static key, and Trusted holds only its public key, so an envelope signed
    /// with any other key fails the check.
    /// </summary>
    private static readonly ECDsa UpdateKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    private static readonly IReadOnlyList<UpdateSignature.TrustedKey> Trusted =
        UpdateSignature.ParsePublicKeys(UpdateKey.ExportSubjectPublicKeyInfoPem());

    /// <summary>
    /// Each test instance gets new random bytes, and the Sha256 in the published release is
    /// computed from them.
    /// </summary>
    private readonly byte[] _exe = RandomNumberGenerator.GetBytes(300_000);

    private static void Publish(StaticServer server, byte[] exe, ECDsa key, string product = Product)
    {
        var release = new LauncherRelease
        {
            Product = product,
            Version = "2.0.0",
            File = "GameLauncher-2.0.0.exe",
            Size = exe.Length,
            Sha256 = Convert.ToHexString(SHA256.HashData(exe)),
            PublishedAt = DateTimeOffset.UtcNow,
            Changelog = { new ChangelogEntry { Version = "2.0.0", Title = "Nouveautés", Changes = { "Démarrage plus rapide" } } },
        };
        // The release is serialized with the shared JSON options and wrapped by CreateEnvelope
        // with the given key; only that envelope is served as update.json.
        var payload = JsonSerializer.SerializeToUtf8Bytes(release, JsonDefaults.Options);
        server.Files["launcher/update.json"] = Encoding.UTF8.GetBytes(UpdateSignature.CreateEnvelope(payload, key));
        server.Files["launcher/GameLauncher-2.0.0.exe"] = exe;
    }

    private static LauncherUpdateClient Client(StaticServer server, string exePath)
        => new(new HttpDownloader(), server.Url("launcher/update.json"), Product, new Version(1, 0, 0), Trusted, exePath);

    [Fact]
    public async Task ChecksSignedReleaseAndResumesDownload()
    {
        using var server = new StaticServer();
        Publish(server, _exe, UpdateKey);
        var exePath = Path.Combine(TestKeys.TempDirectory(), "GameLauncher.exe");
        var client = Client(server, exePath);

        var check = await client.CheckAsync();
        Assert.True(check.IsAvailable);
        Assert.Equal("2.0.0", check.AvailableDisplay);
        Assert.Equal("Nouveautés", Assert.Single(check.Release!.GetChangelogSince(client.CurrentVersion)).Title);

        // Téléchargement interrompu lors d'un lancement précédent.
        File.WriteAllBytes(ExecutableSwapper.GetDownloadPath(exePath, check.Release.ParsedVersion), _exe[..100_000]);
        var staged = await client.DownloadAsync(check, null, default);

        Assert.Equal(_exe, File.ReadAllBytes(staged));
        // The server logs a resumed request as path@offset, so this entry shows the client asked
        // only for bytes from 100000 on, not the whole file.
        Assert.Contains("launcher/GameLauncher-2.0.0.exe@100000", server.Requests);
    }

    [Theory]
    [InlineData("clé inconnue")]
    [InlineData("autre produit")]
    [InlineData("exécutable modifié")]
    public async Task UnverifiedUpdateIsRefused(string problem)
    {
        using var server = new StaticServer();
        // For the unknown-key case, a fresh key absent from Trusted signs the envelope. For the
        // other-product case, the release names AutreLauncher instead of the client's
        // MonJeuLauncher.
        Publish(server, _exe, problem == "clé inconnue" ? ECDsa.Create(ECCurve.NamedCurves.nistP256) : UpdateKey,
            problem == "autre produit" ? "AutreLauncher" : Product);
        var exePath = Path.Combine(TestKeys.TempDirectory(), "GameLauncher.exe");
        var client = Client(server, exePath);

        // Key and product problems are already refused by CheckAsync, before any download starts.
        if (problem != "exécutable modifié")
        {
            await Assert.ThrowsAsync<UpdateSecurityException>(() => client.CheckAsync());
            return;
        }
        var check = await client.CheckAsync();
        // After a successful check, the executable is swapped for random bytes of the same length,
        // so only the SHA-256 comparison can catch it.
        server.Files["launcher/GameLauncher-2.0.0.exe"] = RandomNumberGenerator.GetBytes(_exe.Length);

        await Assert.ThrowsAsync<UpdateSecurityException>(() => client.DownloadAsync(check, null, default));
        // After the hash check fails, no staged download file may remain at the version's download
        // path.
        Assert.False(File.Exists(ExecutableSwapper.GetDownloadPath(exePath, check.Release!.ParsedVersion)));
    }
}
