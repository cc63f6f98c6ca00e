using MELTANO.Data.Delivery.Request;

namespace MELTANO.Data.Content.News
{
    /// <summary>
    /// Top news response.
    /// </summary>
    public interface ITopNewsResponse : IResponse
    {
        /// <summary>
        /// Data.
        /// </summary>
        ITopNewsData Data { get; }
    }
}
