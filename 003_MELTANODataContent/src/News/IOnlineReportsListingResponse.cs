using MELTANO.Data.Delivery.Request;

namespace MELTANO.Data.Content.News
{
    /// <summary>
    /// News online reports listing response.
    /// </summary>
    public interface IOnlineReportsListingResponse : IResponse
    {
        /// <summary>
        /// Data.
        /// </summary>
        IOnlineReportsListingData Data { get; }
    }
}
