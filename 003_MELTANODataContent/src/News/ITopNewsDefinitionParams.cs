namespace MELTANO.Data.Content.News
{
    /// <summary>
    /// Top news definition parameters.
    /// </summary>
    public interface ITopNewsDefinitionParams
    {
        /// <summary>
        /// Closure.
        /// </summary>
        object Closure { get; }
    }
}
