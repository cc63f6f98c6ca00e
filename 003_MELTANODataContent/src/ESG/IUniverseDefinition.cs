using System;
using System.Threading;
using System.Threading.Tasks;

using MELTANO.Data.Content.Data;
using MELTANO.Data.Core;

namespace MELTANO.Data.Content.ESG
{
    /// <summary>
    /// Represents the helper mechanism to describe ESG Universe key check request.
    /// </summary>
    /// <seealso cref="MELTANO.Data.Content.Data.IDataSetDefinition" />
    public interface IUniverseDefinition : IDataSetDefinition
    {
        /// <summary>
        /// Specify user defined object. This will reflect in the callback function.
        /// </summary>
        /// <param name="closure">user defined object</param>
        /// <returns></returns>
        IUniverseDefinition Closure(object closure);

        /// <summary>
        /// Takes no universe; only the closure can be set. The callback gets these params and the
        /// session used, which is the default session when none is passed.
        /// </summary>
        IDataSetResponse GetData(Action<IDataSetResponse, IUniverseDefinitionParams, ISession> cb, CancellationToken cancellationToken = default);
        IDataSetResponse GetData(ISession session, Action<IDataSetResponse, IUniverseDefinitionParams, ISession> cb, CancellationToken cancellationToken = default);
        Task<IDataSetResponse> GetDataAsync(Action<IDataSetResponse, IUniverseDefinitionParams, ISession> cb, CancellationToken cancellationToken = default);
        Task<IDataSetResponse> GetDataAsync(ISession session, Action<IDataSetResponse, IUniverseDefinitionParams, ISession> cb, CancellationToken cancellationToken = default);
        /// <summary>
        /// Exposes only the closure.
        /// </summary>
        IUniverseDefinitionParams Properties { get; }
    }
}
