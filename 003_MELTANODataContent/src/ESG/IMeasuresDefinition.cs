using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

using MELTANO.Data.Content.Data;
using MELTANO.Data.Core;

namespace MELTANO.Data.Content.ESG
{
    /// <summary>
    /// Represents the helper mechanism to describe ESG Measures request.
    /// <see cref="IMeasures"/>
    /// </summary>
    public interface IMeasuresDefinition : IDataSetDefinition
    {
        /// <summary>
        /// Specify <code>ServiceType</code> class. Valid value is either <code>ServiceType.full</code> or <code>ServiceType.standard</code>
        /// <example>
        /// <code>
        /// Definition("VOD.L")
        /// .ServiceType(ServiceType.full)
        /// .GetData();
        /// </code>
        /// </example>
        /// </summary>
        /// <param name="type"></param>
        /// <returns></returns>
        IMeasuresDefinition ServiceType(ServiceType type);

        /// <summary>
        /// Specify universe code.
        /// <example>
        /// <code>
        /// Definition("VOD.L").GetData();
        /// </code>
        /// </example>
        /// </summary>
        /// <param name="universe">Array of universe code.</param>
        /// <returns></returns>
        IMeasuresDefinition Universe(params string[] universe);

        /// <summary>
        /// Specify universe code.
        /// <example>
        /// <code>
        /// Definition(new[] { "VOD.L" }).GetData();
        /// </code>
        /// </example>
        /// </summary>
        /// <param name="universe">List of universe code.</param>
        /// <returns></returns>
        IMeasuresDefinition Universe(IEnumerable<string> universe);

        /// <summary>
        /// Sets Start, which stays null in the params until this is called.
        /// </summary>
        IMeasuresDefinition Start(int start);

        /// <summary>
        /// Sets End, which stays null in the params until this is called.
        /// </summary>
        IMeasuresDefinition End(int end);

        /// <summary>
        /// Specify user defined object. This will reflect in the callback function.
        /// </summary>
        /// <param name="closure">user defined object</param>
        /// <returns></returns>
        IMeasuresDefinition Closure(object closure);

        /// <summary>
        /// The callback receives the parameters of this definition and the session that ran the
        /// request. Overloads without a session use the default session.
        /// </summary>
        IDataSetResponse GetData(Action<IDataSetResponse, IMeasuresDefinitionParams, ISession> cb, CancellationToken cancellationToken = default);
        IDataSetResponse GetData(ISession session, Action<IDataSetResponse, IMeasuresDefinitionParams, ISession> cb, CancellationToken cancellationToken = default);
        Task<IDataSetResponse> GetDataAsync(Action<IDataSetResponse, IMeasuresDefinitionParams, ISession> cb, CancellationToken cancellationToken = default);
        Task<IDataSetResponse> GetDataAsync(ISession session, Action<IDataSetResponse, IMeasuresDefinitionParams, ISession> cb, CancellationToken cancellationToken = default);
        /// <summary>
        /// Reflects the current builder state, including ServiceType, Start and End.
        /// </summary>
        IMeasuresDefinitionParams Properties { get; }
    }
}
