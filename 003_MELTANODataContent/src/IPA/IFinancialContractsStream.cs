/*
 * Streaming counterpart of the contracts definition. It offers callbacks for responses, updates
 * and state, plus a cached snapshot and the field list, and it is disposable.
 */
using System;
using MELTANO.Data.Delivery.Stream;
using Newtonsoft.Json.Linq;

namespace MELTANO.Data.Content.IPA
{
	public interface IFinancialContractsStream : IStream, IDisposable
	{
		/// <summary>
		/// Each handler registration returns the stream, so registrations can be chained.
		/// </summary>
		IFinancialContractsStream OnResponse(Action<JArray, IFinancialContractsStream> cb);

		IFinancialContractsStream OnUpdate(Action<JArray, IFinancialContractsStream> cb);
		IFinancialContractsStream OnState(Action<JObject, IFinancialContractsStream> cb);
		JArray GetCacheSnapshot { get; }
		JArray Fields { get; }

		IFinancialContractsDefinitionParams Definition
		{
			get;
		}
	}
}
