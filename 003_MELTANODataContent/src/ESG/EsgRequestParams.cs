using System.Threading;
using System.Threading.Tasks;

using MELTANO.Data.Content.Data;
using MELTANO.Data.Core;
using MELTANO.Data.Delivery.Request;

namespace MELTANO.Data.Content.ESG
{
    /// <summary>
    /// Request parameters shared by the ESG views: each view names its endpoint, and the request
    /// is a GET with the universe as one comma-separated query parameter.
    /// </summary>
    internal abstract class EsgRequestParams : IDataAccessor
    {
        public string[] Universe { get; set; }

        public object Closure { get; set; }

        /// <summary>
        /// Either full or standard; the views that take no service type ignore it.
        /// </summary>
        public ServiceType ServiceType { get; set; } = ServiceType.standard;

        public abstract IEndpointDefinition SetEndpointDefinition(ISession session, ServiceType serviceType);

        public Task<IEndpointResponse> GetDataAsync(ISession session, CancellationToken cancellationToken = default)
        {
            var definition = SetEndpointDefinition(session, ServiceType);
            definition.QueryParameter("universe", string.Join(",", Universe ?? new string[0]));
            definition.Closure(Closure);
            return definition.GetDataAsync(session, cancellationToken);
        }
    }
}
