using System;
using System.Collections.Generic;
using System.Linq;

namespace MELTANO.Data.Content.HistoricalPricing
{
    /// <summary>
    /// Historical summaries: interday bars (daily and longer) and intraday bars (minutes and hours).
    /// </summary>
    public static class Summaries
    {
        /// <summary>
        /// The summary interval. The order is fixed: the COM library casts its own interval enum to
        /// this one by position.
        /// </summary>
        public enum Interval
        {
            P1D,
            P7D,
            P1W,
            P1M,
            P3M,
            P12M,
            P1Y,
            PT1M,
            PT5M,
            PT10M,
            PT30M,
            PT60M,
            PT1H,
            /// <summary> Tick events: used by callers to choose Events instead of Summaries </summary>
            Event
        }

        /// <summary> Whether a bar is stamped with the start or the end of its period </summary>
        public enum TimestampLabel
        {
            startPeriod,
            endPeriod
        }

        public static ISummariesDefinition Definition(params string[] universe)
        {
            return new SummariesDefinition(universe);
        }

        public static ISummariesDefinition Definition(IEnumerable<string> universe)
        {
            return new SummariesDefinition(universe.ToArray());
        }

        public static ISummariesDefinition Definition()
        {
            return new SummariesDefinition(Array.Empty<string>());
        }
    }
}
