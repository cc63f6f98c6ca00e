/*
 * A derivation rule with operation and source strings that looks up a field's value in a list of
 * tables, possibly returning null.
 */
using Newtonsoft.Json.Linq;
using System.Collections.Generic;

namespace MELTANO.Data.Content.HistoricalPricing.TSI.Metadata
{
    internal interface IDerivationRule
    {
        public string Operation { get; }

        public string Source { get; }

        public JValue? FindValueInSet(IList<ITSTable> set, string field);
    }
}
