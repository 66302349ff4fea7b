/*
 * Checks how LauncherCatalog turns launcher JSON into a catalog. It covers a single-game file with
 * comments and a trailing comma, the older multi-game layout whose entries fall back on root-level
 * fields, and several malformed documents that must raise InvalidDataException. The first test
 * reads from disk through Load, and the others go through Parse on a string.
 */
using GameLauncher.Core.Models;
using GameLauncher.Core.Trust;

namespace GameLauncher.Core.Tests;

public class LauncherConfigTests
{
    [Fact]
    public void ReadsSingleGameLauncherJson()
    {
        var path = Path.Combine(TestKeys.TempDirectory(), "launcher.json");
        // The raw string holds a // comment and a comma after the last property, so Load must
        // accept both to succeed.
        File.WriteAllText(path, """
            {
              // un launcher = un jeu
              "gameId": "MonJeu",
              "gameName": "Mon Jeu",
              "publisher": "Selnorel",
              "manifestUrl": "https://cdn.exemple.fr/monjeu/manifest.json",
              "gameExecutable": "bin/MonJeu.exe",
              "apiUrl": "https://launcher.exemple.fr/api",
              "catalogUrl": "http://exemple.fr/catalog.json",
              "keyringUrl": "https://launcher.exemple.fr/catalog/keyring.json",
              "contentSigning": "require",
              "keyringMinSequence": 3,
            }
            """);

        var catalog = LauncherCatalog.Load(path);

        var game = Assert.Single(catalog.Games);
        Assert.Equal("MonJeu", game.GameId);
        Assert.Equal("bin/MonJeu.exe", game.GameExecutable);
        // No launcherId is given in the file, and the expected id is the game id followed by
        // Launcher: MonJeu gives MonJeuLauncher.
        Assert.Equal("MonJeuLauncher", catalog.LauncherId);
        // The API address comes back with a trailing slash added, although the file wrote it
        // without one.
        Assert.Equal("https://launcher.exemple.fr/api/", catalog.ApiUrl);
        Assert.Equal(ContentSigningMode.Require, catalog.ContentSigning);
        Assert.Equal(3, catalog.KeyringMinSequence);
        // http:// hors de la machine locale : adresse ignorée avec un avertissement.
        Assert.Null(catalog.CatalogUrl);
        Assert.NotNull(catalog.CatalogUrlError);
    }

    [Fact]
    public void LegacyMultiGameEntriesInheritRootFields()
    {
        var catalog = LauncherCatalog.Parse("""
            {
              "publisher": "Selnorel",
              "gameExecutable": "Jeu.exe",
              "defaultGame": "B",
              "games": [
                { "gameId": "A", "gameName": "Jeu A", "manifestUrl": "https://cdn.exemple.fr/a/manifest.json" },
                { "gameId": "B", "gameName": "Jeu B", "manifestUrl": "https://cdn.exemple.fr/b/manifest.json", "gameExecutable": "B.exe" }
              ]
            }
            """);

        Assert.True(catalog.IsMultiGameFormat);
        // Entry A has no gameExecutable and takes the root value Jeu.exe, while entry B keeps its
        // own B.exe.
        Assert.Equal(new[] { "Jeu.exe", "B.exe" }, catalog.Games.Select(g => g.GameExecutable));
        Assert.Equal("B", catalog.DefaultGameId);
        // Nothing sets contentSigning in this document, so the mode is expected to be Off.
        Assert.Equal(ContentSigningMode.Off, catalog.ContentSigning);
    }

    /// <summary>
    /// Each case breaks one rule: a space in gameId, an ftp manifest URL, a gameDataFolder that
    /// climbs out with .., and a games array with no entries.
    /// </summary>
    [Theory]
    [InlineData("""{ "gameId": "Mon Jeu", "gameName": "X", "manifestUrl": "https://a.fr/m.json" }""")]
    [InlineData("""{ "gameId": "MonJeu", "gameName": "X", "manifestUrl": "ftp://a.fr/m.json" }""")]
    [InlineData("""{ "gameId": "MonJeu", "gameName": "X", "manifestUrl": "https://a.fr/m.json", "gameDataFolder": "..\\Windows" }""")]
    [InlineData("""{ "games": [] }""")]
    public void InvalidLauncherJsonIsRefused(string json)
        => Assert.Throws<InvalidDataException>(() => LauncherCatalog.Parse(json));
}
