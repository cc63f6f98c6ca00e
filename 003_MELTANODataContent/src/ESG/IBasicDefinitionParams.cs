namespace MELTANO.Data.Content.ESG
{
    /// <summary>
    /// Containing Basic ESG Score Parameter
    /// </summary>
    public interface IBasicDefinitionParams
    {
        /// <summary>
        /// Gets array of universe code.
        /// </summary>
        string[] Universe { get; }

        /// <summary>
        /// Gets closure
        /// </summary>
        object Closure { get; }
    }
}
