/*
 * Checks how ConfigService keeps cabinet settings as files: the coin-to-credit ratio in
 * config_hook.json, the aimedb host from the init reply in segatools.ini, the Aime number, and the
 * remote card suffix rule. The file tests open a TempGameRoot, write any starting file by a
 * relative path, run the service and read the file back. The GameRoot collection stops these tests
 * from running in parallel with each other.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using GameLauncher.Services;

namespace Cabinet.Tests;

/// <summary>The settings the cabinet launcher keeps in files of the game root (the registry parts need Windows).</summary>
[Collection("GameRoot")]
public class ConfigServiceTests
{
    // The path as ConfigService writes it (a nested file on Windows, one file name elsewhere).
    private const string HookJson = "AMDaemon\\config_hook.json";
    private const string SegatoolsIni = "AMDaemon\\segatools.ini";

    [Fact]
    public void CoinToCredit_is_clamped_and_saved_into_config_hook_json_keeping_its_other_values()
    {
        using var root = new TempGameRoot();
        Directory.CreateDirectory("AMDaemon");
        // Seeds a ratio of 2 beside unrelated keys (max_credit 50, io.x 1), so the asserts below
        // can show that a save changes only the ratio.
        File.WriteAllText(HookJson, """{ "credit": { "max_credit": 50, "config": { "coin_to_credit": 2 } }, "io": { "x": 1 } }""");
        var config = new ConfigService();

        config.SaveCoinToCredit(12);

        // Saving 12 reads back as 9, the upper end of the clamp.
        Assert.Equal(9, config.ReadCoinToCredit());
        var json = JsonNode.Parse(File.ReadAllText(HookJson))!;
        Assert.Equal(50, json["credit"]!["max_credit"]!.GetValue<int>());
        Assert.Equal(1, json["io"]!["x"]!.GetValue<int>());
    }

    [Theory]
    [InlineData(null)]
    [InlineData("not json")]
    [InlineData("""{ "credit": { "config": { "coin_to_credit": 0 } } }""")]
    public void CoinToCredit_reads_1_when_the_file_is_missing_broken_or_out_of_range(string? content)
    {
        using var root = new TempGameRoot();
        Directory.CreateDirectory("AMDaemon");
        // A null case writes no file, so the three cases are a missing file, text that is not
        // JSON, and a ratio of 0 below the range.
        if (content != null)
            File.WriteAllText(HookJson, content);

        Assert.Equal(1, new ConfigService().ReadCoinToCredit());
    }

    [Fact]
    public void CoinToCredit_saved_over_a_broken_file_rebuilds_the_credit_section()
    {
        using var root = new TempGameRoot();
        Directory.CreateDirectory("AMDaemon");
        File.WriteAllText(HookJson, "{ broken");
        var config = new ConfigService();

        config.SaveCoinToCredit(0);

        var json = JsonNode.Parse(File.ReadAllText(HookJson))!;
        // Saving 0 over unparsable text gives a new credit section with max_credit 99 and the
        // ratio clamped up to 1.
        Assert.Equal(99, json["credit"]!["max_credit"]!.GetValue<int>());
        Assert.Equal(1, json["credit"]!["config"]!["coin_to_credit"]!.GetValue<int>());
    }

    [Fact]
    public async Task Init_ChinaHost_is_written_into_segatools_ini_as_the_aimedb_host()
    {
        using var root = new TempGameRoot();
        Directory.CreateDirectory("AMDaemon");
        File.WriteAllText(SegatoolsIni, "[dns]\r\ndefault=dns.test\r\n\r\n[keychip]\r\nregion=1\r\n");
        await using var server = await DacStandIn.StartAsync();

        // What ApplicationHostService does once the main window is shown.
        var json = await server.Get<DACApiService>().FetchInitAsync();
        using (var doc = JsonDocument.Parse(json!))
            server.Get<ConfigService>().ApplyStartupRegistryOverridesToIni(
                doc.RootElement.GetProperty("app").TryGetProperty("ChinaHost", out var host) ? host.GetString() : null);

        // The aimedb line must land inside [dns], right after its default line.
        Assert.Contains($"[dns]\r\ndefault=dns.test\r\naimedb={DacStandIn.ChinaHost}\r\n", File.ReadAllText(SegatoolsIni));
    }

    [Fact]
    public void Aime_number_is_saved_to_aime_txt_and_read_back_trimmed()
    {
        using var root = new TempGameRoot();
        var config = new ConfigService();
        Assert.Equal(string.Empty, config.ReadAimeNumber());

        config.SaveAimeNumber("12345678901234567890\r\n");

        // The trailing CRLF saved with the number is gone on reading.
        Assert.Equal("12345678901234567890", config.ReadAimeNumber());
    }

    [Theory]
    [InlineData("abcXYZ", true)]
    [InlineData("", false)]
    [InlineData("abc1", false)]
    [InlineData("abcdefghijklmnopqrstuvwxyzABCDEFG", false)]
    public void Remote_card_suffix_is_up_to_32_ascii_letters(string suffix, bool valid)
    {
        // Six letters pass, while empty text, a digit, and 33 letters each fail.
        Assert.Equal(valid, ConfigService.IsValidAimeRemoteSuffix(suffix));
    }
}
