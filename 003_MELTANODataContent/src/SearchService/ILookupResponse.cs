using MELTANO.Data.Delivery.Request;

namespace MELTANO.Data.Content.SearchService
{
    /// <summary>
    /// Lookup response.
    /// </summary>
    public interface ILookupResponse : IResponse
    {
        /// <summary>
        /// Data.
        /// </summary>
        ILookupData Data { get; }
    }
}
