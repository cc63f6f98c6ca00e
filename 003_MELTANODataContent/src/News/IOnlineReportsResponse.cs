using MELTANO.Data.Delivery.Request;

namespace MELTANO.Data.Content.News
{
    /// <summary>
    /// News online reports response.
    /// </summary>
    public interface IOnlineReportsResponse : IResponse
    {
        /// <summary>
        /// Data.
        /// </summary>
        IOnlineReportsData Data { get; }
    }
}
