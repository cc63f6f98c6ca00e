namespace MELTANO.Data.Content.ESG
{
    /// <summary>
    /// Containing ESG Universe Parameter
    /// </summary>
    public interface IUniverseDefinitionParams
    {
        /// <summary>
        /// Gets closure
        /// </summary>
        object Closure { get; }
    }
}
