/*
 * A table of field names to JSON values that carries a timestamp, a key field, a blending rtl and
 * a sequence number. It can be updated, inserted into or filtered using either a record or another
 * table. FilterNullValues returns an ITSTable, while FilterFields works from a list of qualifier
 * actions. TryGetField returns a value that may be null.
 */
using MELTANO.Data.Content.HistoricalPricing.TSI.Metadata;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;

namespace MELTANO.Data.Content.HistoricalPricing.TSI
{
    internal interface ITSTable
    {
        DateTime Timestamp { get; }
        string KeyField { get; }
        int BlendingRtl { get; }
        int MsgSeqNum { get; }
        IDictionary<String, JValue> Table { get; }

        void Add(string key, JValue value);
        void Remove(string key);
        void Update(ITSRecord record);
        void Update(ITSTable table);
        void Insert(ITSRecord record);
        void Insert(ITSTable table);
        void Filter(ITSRecord record);
        void Filter(ITSTable table);
        bool ContainsKey(string key);
        bool IsEmpty();
        ITSTable FilterNullValues();
        void FilterFields(IList<int> qualifierActions);
        bool TryGetField(string name, out JValue? value);
    }
}
