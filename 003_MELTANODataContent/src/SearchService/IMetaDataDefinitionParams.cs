namespace MELTANO.Data.Content.SearchService
{
    /// <summary>
    /// Metadata definition parameters.
    /// </summary>
    public interface IMetaDataDefinitionParams
    {
        /// <summary>
        /// Full search view.
        /// </summary>
        Search.View? View { get; }

        /// <summary>
        /// Light search view.
        /// </summary>
        Search.LightView? LightView { get; }

        /// <summary>
        /// Metadata definition view.
        /// </summary>
        Search.ExploreView? ExploreView { get; }

        /// <summary>
        /// Closure.
        /// </summary>
        object Closure { get; }
    }
}
