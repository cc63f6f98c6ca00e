/*
 * Shared news item shape: title; lists of sources, languages, subjects and RIC codes; creation and
 * update times; and the raw JSON object.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace MELTANO.Data.Content.News
{
	public interface INewsItem
	{
		string HeadlineTitle { get; }

		IList<string> Sources { get; }

		IList<string> Languages { get; }

		IList<string> Subjects { get; }

		IList<string> RICCodes { get; }

		DateTime CreationDate { get; }

		DateTime UpdateDate { get; }

		JObject Raw { get; }
	}
}
