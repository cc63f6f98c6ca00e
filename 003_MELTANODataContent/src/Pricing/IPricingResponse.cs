using MELTANO.Data.Delivery.Request;

namespace MELTANO.Data.Content.Pricing
{
    /// <summary>
    /// Snapshot response.
    /// </summary>
    public interface IPricingResponse : IResponse
    {
        /// <summary>
        /// Data.
        /// </summary>
        ISnapshotData Data { get; }
    }
}
