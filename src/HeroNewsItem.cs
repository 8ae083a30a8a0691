namespace QuateRix
{
    /// <summary>One card of the home page's news row.</summary>
    public class HeroNewsItem
    {
        public string Category { get; set; }
        public string Title { get; set; }
        public string Summary { get; set; }
        public string PictureUrl { get; set; }
    }
}
