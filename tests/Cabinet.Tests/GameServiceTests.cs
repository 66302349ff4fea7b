/*
 * Checks two things. GameService refuses to start outside cabinet mode without a login and throws
 * the localized MessageLoginRequired text. LocalizationService switches string tables, raises
 * LanguageChanged once per SetLanguage call and returns the key itself when no string exists.
 */
using GameLauncher.Services;

namespace Cabinet.Tests;

[Collection("GameRoot")]
public class GameServiceTests
{
    [Fact]
    public void Starting_the_game_outside_cabinet_mode_needs_a_login()
    {
        using var root = new TempGameRoot();
        var config = new ConfigService();
        var localization = new LocalizationService(config);
        var games = new GameService(config, localization);

        // Nothing is started when the login check fails, so IsGameRunning stays false afterwards.
        var error = Assert.Throws<Exception>(() => games.StartGame(isCabinetMode: false, isLoggedIn: false));

        Assert.Equal(localization.GetString("MessageLoginRequired"), error.Message);
        Assert.False(games.IsGameRunning());
    }

    [Fact]
    public void Changing_the_language_switches_the_strings_and_tells_the_views()
    {
        var localization = new LocalizationService(new ConfigService());
        var changed = 0;
        localization.LanguageChanged += (_, _) => changed++;

        localization.SetLanguage("en-US");
        var english = localization.GetString("MenuSettings");
        localization.SetLanguage("zh-CN");

        Assert.Equal("Settings", english);
        Assert.Equal("设置", localization.GetString("MenuSettings"));
        // Two SetLanguage calls give two LanguageChanged events.
        Assert.Equal(2, changed);
        // An unknown key comes back unchanged instead of throwing.
        Assert.Equal("NoSuchKey", localization.GetString("NoSuchKey"));
    }
}
