namespace MELTANO.Data.Content.News
{
    /// <summary>
    /// Provides a static method to send a news query for analysis; the reply is the query as a
    /// JSON rule.
    /// </summary>
    public static class Analyze
    {
        public static IAnalyzeDefinition Definition(string query)
        {
            return new AnalyzeDefinition(query);
        }
    }
}
