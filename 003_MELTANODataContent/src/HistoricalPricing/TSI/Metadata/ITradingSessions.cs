/*
 * Sessions as a group. It tests a date-time, summarizes timestamps to a nullable date, and gives
 * week start and end.
 */
using System;

namespace MELTANO.Data.Content.HistoricalPricing.TSI.Metadata
{
    internal interface ITradingSessions
    {
        bool InSession(DateTime datetime);
        bool TrySummarizeTimestamp(DateTime datetime, out DateTime? date);
        int StartOfWeek { get; }
        int EndOfWeek { get; }
    }
}
