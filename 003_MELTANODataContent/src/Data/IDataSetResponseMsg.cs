/*
 * Pairs the raw endpoint response with its parsed messages and any error token;
 * ProcessResponseAsync chooses which implementation builds it.
 */
using System.Collections.Generic;

using Newtonsoft.Json.Linq;

using MELTANO.Data.Delivery.Request;

namespace MELTANO.Data.Content.Data
{
    internal interface IDataSetResponseMsg
    {
        IEndpointResponse Response { get; }

        IList<IDataSetMsg> Records { get; }

        JToken Errors { get; }
    }
}
