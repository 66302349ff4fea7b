using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace GameLauncher
{
    public sealed class RSSManager
    {
        /// <summary>
        /// One client is shared by all instances. Its default 100-second timeout still applies, so
        /// TimeoutSeconds above 100 has no effect.
        /// </summary>
        private static readonly HttpClient _httpClient = new();

        public string RssUrl { get; set; } = "https://launcher-news.example/rss";
        public int MaxItems { get; set; } = 8;
        public int TimeoutSeconds { get; set; } = 15;

        public RSSManager()
        {
        }

        public RSSManager(string rssUrl, int maxItems = 8)
        {
            RssUrl = rssUrl;
            MaxItems = maxItems;
        }

        public async Task<List<NewsItem>> GetNewsAsync(CancellationToken cancellationToken = default)
        {
            if (string.IsNullOrWhiteSpace(RssUrl))
            {
                return [];
            }

            try
            {
                // The linked source cancels on either the caller's token or the timeout. A zero
                // timeout cancels at once, and a negative one throws.
                using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                cts.CancelAfter(TimeSpan.FromSeconds(TimeoutSeconds));

                using var request = new HttpRequestMessage(HttpMethod.Get, RssUrl);
                request.Headers.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue { NoCache = true, NoStore = true };

                // ResponseContentRead buffers the whole body here, so the timeout covers the
                // download too.
                using var response = await _httpClient.SendAsync(request, HttpCompletionOption.ResponseContentRead, cts.Token);
                response.EnsureSuccessStatusCode();

                string xml = await response.Content.ReadAsStringAsync(cts.Token);
                return ParseRss(xml);
            }
            catch
            {
                return [];
            }
        }

        private List<NewsItem> ParseRss(string xml)
        {
            List<NewsItem> items = [];

            try
            {
                var doc = XDocument.Parse(xml, LoadOptions.None);

                // Atom entries are searched only when the document has no un-namespaced RSS item
                // anywhere.
                var entries = doc.Descendants("item").ToList();

                if (entries.Count == 0)
                {
                    XNamespace atom = "http://www.w3.org/2005/Atom";
                    entries = doc.Descendants(atom + "entry").ToList();
                }

                // MaxItems is applied before the empty-title filter, so fewer items may come back
                // even when later entries have titles.
                foreach (var element in entries.Take(MaxItems))
                {
                    var item = new NewsItem
                    {
                        Title = GetElementValue(element, "title"),
                        Link = GetLink(element),
                        Description = CleanHtml(
                            GetElementValue(element, "description") ??
                            GetElementValue(element, "summary") ??
                            GetElementValue(element, "content")),
                        PubDate = ParseDate(
                            GetElementValue(element, "pubDate") ??
                            GetElementValue(element, "published") ??
                            GetElementValue(element, "updated")),
                        ImageUrl = ExtractImageUrl(element)
                    };

                    if (!string.IsNullOrWhiteSpace(item.Title))
                    {
                        items.Add(item);
                    }
                }
            }
            catch
            {
                // Якщо парсинг RSS зламався, лаунчер просто не показує новини.
            }

            return items;
        }

        /// <summary>
        /// Returns "" for a present but empty element and null only when it is absent. The ??
        /// chains below therefore stop at an empty description instead of trying summary. The
        /// fallback matches the local name case-insensitively, so Atom's namespaced title, summary
        /// and so on are found.
        /// </summary>
        private static string? GetElementValue(XElement parent, string name)
        {
            var direct = parent.Element(name);
            if (direct != null)
            {
                return direct.Value?.Trim() ?? "";
            }

            foreach (var child in parent.Elements())
            {
                if (child.Name.LocalName.Equals(name, StringComparison.OrdinalIgnoreCase))
                {
                    return child.Value?.Trim() ?? "";
                }
            }

            return null;
        }

        private static string GetLink(XElement item)
        {
            // An Atom link usually has empty text and its URL in href, so "" here falls through to
            // the attribute scan.
            var rssLink = GetElementValue(item, "link");
            if (!string.IsNullOrWhiteSpace(rssLink))
            {
                return rssLink;
            }

            foreach (var child in item.Elements())
            {
                if (!child.Name.LocalName.Equals("link", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                var href = child.Attribute("href")?.Value;

                if (!string.IsNullOrWhiteSpace(href))
                {
                    return href.Trim();
                }

                if (!string.IsNullOrWhiteSpace(child.Value))
                {
                    return child.Value.Trim();
                }
            }

            return "";
        }

        private static string ExtractImageUrl(XElement item)
        {
            var enclosure = item.Element("enclosure");
            if (enclosure != null)
            {
                string type = enclosure.Attribute("type")?.Value ?? "";
                string url = enclosure.Attribute("url")?.Value ?? "";

                if (type.StartsWith("image/", StringComparison.OrdinalIgnoreCase) &&
                    !string.IsNullOrWhiteSpace(url))
                {
                    return url;
                }
            }

            // Any namespace's content or thumbnail element with a url attribute counts, so
            // media:content and media:thumbnail are covered.
            foreach (var element in item.Descendants())
            {
                string name = element.Name.LocalName.ToLowerInvariant();

                if (name == "content" || name == "thumbnail")
                {
                    string? url =
                        element.Attribute("url")?.Value;
                    if (!string.IsNullOrWhiteSpace(url))
                    {
                        return url;
                    }
                }
            }

            string html = GetElementValue(item, "description") ??
                          GetElementValue(item, "content") ??
                          "";

            // Only the first img tag is examined.
            int imgIndex = html.IndexOf("<img", StringComparison.OrdinalIgnoreCase);

            if (imgIndex >= 0)
            {
                int srcIndex = html.IndexOf("src=", imgIndex, StringComparison.OrdinalIgnoreCase);

                if (srcIndex > 0)
                {
                    int quoteStart = html.IndexOfAny(['"', '\''], srcIndex);

                    if (quoteStart > 0)
                    {
                        char quote = html[quoteStart];

                        int quoteEnd = html.IndexOf(quote, quoteStart + 1);

                        if (quoteEnd > quoteStart)
                        {
                            return html.Substring(quoteStart + 1, quoteEnd - quoteStart - 1);
                        }
                    }
                }
            }

            return "";
        }

        private static DateTime? ParseDate(string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return null;
            }

            if (DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out var date))
            {
                return date;
            }

            string[] formats =
            [
                "ddd, dd MMM yyyy HH:mm:ss zzz",
                "ddd, dd MMM yyyy HH:mm:ss GMT",
                "yyyy-MM-ddTHH:mm:ssZ",
                "yyyy-MM-ddTHH:mm:ss",
                "yyyy-MM-dd HH:mm:ss"
            ];

            // The exact formats are tried only when the general parse fails.
            if (DateTime.TryParseExact(value, formats, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out date))
            {
                return date;
            }

            return null;
        }

        private static string CleanHtml(string? html)
        {
            if (string.IsNullOrWhiteSpace(html))
            {
                return "";
            }

            // Tags become spaces so that words on either side of a tag do not run together.
            string text = Regex.Replace(html, "<.*?>", " ");
            text = WebUtility.HtmlDecode(text);
            text = Regex.Replace(text, @"\s+", " ").Trim();

            // A 300-character text becomes its first 277 characters plus "...", which is 280.
            if (text.Length > 280)
            {
                text = text[..277] + "...";
            }

            return text;
        }
    }
}
