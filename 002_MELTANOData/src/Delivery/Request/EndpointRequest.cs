using MELTANO.Data.Core;

namespace MELTANO.Data.Delivery.Request
{
	/// <summary>
	/// Endpoint to be requested
	/// </summary>
	public static class EndpointRequest
	{
		/// <summary>
		/// Http Method
		/// </summary>
		public enum Method
		{
			/// <summary>
			/// HTTP GET request
			/// </summary>
			GET = 0,
			/// <summary>
			/// HTTP POST request
			/// </summary>
			POST = 1,
			/// <summary>
			/// HTTP DELETE request
			/// </summary>
			DELETE = 2,
			/// <summary>
			/// HTTP PUT request
			/// </summary>
			PUT = 3
		}

		/// <summary>
		/// Create an endpoint definition with the target URL
		/// </summary>
		/// <param name="endpointUrl">web link for the endpoint</param>
		/// <returns>An EndpointDefinition with the target's URL agreed upon</returns>
		public static IEndpointDefinition Definition(string endpointUrl)
		{
			return new EndpointDefinition(endpointUrl);
		}

		/// <summary>
		/// Create an endpoint definition with the target URI
		/// </summary>
		/// <param name="endpointUri">uri for the endpoint</param>
		/// <returns>An EndpointDefinition with the target's URI agreed upon</returns>
		public static IEndpointDefinition Definition(System.Uri endpointUri)
		{
			return new EndpointDefinition(endpointUri);
		}

		/// <summary>
		/// Create an empty endpoint definition
		/// </summary>
		/// <returns>An EndpointDefinition with no default settings</returns>
		/// <remarks>You will need to set the URL value through IEndpointDefinition.Url method for a valid request</remarks>
		public static IEndpointDefinition Definition()
		{
			return new EndpointDefinition();
		}

		internal static IEndpointDefinition Definition(ISession session, string api, string endpoint)
		{
			return new EndpointDefinition(session, api, endpoint);
		}

	}
}
