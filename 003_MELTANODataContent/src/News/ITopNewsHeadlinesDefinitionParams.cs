namespace MELTANO.Data.Content.News
{
    /// <summary>
    /// Top News Headlines definition parameters.
    /// </summary>
    public interface ITopNewsHeadlinesDefinitionParams
    {
        /// <summary>
        /// News ID.
        /// </summary>
        string NewsId { get; }

        /// <summary>
        /// Closure.
        /// </summary>
        object Closure { get; }
    }
}
