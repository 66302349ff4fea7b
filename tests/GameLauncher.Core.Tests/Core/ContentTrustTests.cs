using System.Security.Cryptography;
using GameLauncher.Contracts.Signing;
using GameLauncher.Core.Models;
using GameLauncher.Core.Services;
using GameLauncher.Core.Trust;

namespace GameLauncher.Core.Tests;

public class ContentTrustTests
{
    private static readonly ECDsa OtherKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);

    private static GameManifest Manifest(string version, ECDsa? key = null, DateTimeOffset? signedAt = null)
    {
        var manifest = new GameManifest
        {
            GameId = "monjeu",
            Version = version,
            Executable = "Jeu.exe",
            Archive = new ArchiveInfo { Url = "jeu.zip", Size = 3, Sha256 = new string('a', 64) },
            Files = { new ManifestFile { Path = "Jeu.exe", Size = 3, Sha256 = new string('b', 64) } },
        };
        manifest.Signature = TestKeys.Sign("manifest", "monjeu",
            ContentSigning.ManifestDigest(manifest.ToSignedContent()), key, signedAt);
        return manifest;
    }

    private static ContentTrustService Trust(StaticServer server, string dir, ContentSigningMode mode = ContentSigningMode.Require)
        => new(new HttpDownloader().GetBytesAsync, dir, server.Url("keyring.json"), TestKeys.RootKeys, mode);

    [Fact]
    public async Task ManifestSignedByKeyringKeyIsAccepted()
    {
        using var server = new StaticServer();
        var dir = TestKeys.TempDirectory();
        server.Files["keyring.json"] = TestKeys.SignedKeyring(1, TestKeys.Signer);
        var trust = Trust(server, dir);

        await trust.VerifyManifestAsync(Manifest("1.0"), "monjeu");

        Assert.Equal(1, trust.CachedKeyring!.Sequence);
        Assert.True(File.Exists(trust.StatePath));
    }

    public static TheoryData<string> Refusals => new() { "modifié", "clé inconnue", "racine étrangère", "retour en arrière" };

    [Theory]
    [MemberData(nameof(Refusals))]
    public async Task RequireModeRefusesUnverifiedManifest(string problem)
    {
        using var server = new StaticServer();
        var dir = TestKeys.TempDirectory();
        var foreignRoot = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        server.Files["keyring.json"] = TestKeys.SignedKeyring(1, TestKeys.Signer, problem == "racine étrangère" ? foreignRoot : null);
        var manifest = Manifest("1.0", problem == "clé inconnue" ? OtherKey : null);
        if (problem == "modifié") manifest.Files[0].Size = 4;
        if (problem == "retour en arrière")
        {
            await Trust(server, dir).VerifyManifestAsync(manifest, "monjeu");
            manifest = Manifest("0.9", signedAt: DateTimeOffset.UtcNow.AddHours(-1));
        }

        await Assert.ThrowsAsync<ContentSecurityException>(() => Trust(server, dir).VerifyManifestAsync(manifest, "monjeu"));
        // En mode « warn », le même contenu passe (avertissement journalisé).
        await Trust(server, TestKeys.TempDirectory(), ContentSigningMode.Warn).VerifyManifestAsync(manifest, "monjeu");
    }

    [Fact]
    public async Task OlderKeyringDoesNotReplaceCachedOne()
    {
        using var server = new StaticServer();
        var dir = TestKeys.TempDirectory();
        server.Files["keyring.json"] = TestKeys.SignedKeyring(2, TestKeys.Signer);
        await Trust(server, dir).GetKeyringAsync();

        // Un trousseau plus ancien, pourtant bien signé, qui autoriserait une autre clé.
        server.Files["keyring.json"] = TestKeys.SignedKeyring(1, OtherKey);
        var trust = Trust(server, dir);

        Assert.Equal(2, (await trust.GetKeyringAsync())!.Sequence);
        await Assert.ThrowsAsync<ContentSecurityException>(() => trust.VerifyManifestAsync(Manifest("1.0", OtherKey), "monjeu"));
    }
}
