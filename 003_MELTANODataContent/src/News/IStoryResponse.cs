using MELTANO.Data.Delivery.Request;

namespace MELTANO.Data.Content.News
{
    /// <summary>
    /// News story response.
    /// </summary>
    public interface IStoryResponse : IResponse
    {
        /// <summary>
        /// Data.
        /// </summary>
        IStoryData Data { get; }
    }
}
