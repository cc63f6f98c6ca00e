/*
 * A disposable stream for machine-readable news, with one chainable handler registration per
 * message kind: stories, asset analytics, event analytics, generic events, status and errors.
 */
using System;
using MELTANO.Data.Delivery.Stream;
using Newtonsoft.Json.Linq;

namespace MELTANO.Data.Content.News
{
	public interface IMRNStream : IStream, IDisposable
	{
		IMRNStream OnNewsStory(Action<IMRNStoryData, IMRNStream> newsCb);

		IMRNStream OnNewsAnalyticsAssets(Action<IMRNAnalyticsData, IMRNStream> newsCb);

		/// <summary>
		/// Asset analytics and event analytics share the IMRNAnalyticsData callback type.
		/// </summary>
		IMRNStream OnNewsAnalyticsEvents(Action<IMRNAnalyticsData, IMRNStream> newsCb);

		IMRNStream OnNewsGenericEvents(Action<JObject, IMRNStream> newsCb);

		IMRNStream OnStatus(Action<JObject, IMRNStream> statusCb);

		IMRNStream OnError(Action<JObject, IMRNStream> errorCb);

		IMRNDefinitionParams Definition
		{
			get;
		}
	}
}
