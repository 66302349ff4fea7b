using System.Text.Json;
using GameLauncher.Services;

namespace Cabinet.Tests;

/// <summary>Sign-in and init requests of the cabinet launcher against a loopback server.</summary>
public class DACApiServiceTests
{
    [Fact]
    public async Task Login_posts_the_credentials_and_returns_the_key_chips_and_cards()
    {
        using var server = new LoopbackServer(_ => (200,
            """{ "status": "success", "machineSerials": ["A69E-01A8888"], "cardAccessCodes": ["11112222333344445555"] }"""));
        var api = new DACApiService(server.BaseUrl);

        var result = await api.LoginAsync("player", "secret");

        Assert.Equal("success", result.Status);
        Assert.Equal(["A69E-01A8888"], result.MachineSerials);
        Assert.Equal(["11112222333344445555"], result.CardAccessCodes);
        using var sent = JsonDocument.Parse(server.RequestBodies.Single());
        Assert.Equal("player", sent.RootElement.GetProperty("account").GetString());
        Assert.Equal("secret", sent.RootElement.GetProperty("password").GetString());
    }

    [Theory]
    [InlineData(401, """{ "status": "auth_failed", "remaining": 2 }""", "auth_failed", 2)]
    [InlineData(403, """{ "status": "banned" }""", "banned", null)]
    [InlineData(500, "Internal Server Error", "server_error", null)]
    public async Task Login_failure_answers_give_their_status(int httpStatus, string body, string status, int? remaining)
    {
        using var server = new LoopbackServer(_ => (httpStatus, body));

        var result = await new DACApiService(server.BaseUrl).LoginAsync("player", "wrong");

        Assert.Equal(status, result.Status);
        Assert.Equal(remaining, result.Remaining);
    }

    [Fact]
    public async Task Login_to_an_unreachable_server_is_a_network_error()
    {
        var api = new DACApiService($"http://127.0.0.1:{LoopbackServer.FreePort()}/");

        Assert.Equal("network_error", (await api.LoginAsync("player", "secret")).Status);
    }

    [Fact]
    public async Task Login_success_answer_that_cannot_be_read_throws()
    {
        using var server = new LoopbackServer(_ => (200, "<html>"));

        await Assert.ThrowsAnyAsync<JsonException>(() => new DACApiService(server.BaseUrl).LoginAsync("player", "secret"));
    }

    [Fact]
    public async Task Init_json_is_kept_and_a_broken_answer_does_not_replace_it()
    {
        var answer = """{ "app": { "ChinaHost": "127.0.0.1" } }""";
        using var server = new LoopbackServer(_ => (200, answer));
        var api = new DACApiService(server.BaseUrl);

        Assert.Equal(answer, await api.FetchInitAsync());
        var first = answer;
        answer = "{ broken";

        Assert.Null(await api.FetchInitAsync());
        Assert.Equal(first, api.LastInitJson);
    }
}
