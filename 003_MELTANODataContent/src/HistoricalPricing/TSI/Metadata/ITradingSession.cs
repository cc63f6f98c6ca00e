/*
 * One trading session. It tests a raw long time value, or a date-time under a session mask,
 * summarizes timestamps, and gives week start and end.
 */
using System;

namespace MELTANO.Data.Content.HistoricalPricing.TSI.Metadata
{
    internal interface ITradingSession
    {
        bool InSession(long timeval);
        bool InSession(DateTime datetime, int sessionMask);
        bool TrySummarizeTimestamp(DateTime datetime, out DateTime? date);
        int StartOfWeek { get; }
        int EndOfWeek { get; }

    }
}
