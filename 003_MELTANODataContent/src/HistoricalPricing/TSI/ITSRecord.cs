/*
 * One timestamped record with a sequence number, a type, an optional annotation, qualifier actions
 * and market rules, and a table of field names to JSON values. Fields can be appended by name or
 * by market rule field, removed and looked up. Helpers test trading-session membership, emptiness
 * and whether the record is blended relative to a given date.
 */
using MELTANO.Data.Content.HistoricalPricing.TSI.Metadata;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;

namespace MELTANO.Data.Content.HistoricalPricing.TSI
{
    internal interface ITSRecord
    {
        DateTime Timestamp { get; }
        Int32 MsgSeqNum { get; }
        String Type { get; }

        String? Annotation { get; }
        /// <summary>
        /// QualifierActions is the only settable member, so it can be assigned after the record is
        /// built.
        /// </summary>
        IList<int>? QualifierActions { get; set; }
        IFieldAssignments? MarketRules { get; }

        IDictionary<String, JValue> Table { get; }

        void Append(IMarketRuleField field, JValue value);
        void Append(String field, JValue value);

        void Remove(String field);

        bool TryGetField(String field, out JValue? value);

        bool IsInTradingSession(ITradingSessions tradingSessions, bool interday);

        bool IsEmpty();

        bool IsBlended(DateTime historicalBlendedDate);
    }
}
