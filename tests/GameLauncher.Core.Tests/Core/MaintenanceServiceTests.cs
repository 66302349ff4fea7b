/*
 * Runs MaintenanceService against a local StaticServer, with a keyring signed by the test root and
 * a ContentTrustService in Require mode. Signed builds a maintenance document, signs its digest
 * with the test signer and serializes it. The test then checks a missing file, an accepted
 * revision, and a lower revision that must be ignored.
 */
using System.Text.Json;
using GameLauncher.Contracts;
using GameLauncher.Contracts.Maintenance;
using GameLauncher.Contracts.Signing;
using GameLauncher.Core.Maintenance;
using GameLauncher.Core.Services;
using GameLauncher.Core.Trust;

namespace GameLauncher.Core.Tests;

public class MaintenanceServiceTests
{
    private static byte[] Signed(long revision, bool enabled)
    {
        var document = new MaintenanceDocument
        {
            Revision = revision,
            Enabled = enabled,
            Message = enabled ? "Retour prévu vers 18 h" : null,
            Since = enabled ? ContentSigning.Truncate(DateTimeOffset.UtcNow.AddMinutes(-5)) : null,
        };
        // The signature is attached only after the digest is computed, with kind and id both set
        // to maintenance.
        document = document with { Signature = TestKeys.Sign("maintenance", "maintenance", MaintenanceRules.Digest(document)) };
        return JsonSerializer.SerializeToUtf8Bytes(document, ApiJson.Options);
    }

    [Fact]
    public async Task RefreshAppliesSignedFlagAndRefusesOlderRevision()
    {
        using var server = new StaticServer();
        server.Files["keyring.json"] = TestKeys.SignedKeyring(1, TestKeys.Signer);
        var http = new HttpDownloader();
        var trust = new ContentTrustService(http.GetBytesAsync, TestKeys.TempDirectory(), server.Url("keyring.json"),
            TestKeys.RootKeys, ContentSigningMode.Require);
        // The maintenance URL is derived from the keyring address, and maintenance.json is then
        // served from the same server root.
        var url = MaintenanceService.PublishedUrl(server.Url("keyring.json").ToString(), null)!;
        var service = new MaintenanceService(http.GetBytesAsync, url, trust);
        var changes = 0;
        service.Changed += _ => changes++;

        // No file is served yet, so the refresh reports no change.
        Assert.False(await service.RefreshAsync());          // maintenance.json pas encore publié

        server.Files["maintenance.json"] = Signed(2, enabled: true);
        Assert.True(await service.RefreshAsync());
        Assert.True(service.IsActive);
        Assert.Equal("Retour prévu vers 18 h", service.Current!.Message);

        server.Files["maintenance.json"] = Signed(1, enabled: false);
        // Revision 1 is below the accepted 2, so the disabled flag is not applied and Changed has
        // fired only once.
        await service.RefreshAsync();
        Assert.True(service.IsActive);
        Assert.Equal(1, changes);
    }
}
