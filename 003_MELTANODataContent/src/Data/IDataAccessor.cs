using System.Threading;
using System.Threading.Tasks;

using MELTANO.Data.Core;
using MELTANO.Data.Delivery.Request;

namespace MELTANO.Data.Content.Data
{
    // Definition of function that can fetch data from endpoint using session and endpoint definition.
    internal interface IDataAccessor
    {
        /// <summary>
        /// Returns the raw endpoint response; ticket polling and parsing are left to the caller.
        /// </summary>
        Task<IEndpointResponse> GetDataAsync(ISession session, CancellationToken cancellationToken = default(CancellationToken));
    }
}
