/*
 * Static entry point that creates pricing definitions from item names given as arguments, as any
 * sequence or not at all, and holds a process-wide snapshot limit.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MELTANO.Data.Content.Pricing
{
    public static class Pricing
    {
        public static IPricingDefinition Definition(params string[] universe)
        {
            return new PricingDefinition(universe);
        }

        // a value for limit request for snapshot
        public static int SnapshotLimit { get; set; } = 100;

        public static IPricingDefinition Definition(IEnumerable<string> universe)
        {
            return new PricingDefinition(universe.ToArray());
        }

        /// <summary>
        /// An empty universe is passed rather than null.
        /// </summary>
        public static IPricingDefinition Definition()
        {
            return new PricingDefinition(Array.Empty<string>());
        }
    }
}
