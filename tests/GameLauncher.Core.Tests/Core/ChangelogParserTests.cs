using GameLauncher.Core.Services;

namespace GameLauncher.Core.Tests;

public class ChangelogParserTests
{
    [Fact]
    public void RichFormatBuildsSectionsTagsDetailsAndComments()
    {
        var entry = ChangelogParser.Parse("""
            # Mise à jour de printemps

            Merci pour vos retours.

            ## Corrections
            - [FIX] plantage au démarrage
              - sur les cartes graphiques anciennes
            - ÉQUILIBRAGE: les archers tirent moins vite

            Un redémarrage du jeu est conseillé.
            """.Split('\n'));

        Assert.Equal("Mise à jour de printemps", entry.Title);
        Assert.Equal("Merci pour vos retours.", Assert.Single(entry.Introduction));
        var section = Assert.Single(entry.Sections);
        Assert.Equal("Corrections", section.Title);
        Assert.Equal(3, section.Items.Count);
        Assert.Equal(("FIX", "Plantage au démarrage"), (section.Items[0].Tag, section.Items[0].Text));
        Assert.Equal("sur les cartes graphiques anciennes", Assert.Single(section.Items[0].Details));
        Assert.Equal(("ÉQUILIBRAGE", "Les archers tirent moins vite"), (section.Items[1].Tag, section.Items[1].Text));
        Assert.True(section.Items[2].IsComment);
    }

    [Fact]
    public void LegacyFormatMakesOneChangePerLine()
    {
        var entry = ChangelogParser.Parse(new[] { "# Patch 1.2", "Nouvelle carte", "", "Correction du son" });

        Assert.Equal("Patch 1.2", entry.Title);
        Assert.Equal(new[] { "Nouvelle carte", "Correction du son" }, entry.Changes);
        Assert.Equal(2, Assert.Single(entry.Sections).Items.Count);
    }
}
