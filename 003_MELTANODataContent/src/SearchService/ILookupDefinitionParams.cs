namespace MELTANO.Data.Content.SearchService
{
    /// <summary>
    /// Lookup definition parameters.
    /// </summary>
    public interface ILookupDefinitionParams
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
        /// Terms.
        /// </summary>
        string Terms { get; }

        /// <summary>
        /// Scope.
        /// </summary>
        string Scope { get; }

        /// <summary>
        /// Select.
        /// </summary>
        string Select { get; }

        /// <summary>
        /// Filter.
        /// </summary>
        string Filter { get; }

        /// <summary>
        /// Boost.
        /// </summary>
        string Boost { get; }

        /// <summary>
        /// Closure.
        /// </summary>
        object Closure { get; }
    }
}
