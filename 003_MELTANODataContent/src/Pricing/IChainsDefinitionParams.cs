namespace MELTANO.Data.Content.Pricing
{
    /// <summary>
    /// Chains definition parameters.
    /// </summary>
    public interface IChainsDefinitionParams
    {
        /// <summary>
        /// Chain name.
        /// </summary>
        string Name { get; }

        /// <summary>
        /// Skip summary links.
        /// </summary>
        bool SkipSummaryLinks { get; }

        /// <summary>
        /// Skip empty links.
        /// </summary>
        bool SkipEmptyLinks { get; }

        /// <summary>
        /// Name of service from which to get data.
        /// </summary>
        string Service { get; }

        /// <summary>
        /// Closure.
        /// </summary>
        object Closure { get; }
    }
}
