namespace MELTANO.Data.Content.ESG
{
    /// <summary>
    /// Containing ESG Directional Scores and Flags Parameter
    /// </summary>
    public interface IDirScoresDefinitionParams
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
