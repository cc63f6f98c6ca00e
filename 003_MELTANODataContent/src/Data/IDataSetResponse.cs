using MELTANO.Data.Delivery.Request;

namespace MELTANO.Data.Content.Data
{
    /// <summary>
    /// Definition of data grid response.
    /// </summary>
    public interface IDataSetResponse : IResponse
    {
        /// <summary>
        /// Parsed data set built from the endpoint response.
        /// </summary>
        IDataSet Data { get; }
    }
}
