using MELTANO.Data.Delivery.Request;

namespace MELTANO.Data.Content.SearchService
{
    /// <summary>
    /// Metadata response.
    /// </summary>
    public interface IMetaDataResponse : IResponse
    {
        /// <summary>
        /// Properties.
        /// </summary>
        IMetaDataProperties Data { get; }
    }
}
