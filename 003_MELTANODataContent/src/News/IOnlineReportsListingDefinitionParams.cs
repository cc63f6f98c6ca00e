namespace MELTANO.Data.Content.News
{
    /// <summary>
    /// News online reports listing definition parameters.
    /// </summary>
    public interface IOnlineReportsListingDefinitionParams
    {
        /// <summary>
        /// Closure.
        /// </summary>
        object Closure { get; }
    }
}
