/*
 * Checks four pieces of launcher logic in isolation. The news reader is run against RSS and Atom
 * feeds served by a local FileServer. The shell data loader reads a data.xml written into a
 * temporary folder. The string cipher and the CRC-32 hash are checked with round trips. Each test
 * class owns its own resources: the feed tests get a server disposed after each test, and the data
 * tests get a fresh temporary folder that is deleted afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using GameLauncher;
using LauncherTestHost;
using Xunit;

namespace LauncherForms.Tests;

public class RssManagerTests : IDisposable
{
    private readonly FileServer server = new FileServer();

    /// <summary>
    /// Clears http_proxy so the reader's request goes straight to the local server and not through
    /// a proxy left in the environment.
    /// </summary>
    public RssManagerTests() => Environment.SetEnvironmentVariable("http_proxy", null);

    public void Dispose() => server.Dispose();

    /// <summary>
    /// Runs the reader synchronously. server.Url already ends in '/', so the leading slash of path
    /// is dropped: '/rss' becomes Url + 'rss'. max is passed as the reader's item limit.
    /// </summary>
    private List<NewsItem> Get(string path, int max = 8) =>
        new RSSManager(server.Url + path.Substring(1), max).GetNewsAsync().GetAwaiter().GetResult();

    [Fact]
    public void Rss_ItemsUpToMaxItems_TitledOnly_WithCleanedText_DateAndImage()
    {
        // Sixty repeats of 'word ' make a 300-character description, long enough to be cut.
        string longText = string.Concat(Enumerable.Repeat("word ", 60));
        server.Files["/rss"] = Encoding.UTF8.GetBytes($@"<?xml version=""1.0""?><rss version=""2.0""><channel><title>News</title>
            <item><title>Patch 1.2</title><link>http://news.example/patch</link>
              <description>&lt;p&gt;New &lt;b&gt;map&lt;/b&gt;   &amp;amp; fixes&lt;/p&gt;&lt;img src=""http://img.example/a.png""&gt;</description>
              <pubDate>Mon, 01 Jan 2024 10:00:00 GMT</pubDate></item>
            <item><title>Event</title><link>http://news.example/event</link><description>{longText}</description>
              <enclosure url=""http://img.example/e.jpg"" type=""image/jpeg"" length=""1""/></item>
            <item><title> </title><description>untitled</description></item>
            <item><title>Beyond MaxItems</title></item>
            </channel></rss>");

        // With a limit of 3, only the first three items are read. The third has a blank title and
        // is dropped, and the fourth is never reached, so two come back: the limit counts items
        // read, not items kept.
        List<NewsItem> news = Get("/rss", 3);

        Assert.Equal(new[] { "Patch 1.2", "Event" }, news.Select(n => n.Title));
        Assert.Equal("http://news.example/patch", news[0].Link);
        // Tags are stripped from the escaped HTML, its run of spaces is collapsed, and '&amp;amp;'
        // (already '&amp;' after XML parsing) is decoded to '&'.
        Assert.Equal("New map & fixes", news[0].Description);
        // This item has no enclosure, so its image is taken from the img tag inside the
        // description.
        Assert.Equal("http://img.example/a.png", news[0].ImageUrl);
        // ToUniversalTime makes the check independent of the machine's time zone, whatever kind
        // PubDate comes back with.
        Assert.Equal(new DateTime(2024, 1, 1, 10, 0, 0, DateTimeKind.Utc), news[0].PubDate.Value.ToUniversalTime());
        // The 300 characters are cut to the first 277 plus '...', 280 in all.
        Assert.Equal(longText.Substring(0, 277) + "...", news[1].Description);
        // Here the image comes from the enclosure's url attribute.
        Assert.Equal("http://img.example/e.jpg", news[1].ImageUrl);
        // An item without pubDate has no date rather than a default one.
        Assert.Null(news[1].PubDate);
    }

    [Fact]
    public void Atom_EntriesWithHrefLink_Summary_PublishedDate_AndMediaThumbnail()
    {
        server.Files["/atom"] = Encoding.UTF8.GetBytes(@"<?xml version=""1.0"" encoding=""utf-8""?>
            <feed xmlns=""http://www.w3.org/2005/Atom"" xmlns:media=""http://search.yahoo.com/mrss/""><title>News</title>
            <entry><title>Season 3</title><link rel=""alternate"" href=""http://news.example/s3""/>
              <summary>Ranked &lt;i&gt;opens&lt;/i&gt; today</summary><published>2024-02-03T04:05:06Z</published>
              <media:thumbnail url=""http://img.example/s3.png""/></entry>
            </feed>");

        NewsItem item = Assert.Single(Get("/atom"));

        Assert.Equal("Season 3", item.Title);
        // The link is taken from the href attribute of the rel="alternate" link element, not from
        // element text.
        Assert.Equal("http://news.example/s3", item.Link);
        Assert.Equal("Ranked opens today", item.Description);
        Assert.Equal(new DateTime(2024, 2, 3, 4, 5, 6, DateTimeKind.Utc), item.PubDate.Value.ToUniversalTime());
        // The image comes from the thumbnail in the media namespace.
        Assert.Equal("http://img.example/s3.png", item.ImageUrl);
    }

    /// <summary>
    /// A 404 for /missing and a truncated XML body both give an empty list rather than an
    /// exception.
    /// </summary>
    [Theory]
    [InlineData("/missing", null)]
    [InlineData("/broken", "<rss><channel><item><title>cut")]
    public void FailedDownloadOrBrokenFeed_GivesNoNews(string path, string body)
    {
        // A null body leaves the path unregistered, so the server answers 404.
        if (body != null)
            server.Files[path] = Encoding.UTF8.GetBytes(body);

        Assert.Empty(Get(path));
    }
}

// cLauncherData reads game-shell-data\data.xml from the folder given to init (MONO_IOMAP=all maps the backslash).
public class LauncherDataTests : IDisposable
{
    /// <summary>
    /// A unique folder per test instance, so tests never see each other's data.xml.
    /// </summary>
    private readonly string dir = Path.Combine(Path.GetTempPath(), "launcherforms-shell-" + Guid.NewGuid().ToString("N"));

    public LauncherDataTests()
    {
        // Only the subfolder is created here; each test decides whether data.xml exists.
        Directory.CreateDirectory(Path.Combine(dir, "game-shell-data"));
    }

    public void Dispose()
    {
        Directory.Delete(dir, true);
    }

    [Fact]
    public void Init_ReadsDataXml_BuildsUtmLinks_AndKeepsThreeConsecutiveGames()
    {
        // Comment nodes are placed among the elements and must not disturb reading.
        File.WriteAllText(Path.Combine(dir, "game-shell-data", "data.xml"), @"<?xml version=""1.0""?>
            <data>
              <!-- shell -->
              <game-name>Mu Online</game-name><game-genre>mmorpg</game-genre><next-exe>main.exe</next-exe><utm-tag>mu</utm-tag>
              <games-info>
                <!-- games -->
                <game name=""G0"" img=""g0.jpg"" link=""http://games.example/g0"" tag=""t0""/>
                <game name=""G1"" img=""g1.jpg"" link=""http://games.example/g1"" tag=""t1""/>
                <game name=""G2"" img=""g2.jpg"" link=""http://games.example/g2"" tag=""t2""/>
                <game name=""G3"" img=""g3.jpg"" link=""http://games.example/g3"" tag=""t3""/>
              </games-info>
            </data>");

        var data = new cLauncherData();
        data.init(dir);

        Assert.Equal("Mu Online", data.getMainGameName());
        Assert.Equal("main.exe", data.getMainGameExe());
        // utm_source comes from utm-tag, and the campaign is 'logo'.
        Assert.Equal("http://www.freegames.example/?utm_source=mu&utm_medium=pc-pregame&utm_campaign=logo", data.getLogoUrl());
        // The genre becomes the category page name, and the campaign is 'button'.
        Assert.Equal("http://www.freegames.example/category/mmorpg.html?utm_source=mu&utm_medium=pc-pregame&utm_campaign=button", data.getFreeGamesUrl());
        // Four games are listed but three are kept.
        Assert.Equal(3, data.m_games.Count);
        // The kept games start at some game and run on in list order, wrapping round. The start is
        // read from the digit in the first name: 'G3' gives 3, so G3, G0, G1 are expected.
        int first = data.getGameName(0)[1] - '0';
        for (int i = 0; i < 3; i++)
        {
            int n = (first + i) % 4;
            Assert.Equal("G" + n, data.getGameName(i));
            Assert.Equal($"g{n}.jpg", data.getGameScreenshot(i));
            // Each game link gets the game's own tag as utm_campaign.
            Assert.Equal($"http://games.example/g{n}?utm_source=mu&utm_medium=pc-pregame&utm_campaign=t{n}", data.getGameUrl(i));
        }
    }

    [Fact]
    public void Init_WithoutDataXml_LeavesNoGamesAndEmptyTags()
    {
        var data = new cLauncherData();
        data.init(dir);

        Assert.Null(data.getMainGameName());
        Assert.Empty(data.m_games);
        // Without data.xml the link is still built, with an empty utm_source.
        Assert.Equal("http://www.freegames.example/?utm_source=&utm_medium=pc-pregame&utm_campaign=logo", data.getLogoUrl());
    }
}

public class CifradoTests
{
    [Fact]
    public void EncryptThenDecrypt_GivesTheText_UnderAFreshIvEachTime()
    {
        // Accented and emoji characters must survive the round trip.
        const string text = "usuario=admin;senha=contraseña 🛡️";

        string a = Cifrado.Encrypt(text), b = Cifrado.Encrypt(text);

        // Two encryptions of the same text differ.
        Assert.NotEqual(a, b);
        Assert.Equal(text, Cifrado.Decrypt(a));
        Assert.Equal(text, Cifrado.Decrypt(b));
        // The first 16 bytes of each decoded output differ; the test reads them as the per-call
        // IV.
        Assert.NotEqual(Convert.FromBase64String(a).Take(16), Convert.FromBase64String(b).Take(16));
    }
}

public class Crc32Tests
{
    [Fact]
    public void KnownValue_LittleEndian_AndTheSameAfterReuseInChunks()
    {
        byte[] data = Encoding.ASCII.GetBytes("123456789");
        using (var crc = new Crc32())
        {
            // The standard CRC-32 check value for '123456789' is CBF43926, and the hash gives
            // those four bytes lowest first.
            Assert.Equal(new byte[] { 0x26, 0x39, 0xF4, 0xCB }, crc.ComputeHash(data));

            // After ComputeHash, feeding the same bytes as 4 and then 5 gives the same hash, so
            // the instance starts afresh after each finished hash.
            crc.TransformBlock(data, 0, 4, null, 0);
            crc.TransformFinalBlock(data, 4, 5);
            Assert.Equal(new byte[] { 0x26, 0x39, 0xF4, 0xCB }, crc.Hash);
        }
    }
}
