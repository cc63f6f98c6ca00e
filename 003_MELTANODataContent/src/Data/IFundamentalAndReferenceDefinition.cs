using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

using Newtonsoft.Json.Linq;

using MELTANO.Data.Core;

namespace MELTANO.Data.Content.Data
{
    /// <summary>
    /// Represents the helper mechanism to describe fundamental and reference data grid
    /// </summary>
    public interface IFundamentalAndReferenceDefinition : IDataSetDefinition
    {
        /// <summary>
        /// Specify universe code.
        /// <example>
        /// <code>
        /// Definition("VOD.L").GetData();
        /// </code>
        /// </example>
        /// </summary>
        /// <param name="universe">Array of universe code</param>
        /// <returns></returns>
        IFundamentalAndReferenceDefinition Universe(params string[] universe);

        /// <summary>
        /// Specify universe code.
        /// <example>
        /// <code>
        /// Definition("VOD.L").GetData();
        /// </code>
        /// </example>
        /// </summary>
        /// <param name="universe">Enumerable of universe code</param>
        /// <returns></returns>
        IFundamentalAndReferenceDefinition Universe(IEnumerable<string> universe);

        /// <summary>
        /// Specify fields using array of string field name
        /// <example>
        /// <code>
        /// Definition("VOD.L")
        /// .Fields("TR.PriceClose", "TR.PriceLow")
        /// .GetData();
        /// </code>
        /// </example>
        /// </summary>
        /// <param name="fields"></param>
        /// <returns></returns>
        IFundamentalAndReferenceDefinition Fields(params string[] fields);

        /// <summary>
        /// Specify fields using array of string field name
        /// <example>
        /// <code>
        /// Definition("VOD.L")
        /// .Fields("TR.PriceClose", "TR.PriceLow")
        /// .GetData();
        /// </code>
        /// </example>
        /// </summary>
        /// <param name="fields"></param>
        /// <returns></returns>
        IFundamentalAndReferenceDefinition Fields(IEnumerable<string> fields);

        /// <summary>
        /// Specify fields using <code>FRField</code> class
        /// <example>
        /// <code>
        /// var field = new FRField("TR.PriceClose")
        /// {
        ///     Parameters = new Dictionary&lt;string, object&gt;
        ///     {
        ///         { "SDate", "-1M" },
        ///         { "EDate", "-1W" }
        ///     }
        /// };
        /// 
        /// Definition("VOD.L")
        /// .Fields(field)
        /// .GetData();
        /// </code>
        /// </example>
        /// </summary>
        /// <param name="fields"></param>
        /// <returns></returns>
        IFundamentalAndReferenceDefinition Fields(params FRField[] fields);

        /// <summary>
        /// Specify fields using <code>FRField</code> class
        /// <example>
        /// <code>
        /// var field = new FRField("TR.PriceClose")
        /// {
        ///     Parameters = new Dictionary&lt;string, object&gt;
        ///     {
        ///         { "SDate", "-1M" },
        ///         { "EDate", "-1W" }
        ///     }
        /// };
        /// 
        /// Definition("VOD.L")
        /// .Fields(field)
        /// .GetData();
        /// </code>
        /// </example>
        /// </summary>
        /// <param name="fields"></param>
        /// <returns></returns>
        IFundamentalAndReferenceDefinition Fields(IEnumerable<FRField> fields);

        /// <summary>
        /// Specify parameter
        /// </summary>
        /// <param name="parameters">Dictionary of parameter. </param>
        /// <returns></returns>
        IFundamentalAndReferenceDefinition Parameters(JObject parameters);

        /// <summary>
        /// Specify output mode
        /// <value>"Content"</value>
        /// <value>"Headers"</value>
        /// <value>"Fields"</value>
        /// <value>"Headers,Fields"</value>
        /// <value>"Fields,Headers"</value>
        /// </summary>
        /// <param name="output">value should be "Content","Headers", "Fields", "Headers,Fields" or"Fields,Headers"</param>
        /// <returns></returns>
        IFundamentalAndReferenceDefinition Output(string output);

        /// <summary>
        /// Specify user defined object. This will reflect in the callback function.
        /// </summary>
        /// <param name="closure">user defined object</param>
        /// <returns></returns>
        IFundamentalAndReferenceDefinition Closure(object closure);

        /// <summary>
        /// The callback runs after the response is parsed and before the result is returned. It
        /// gets the definition's params, and the default session for overloads that take no
        /// session.
        /// </summary>
        IDataSetResponse GetData(Action<IDataSetResponse, IDataGridDefinitionParams, ISession> cb, CancellationToken cancellationToken = default);
        IDataSetResponse GetData(ISession session, Action<IDataSetResponse, IDataGridDefinitionParams, ISession> cb, CancellationToken cancellationToken = default);
        Task<IDataSetResponse> GetDataAsync(Action<IDataSetResponse, IDataGridDefinitionParams, ISession> cb, CancellationToken cancellationToken = default);
        Task<IDataSetResponse> GetDataAsync(ISession session, Action<IDataSetResponse, IDataGridDefinitionParams, ISession> cb, CancellationToken cancellationToken = default);
        /// <summary>
        /// Live view of the builder's params; later setter calls change what it returns.
        /// </summary>
        IDataGridDefinitionParams Properties { get; }
    }
}
