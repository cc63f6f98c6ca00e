namespace MELTANO.Data.Content.News
{
    /// <summary>
    /// News online reports definition parameters.
    /// </summary>
    public interface IOnlineReportsDefinitionParams
    {
        /// <summary>
        /// Report ID.
        /// </summary>
        string ReportId { get; }

        /// <summary>
        /// If true returns full report content.
        /// </summary>
        bool FullContent { get; }

        /// <summary>
        /// Closure.
        /// </summary>
        object Closure { get; }
    }
}
