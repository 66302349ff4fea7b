/*
 * Fields read from the launcher's config JSON; property names match the JSON keys because
 * System.Text.Json matches names case-sensitively by default.
 */
namespace GameLauncher
{
    public class LauncherConfig
    {
        public string news_url { get; set; }

        public string exe { get; set; }

        public string arguments { get; set; }
        public string cpu_affinity { get; set; }

        public string website_url { get; set; }

        public string discord_url { get; set; }

        public string facebook_url { get; set; }
    }
}
