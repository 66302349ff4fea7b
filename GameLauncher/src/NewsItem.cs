namespace GameLauncher
{
    public sealed class NewsItem
    {
        public string Title { get; set; } = "";
        public string Link { get; set; } = "";
        public string Description { get; set; } = "";
        public string ImageUrl { get; set; } = "";
        /// <summary>
        /// PubDate stays null when the feed gives no date or none that parses.
        /// </summary>
        public DateTime? PubDate { get; set; }
    }
}
