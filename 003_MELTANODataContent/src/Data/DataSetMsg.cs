using System;
using System.Collections.Generic;
using System.Linq;

using Newtonsoft.Json.Linq;

namespace MELTANO.Data.Content.Data
{
    /// <summary>
    /// One block of rows with its headers, grouped by instrument. The instrument column is the
    /// header named "instrument" (any case); without one, all rows go to a single unnamed
    /// instrument whose universe entry is empty.
    /// </summary>
    internal class DataSetMsg : IDataSetMsg
    {
        private const string INSTRUMENT = "Instrument";

        public IDictionary<string, IList<JArray>> Data { get; } = new Dictionary<string, IList<JArray>>();
        public JArray Headers { get; }
        public IList<JObject> Universe { get; } = new List<JObject>();
        public int InstrumentOrdinal { get; }
        public bool IsEmpty { get; }

        /// <param name="headers">[{name, title, type}]</param>
        /// <param name="data">rows, each in header order</param>
        /// <param name="universe">optional [{Instrument, CommonName, PermID, Currency}]</param>
        public DataSetMsg(JArray headers, JArray data, JArray universe)
        {
            Headers = headers ?? new JArray();
            InstrumentOrdinal = Headers.Select(h => h["name"]?.ToString()).ToList()
                .FindIndex(name => string.Equals(name, INSTRUMENT, StringComparison.OrdinalIgnoreCase));

            foreach (var entry in universe?.OfType<JObject>() ?? Enumerable.Empty<JObject>())
            {
                AddInstrument(entry[INSTRUMENT]?.ToString(), entry);
            }

            var rows = data?.OfType<JArray>().ToList() ?? new List<JArray>();
            foreach (var row in rows)
            {
                var instrument = InstrumentOrdinal >= 0 && InstrumentOrdinal < row.Count ? row[InstrumentOrdinal].ToString() : "";
                AddInstrument(instrument, instrument.Length > 0 ? new JObject { { INSTRUMENT, instrument } } : new JObject());
                Data[instrument].Add(row);
            }
            IsEmpty = rows.Count == 0;
        }

        private void AddInstrument(string instrument, JObject entry)
        {
            if (instrument != null && !Data.ContainsKey(instrument))
            {
                Data[instrument] = new List<JArray>();
                Universe.Add(entry);
            }
        }
    }
}
