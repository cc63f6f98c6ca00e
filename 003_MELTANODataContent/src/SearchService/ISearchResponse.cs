using MELTANO.Data.Delivery.Request;

namespace MELTANO.Data.Content.SearchService
{
    /// <summary>
    /// Search response.
    /// </summary>
    public interface ISearchResponse : IResponse
    {
        /// <summary>
        /// Data.
        /// </summary>
        ISearchData Data { get; }
    }
}
