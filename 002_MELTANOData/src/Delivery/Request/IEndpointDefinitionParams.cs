using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace MELTANO.Data.Delivery.Request
{
    /// <summary>
    /// The values collected by an <see cref="IEndpointDefinition"/>.
    /// </summary>
    public interface IEndpointDefinitionParams
    {
        IDictionary<string, List<string>> Header { get; }

        IDictionary<string, string> Path { get; }

        IList<string> ValuePath { get; }

        IDictionary<string, List<string>> Query { get; }

        JObject Body { get; }

        Uri Uri { get; }

        string Url { get; }

        EndpointRequest.Method Method { get; }

        object Closure { get; }

        /// <summary>
        /// All parameters as one JSON object.
        /// </summary>
        JObject Parameters { get; }
    }
}
