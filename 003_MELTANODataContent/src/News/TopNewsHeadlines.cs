namespace MELTANO.Data.Content.News
{
    /// <summary>
    /// Provides access to Financial news Headlines cache from LDS platform (Elektron).<br />
    /// This class is used to create a definition for retrieving the Top-news cache list or Headline news.
    /// </summary>
    public static class TopNewsHeadlines
    {
        /// <summary>
        /// Returns a <see cref="ITopNewsHeadlinesDefinition"/> with new instance to retrieve the cache of top news.
        /// </summary>
        public static ITopNewsHeadlinesDefinition Definition()
        {
            // A null id leaves the path parameter empty, which asks for the top-news list instead
            // of a single item.
            return new TopNewsHeadlinesDefinition(null);
        }

        /// <summary>
        /// Initializes a new instance of <see cref="ITopNewsHeadlinesDefinition"/> with specified news id.
        /// </summary>
        /// <param name="newsID">The <see cref="ITopNewsHeadlinesDefinitionParams.NewsId"/> value</param>
        /// <returns></returns>
        public static ITopNewsHeadlinesDefinition Definition(string newsID)
        {
            // With an id the same endpoint returns that one news item.
            return new TopNewsHeadlinesDefinition(newsID);
        }
    }
}
