/*
 * Declares a headlines search request. Query, Count, Sort and Closure set its inputs and can be
 * chained. GetData or GetDataAsync then returns an IHeadlinesResponse, with an optional session
 * and callback.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using MELTANO.Data.Core;
using Newtonsoft.Json;

namespace MELTANO.Data.Content.News
{
	public interface IHeadlinesDefinition
	{
		IHeadlinesDefinition Query(string query);

		/// <summary>
		/// Count takes a uint, so a negative count can't be expressed; 0 is a valid value, and this
		/// interface gives it no special meaning.
		/// </summary>
		IHeadlinesDefinition Count(uint count);

		/// <summary>
		/// Sort takes a Headlines.SortOrder, which the params view holds as nullable, so an unset
		/// sort stays null.
		/// </summary>
		IHeadlinesDefinition Sort(Headlines.SortOrder sort);

		IHeadlinesDefinition Closure(object closure);

		IHeadlinesResponse GetData(CancellationToken cancellationToken = default(CancellationToken));

		IHeadlinesResponse GetData(ISession session, CancellationToken cancellationToken = default(CancellationToken));

		/// <summary>
		/// The callback receives the response, the params view and a session.
		/// </summary>
		IHeadlinesResponse GetData(Action<IHeadlinesResponse, IHeadlinesDefinitionParams, ISession> cb, CancellationToken cancellationToken = default(CancellationToken));

		IHeadlinesResponse GetData(ISession session, Action<IHeadlinesResponse, IHeadlinesDefinitionParams, ISession> cb, CancellationToken cancellationToken = default(CancellationToken));

		Task<IHeadlinesResponse> GetDataAsync(CancellationToken cancellationToken = default(CancellationToken));

		Task<IHeadlinesResponse> GetDataAsync(ISession session, CancellationToken cancellationToken = default(CancellationToken));

		Task<IHeadlinesResponse> GetDataAsync(Action<IHeadlinesResponse, IHeadlinesDefinitionParams, ISession> cb, CancellationToken cancellationToken = default(CancellationToken));

		Task<IHeadlinesResponse> GetDataAsync(ISession session, Action<IHeadlinesResponse, IHeadlinesDefinitionParams, ISession> cb, CancellationToken cancellationToken = default(CancellationToken));

		IHeadlinesDefinitionParams Properties
		{
			get;
		}
	}
}
