/*
 * Declares a volatility surface request built from a raw JObject and a closure. It can be fetched
 * synchronously or as a Task, with or without an explicit session and callback. The setters return
 * the same interface, so they chain before GetData or GetDataAsync; unlike the contracts
 * definition, there is no GetStream.
 */
using System.Threading;
using System.Threading.Tasks;
using MELTANO.Data.Content.Data;
using MELTANO.Data.Core;
using MELTANO.Data.Delivery.Stream;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MELTANO.Data.Content.IPA
{
	public interface IVolatilitySurfaceDefinition
	{
		IVolatilitySurfaceDefinition NativeRequestParams(JObject request);
		IVolatilitySurfaceDefinition Closure(object closure);

		IDataSetResponse GetData(CancellationToken cancellationToken = default(CancellationToken));

		IDataSetResponse GetData(ISession session, CancellationToken cancellationToken = default(CancellationToken));

		/// <summary>
		/// Callbacks receive IFinancialContractsDefinitionParams, the same type that Properties
		/// returns here, not IVolatilitySurfaceDefinitionParams.
		/// </summary>
		IDataSetResponse GetData(System.Action<IDataSetResponse, IFinancialContractsDefinitionParams, ISession> cb, CancellationToken cancellationToken = default(CancellationToken));

		IDataSetResponse GetData(ISession session, System.Action<IDataSetResponse, IFinancialContractsDefinitionParams, ISession> cb, CancellationToken cancellationToken = default(CancellationToken));

		Task<IDataSetResponse> GetDataAsync(CancellationToken cancellationToken = default(CancellationToken));

		Task<IDataSetResponse> GetDataAsync(ISession session, CancellationToken cancellationToken = default(CancellationToken));

		Task<IDataSetResponse> GetDataAsync(System.Action<IDataSetResponse, IFinancialContractsDefinitionParams, ISession> cb, CancellationToken cancellationToken = default(CancellationToken));

		Task<IDataSetResponse> GetDataAsync(ISession session, System.Action<IDataSetResponse, IFinancialContractsDefinitionParams, ISession> cb, CancellationToken cancellationToken = default(CancellationToken));

		/// <summary>
		/// Properties also uses the financial contracts params type, whose two members,
		/// NativeRequestParams and Closure, match those of IVolatilitySurfaceDefinitionParams.
		/// </summary>
		IFinancialContractsDefinitionParams Properties
		{
			get;
		}
	}
}
