/*
 * Normalizes a built query for assignment to UriBuilder.Query. A null builder throws, empty
 * content yields an empty string, and a leading '?' is dropped.
 */
using System;
using System.Text;

namespace MELTANO.Data.Delivery.Request
{
	internal static class StringBuilderExtensions
	{
		public static string ToQueryString(this StringBuilder builder)
		{
			if (builder == null)
				throw new ArgumentNullException("builder", "Your Query Builder cannot be null");

			var createString = builder.ToString();
			if (string.IsNullOrEmpty(createString))
				return string.Empty;

			// E.g. "?a=1&b=2" becomes "a=1&b=2".
			if (createString.StartsWith("?"))
				return createString.Substring(1);

			return createString;
		}
	}
}
