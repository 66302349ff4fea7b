using System.Text.Json;
using GameLauncher.Contracts;
using GameLauncher.Contracts.Catalog;
using GameLauncher.Contracts.Signing;
using GameLauncher.Core.Catalog;
using GameLauncher.Core.Services;
using GameLauncher.Core.Trust;

namespace GameLauncher.Core.Tests;

public class CatalogServiceTests
{
    private static CatalogDocument Catalog(string name) => new()
    {
        Revision = 4,
        Launcher = new CatalogLauncher { DefaultGame = "monjeu" },
        Games = { ["monjeu"] = new CatalogGame { GameName = name, Tagline = "Un jeu de test" } },
    };

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task FetchVerifiesSignatureBeforeCaching(bool tampered)
    {
        using var server = new StaticServer();
        var dir = TestKeys.TempDirectory();
        var signed = Catalog("Mon Jeu");
        signed = signed with { Signature = TestKeys.Sign("catalog", "catalog", ContentSigning.CatalogDigest(signed)) };
        // Contenu modifié après la signature.
        var served = tampered ? signed with { Games = Catalog("Autre Jeu").Games } : signed;
        server.Files["keyring.json"] = TestKeys.SignedKeyring(1, TestKeys.Signer);
        server.Files["catalog.json"] = JsonSerializer.SerializeToUtf8Bytes(served, ApiJson.Options);

        var http = new HttpDownloader();
        var trust = new ContentTrustService(http.GetBytesAsync, dir, server.Url("keyring.json"), TestKeys.RootKeys,
            ContentSigningMode.Require);
        var service = new CatalogService(http, dir, server.Url("catalog.json"), trust);

        var fetched = await service.FetchAsync();

        if (tampered)
        {
            Assert.Null(fetched);
            Assert.False(File.Exists(service.CachePath));
        }
        else
        {
            Assert.Equal("Mon Jeu", fetched!.Games["monjeu"].GameName);
            Assert.Equal("Mon Jeu", service.LoadCached()!.Games["monjeu"].GameName);
        }
    }
}
