using System;
using System.Collections.Generic;
using System.Linq;

namespace MELTANO.Data.Content.HistoricalPricing
{
    /// <summary>
    /// Historical events: the trades and quotes of an instrument, one row per tick.
    /// </summary>
    public static class Events
    {
        /// <summary> Category of tick history </summary>
        public enum EventType
        {
            Trade,
            Quote
        }

        /// <summary>
        /// Adjustment methods applied to historical values. Summaries take the same list (the COM
        /// library casts its own adjustments enum to this one by value); qualifiers applies to
        /// events only.
        /// </summary>
        public enum Adjustments
        {
            unadjusted,
            exchangeCorrection,
            manualCorrection,
            CCH,
            CRE,
            RPO,
            RTS,
            qualifiers
        }

        public static IEventsDefinition Definition(params string[] universe)
        {
            return new EventsDefinition(universe);
        }

        public static IEventsDefinition Definition(IEnumerable<string> universe)
        {
            return new EventsDefinition(universe.ToArray());
        }

        public static IEventsDefinition Definition()
        {
            return new EventsDefinition(Array.Empty<string>());
        }
    }
}
