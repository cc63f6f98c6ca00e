using Newtonsoft.Json.Linq;
using System.Collections.Generic;

namespace MELTANO.Data.Content.Pricing
{
    /// <summary>
    /// Chain data.
    /// </summary>
    public interface IChainData
    {
        /// <summary>
        /// Chain display name.
        /// </summary>
        string DisplayName { get; }

        /// <summary>
        /// Chain constituents.
        /// </summary>
        IList<string> Constituents { get; }

        /// <summary>
        /// Raw data response.
        /// </summary>
        JToken Raw { get; }
    }
}
