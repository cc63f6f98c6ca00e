using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

using MELTANO.Data.Content.Data;
using MELTANO.Data.Core;

namespace MELTANO.Data.Content.ESG
{
    /// <summary>
    /// Represents the helper mechanism to describe Basic ESG Score request
    /// </summary>
    /// <seealso cref="MELTANO.Data.Content.Data.IDataSetDefinition" />
    public interface IBasicDefinition : IDataSetDefinition
    {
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
        IBasicDefinition Universe(params string[] universe);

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
        IBasicDefinition Universe(IEnumerable<string> universe);

        /// <summary>
        /// Specify user defined object. This will reflect in the callback function.
        /// </summary>
        /// <param name="closure">user defined object</param>
        /// <returns></returns>
        IBasicDefinition Closure(object closure);

        /// <summary>
        /// The callback gets the params of this definition and the session used; overloads without
        /// a session use the default session.
        /// </summary>
        IDataSetResponse GetData(Action<IDataSetResponse, IBasicDefinitionParams, ISession> cb, CancellationToken cancellationToken = default);
        IDataSetResponse GetData(ISession session, Action<IDataSetResponse, IBasicDefinitionParams, ISession> cb, CancellationToken cancellationToken = default);
        Task<IDataSetResponse> GetDataAsync(Action<IDataSetResponse, IBasicDefinitionParams, ISession> cb, CancellationToken cancellationToken = default);
        Task<IDataSetResponse> GetDataAsync(ISession session, Action<IDataSetResponse, IBasicDefinitionParams, ISession> cb, CancellationToken cancellationToken = default);
        /// <summary>
        /// Reflects the current builder state, including later Universe or Closure calls.
        /// </summary>
        IBasicDefinitionParams Properties { get; }
    }
}
