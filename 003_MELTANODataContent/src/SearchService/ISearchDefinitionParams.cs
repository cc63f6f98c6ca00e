namespace MELTANO.Data.Content.SearchService
{
    /// <summary>
    /// Search definition parameters.
    /// </summary>
    public interface ISearchDefinitionParams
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
        /// Query.
        /// </summary>
        string Query { get; }

        /// <summary>
        /// Filter.
        /// </summary>
        string Filter { get; }

        /// <summary>
        /// Select.
        /// </summary>
        string Select { get; }

        /// <summary>
        /// Boost.
        /// </summary>
        string Boost { get; }

        /// <summary>
        /// Order by.
        /// </summary>
        string OrderBy { get; }

        /// <summary>
        /// Group by.
        /// </summary>
        string GroupBy { get; }

        /// <summary>
        /// Group count.
        /// </summary>
        uint? GroupCount { get; }

        /// <summary>
        /// Top.
        /// </summary>
        uint? Top { get; }

        /// <summary>
        /// Skip.
        /// </summary>
        uint? Skip { get; }

        /// <summary>
        /// Navigators.
        /// </summary>
        string Navigators { get; }

        /// <summary>
        /// Features.
        /// </summary>
        string Features { get; }

        /// <summary>
        /// Closure.
        /// </summary>
        object Closure { get; }
    }
}
