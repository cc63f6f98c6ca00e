using MELTANO.Data.Delivery.Request;

namespace MELTANO.Data.Content.Pricing
{
    /// <summary>
    /// Chains response.
    /// </summary>
    public interface IChainResponse : IResponse
    {
        /// <summary>
        /// Data.
        /// </summary>
        IChainData Data { get; }
    }
}
