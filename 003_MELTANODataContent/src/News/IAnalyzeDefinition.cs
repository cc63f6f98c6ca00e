/*
 * Declares a news analysis request. Query and Closure set its inputs and can be chained. GetData
 * or GetDataAsync then returns an IAnalyzeResponse, optionally using a given session and a
 * callback.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using MELTANO.Data.Core;
using Newtonsoft.Json;

namespace MELTANO.Data.Content.News
{
	public interface IAnalyzeDefinition
	{
		/// <summary>
		/// The query is the only RequiredParam in the params view.
		/// </summary>
		IAnalyzeDefinition Query(string query);

		IAnalyzeResponse GetData(CancellationToken cancellationToken = default(CancellationToken));

		IAnalyzeResponse GetData(ISession session, CancellationToken cancellationToken = default(CancellationToken));

		/// <summary>
		/// The callback receives the response, the params view and a session.
		/// </summary>
		IAnalyzeResponse GetData(Action<IAnalyzeResponse, IAnalyzeDefinitionParams, ISession> cb, CancellationToken cancellationToken = default(CancellationToken));

		IAnalyzeResponse GetData(ISession session, Action<IAnalyzeResponse, IAnalyzeDefinitionParams, ISession> cb, CancellationToken cancellationToken = default(CancellationToken));

		Task<IAnalyzeResponse> GetDataAsync(CancellationToken cancellationToken = default(CancellationToken));

		Task<IAnalyzeResponse> GetDataAsync(ISession session, CancellationToken cancellationToken = default(CancellationToken));

		Task<IAnalyzeResponse> GetDataAsync(Action<IAnalyzeResponse, IAnalyzeDefinitionParams, ISession> cb, CancellationToken cancellationToken = default(CancellationToken));

		Task<IAnalyzeResponse> GetDataAsync(ISession session, Action<IAnalyzeResponse, IAnalyzeDefinitionParams, ISession> cb, CancellationToken cancellationToken = default(CancellationToken));

		/// <summary>
		/// Closure is declared after the fetch methods but returns the definition just as Query
		/// does, so it chains the same way.
		/// </summary>
		IAnalyzeDefinition Closure(object closure);

		IAnalyzeDefinitionParams Properties
		{
			get;
		}
	}
}
