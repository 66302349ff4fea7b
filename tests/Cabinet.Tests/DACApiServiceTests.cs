/*
 * Drives DACApiService login and init fetches against a DacStandIn server started for each test,
 * and checks the status strings each outcome maps to. A good password gives success, a bad one
 * gives auth_failed with the tries left, a reachable host on the wrong path gives server_error,
 * and no listener gives network_error. The last test shows that a later failed fetch still leaves
 * the earlier init JSON in LastInitJson.
 */
using GameLauncher.Services;

namespace Cabinet.Tests;

/// <summary>Sign-in and init requests of the cabinet launcher against the DAC API stand-in.</summary>
public class DACApiServiceTests
{
    [Fact]
    public async Task Login_with_the_right_password_returns_the_accounts_key_chips_and_cards()
    {
        await using var server = await DacStandIn.StartAsync();

        var result = await server.Get<DACApiService>().LoginAsync("player", "secret");

        Assert.Equal("success", result.Status);
        Assert.Equal(["A69E-01A8888"], result.MachineSerials);
        Assert.Equal(["11112222333344445555"], result.CardAccessCodes);
    }

    [Fact]
    public async Task Login_with_a_wrong_password_gives_the_tries_left()
    {
        await using var server = await DacStandIn.StartAsync();

        var result = await server.Get<DACApiService>().LoginAsync("player", "wrong");

        Assert.Equal("auth_failed", result.Status);
        // The server data allows 3 tries, so one wrong password leaves 2.
        Assert.Equal(2, result.Remaining);
    }

    [Fact]
    public async Task Login_to_a_wrong_address_is_a_server_error_and_to_no_server_a_network_error()
    {
        await using var server = await DacStandIn.StartAsync();

        // The server answers 404 with no status when the base URL misses its /DACLauncher/ path.
        Assert.Equal("server_error", (await new DACApiService(server.Origin).LoginAsync("player", "secret")).Status);
        // NoServerUrl returns a port that was free a moment earlier, so the connection is refused
        // rather than answered.
        Assert.Equal("network_error", (await new DACApiService(DacStandIn.NoServerUrl()).LoginAsync("player", "secret")).Status);
    }

    [Fact]
    public async Task Init_json_is_kept_when_the_server_is_gone()
    {
        var server = await DacStandIn.StartAsync();
        var api = server.Get<DACApiService>();
        var json = await api.FetchInitAsync();
        // The server is disposed by hand here, not with await using, so the second fetch finds
        // nothing listening.
        await server.DisposeAsync();

        // The failed fetch returns null, but LastInitJson keeps the body of the earlier successful
        // fetch.
        Assert.Null(await api.FetchInitAsync());
        Assert.NotNull(json);
        Assert.Equal(json, api.LastInitJson);
    }
}
