namespace MELTANO.Data.Content.ESG
{
    /// <summary>
    /// Containing ESG Measures Parameter
    /// </summary>
    public interface IMeasuresDefinitionParams
    {
        /// <summary>
        /// Either full or standard.
        /// </summary>
        ServiceType ServiceType { get; }

        /// <summary>
        /// Gets array of universe code.
        /// </summary>
        string[] Universe { get; }

        /// <summary>
        /// Gets closure
        /// </summary>
        object Closure { get; }

        /// <summary>
        /// Null when Start was never set.
        /// </summary>
        int? Start { get; }

        /// <summary>
        /// Null when End was never set.
        /// </summary>
        int? End { get; }
    }
}
