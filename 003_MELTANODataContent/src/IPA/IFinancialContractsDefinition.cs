/*
 * Declares a financial contracts request that holds a raw JSON request and a closure. The request
 * can be fetched once, either synchronously or as a Task, or opened as a stream. Both setters
 * return the same interface, so they can be chained before GetData, GetDataAsync or GetStream is
 * called.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using MELTANO.Data.Content.Data;
using MELTANO.Data.Core;
using MELTANO.Data.Delivery.Stream;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MELTANO.Data.Content.IPA
{
	public interface IFinancialContractsDefinition
	{
		/// <summary>
		/// Takes the whole request body as one JObject instead of typed fields.
		/// </summary>
		IFinancialContractsDefinition NativeRequestParams(JObject request);
		IFinancialContractsDefinition Closure(object closure);

		IDataSetResponse GetData(CancellationToken cancellationToken = default(CancellationToken));

		IDataSetResponse GetData(ISession session, CancellationToken cancellationToken = default(CancellationToken));

		/// <summary>
		/// The callback receives the response, the definition's params (the same type that
		/// Properties returns) and a session.
		/// </summary>
		IDataSetResponse GetData(Action<IDataSetResponse, IFinancialContractsDefinitionParams, ISession> cb, CancellationToken cancellationToken = default(CancellationToken));

		IDataSetResponse GetData(ISession session, Action<IDataSetResponse, IFinancialContractsDefinitionParams, ISession> cb, CancellationToken cancellationToken = default(CancellationToken));

		Task<IDataSetResponse> GetDataAsync(CancellationToken cancellationToken = default(CancellationToken));

		Task<IDataSetResponse> GetDataAsync(ISession session, CancellationToken cancellationToken = default(CancellationToken));

		Task<IDataSetResponse> GetDataAsync(Action<IDataSetResponse, IFinancialContractsDefinitionParams, ISession> cb, CancellationToken cancellationToken = default(CancellationToken));

		Task<IDataSetResponse> GetDataAsync(ISession session, Action<IDataSetResponse, IFinancialContractsDefinitionParams, ISession> cb, CancellationToken cancellationToken = default(CancellationToken));

		/// <summary>
		/// The stream variant returns an IFinancialContractsStream instead of a one-off response.
		/// </summary>
		IFinancialContractsStream GetStream();

		IFinancialContractsStream GetStream(ISession session);

		IFinancialContractsDefinitionParams Properties
		{
			get;
		}
	}
}
