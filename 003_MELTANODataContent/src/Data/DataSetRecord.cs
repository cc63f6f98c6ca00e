using System.Collections.Generic;

using Newtonsoft.Json.Linq;

namespace MELTANO.Data.Content.Data
{
    /// <summary>
    /// One instrument's rows; Fields are the headers of the block the rows came from.
    /// </summary>
    internal class DataSetRecord : IDataSetRecord
    {
        public DataSetRecord(IDataSetUniverse universe, JArray fields, IList<JArray> data)
        {
            Universe = universe;
            Fields = fields;
            Data = data;
        }

        public IDataSetUniverse Universe { get; }
        public JArray Fields { get; }
        public IList<JArray> Data { get; }
    }

    /// <summary>
    /// A universe entry {Instrument, CommonName, PermID, Currency}; missing keys read as null.
    /// </summary>
    internal class DataSetUniverse : IDataSetUniverse
    {
        private readonly JObject _entry;

        public DataSetUniverse(JObject entry)
        {
            _entry = entry ?? new JObject();
        }

        public string Instrument => _entry[nameof(Instrument)]?.ToString();
        public string CommonName => _entry[nameof(CommonName)]?.ToString();
        public string PermID => _entry[nameof(PermID)]?.ToString();
        public string Currency => _entry[nameof(Currency)]?.ToString();
    }
}
