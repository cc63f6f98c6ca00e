using MELTANO.Data.Delivery.Request;

namespace MELTANO.Data.Content.News
{
    /// <summary>
    /// Top News Headlines response.
    /// </summary>
    public interface ITopNewsHeadlinesResponse : IResponse
    {
        /// <summary>
        /// Data.
        /// </summary>
        ITopNewsHeadlinesData Data { get; }
    }
}
