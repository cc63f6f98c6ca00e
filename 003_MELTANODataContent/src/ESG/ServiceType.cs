namespace MELTANO.Data.Content.ESG
{
    /// <summary>
    /// Valid value for <code>ServiceType()</code>
    /// <example>
    /// <code>
    /// Definition("VOD.L")
    /// .ServiceType(ServiceType.full)
    /// .GetData();
    /// </code>
    /// </example>
    /// </summary>
    public enum ServiceType
    {
        /// <summary>
        /// Provides history data for the Universe for all historic topic scores.
        /// </summary>
        full,

        /// <summary>
        /// Provides only the latest data for the Universe for the specified/default topics.
        /// </summary>
        standard,
    }
}
