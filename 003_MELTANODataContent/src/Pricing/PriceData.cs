/*
 * Holds the latest state of one priced item built from JSON messages: the raw message, its Fields
 * object and its State. Refreshes replace or merge the fields depending on ClearCache, updates
 * merge, and the Raw getter writes the current State and Fields back into the raw message before
 * returning it.
 */
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;

namespace MELTANO.Data.Content.Pricing
{
    internal class PriceData : IPriceData
    {
        private JToken _raw;

        private JObject DataFields { get; set; }

        /// <summary>
        /// A null message leaves every member unset; the item name comes from Key.Name when
        /// present.
        /// </summary>
        public PriceData(JToken data)
        {
            if (data == null)
            {
                return;
            }
            RefreshData(data as JObject);
            if (data["Key"] is JObject key)
            {
                ItemName = key["Name"]?.ToString();
            }
        }

        /// <summary>
        /// Copies another item with only the requested fields; on success the raw message is
        /// deep-cloned and its Fields replaced by that subset, otherwise only status and name are
        /// kept.
        /// </summary>
        public PriceData(IPriceData mp, string[] fields)
        {
            Status = mp.Status;
            IsSuccess = mp.IsSuccess;
            if (IsSuccess)
            {
                DataFields = mp.Fields(fields) as JObject;
                _raw = mp.Raw?.DeepClone();
                Raw["Fields"] = DataFields;
            }
            ItemName = mp.ItemName;
        }

        public int? ID => _raw?["ID"]?.ToObject<int>();

        public JToken this[string fieldName] => DataFields?[fieldName];

        public string ItemName { get; }

        public JObject Status { get; private set; }

        public bool IsSuccess { get; private set; }

        public bool IsOpen
        {
            get
            {
                string cvtValue = _raw?.SelectToken(path: "State.Stream")?.ToString();
                // Compares State.Stream with "open" ignoring case; false when there is no raw
                // message or no stream state.
                return cvtValue != null && cvtValue.ToLower() == "open";
            }
        }

        public JToken Raw
        {
            // Each read writes the current Status and fields into the stored raw message, so it
            // reflects merged updates.
            get
            {
                if (_raw != null)
                {
                    _raw["State"] = Status;
                    _raw["Fields"] = DataFields;
                }
                return _raw;
            }
        }

        /// <summary>
        /// Null values in incoming fields overwrite existing ones instead of being ignored.
        /// </summary>
        private static JsonMergeSettings MergeSettings { get; } = new JsonMergeSettings
            { MergeNullValueHandling = Newtonsoft.Json.Linq.MergeNullValueHandling.Merge };

        public JToken Fields(params string[] fields)
        {
            var result = new JObject();
            // A null list returns a deep copy of all fields; otherwise each named field is copied,
            // as null when absent, and a repeated name makes JObject.Add throw.
            if (fields == null)
            {
                result = DataFields.DeepClone() as JObject;
            }
            else
            {
                foreach (var field in fields)
                {
                    result.Add(field, DataFields?[field]);
                }
            }

            return result;
        }

        public JToken Fields(System.Collections.Generic.IEnumerable<string> fields)
        {
            return Fields(fields?.ToArray());
        }

        public JToken Fields()
        {
            // Returns the live fields object, not a copy.
            return DataFields;
        }

        internal void UpdateFields(JObject update)
        {
            if (update == null)
            {
                return;
            }

            if (update["Fields"] is not JObject fields)
            {
                return;
            }

            if (DataFields == null)
            {
                // The first update adopts the incoming fields object itself.
                DataFields = fields;
                return;
            }

            DataFields.Merge(fields, MergeSettings);
        }

        internal void UpdateStatus(JObject status)
        {
            if (status == null)
            {
                return;
            }

            // Success is true only for a message whose Type is Refresh.
            IsSuccess = status["Type"]?.ToString() == "Refresh";
            Status = status["State"] as JObject;
        }

        /// <summary>
        /// A refresh with ClearCache false merges into existing fields; ClearCache true or absent
        /// replaces the raw message and fields, as does any refresh arriving before fields exist.
        /// </summary>
        internal void RefreshData(JObject refresh)
        {
            if (refresh == null)
            {
                return;
            }

            // if Fields empty then refresh all Fields
            if (DataFields == null || refresh["ClearCache"] == null || refresh["ClearCache"].Value<bool>())
            {
                _raw = refresh;
                DataFields = refresh["Fields"] as JObject;
            }
            else
            {
                DataFields.Merge(refresh["Fields"], MergeSettings);
            }

            UpdateStatus(refresh);
        }

        public override string ToString()
        {
            var sb = new StringBuilder();
            sb.AppendLine("{");
            sb.AppendLine($"\tItem: {ItemName}");
            sb.AppendLine($"\tIsSuccess: {IsSuccess}");
            sb.AppendLine($"\tIsOpen: {IsOpen}");
            sb.AppendLine($"\tStatus: {Status}");
            sb.AppendLine($"\tData: {Fields()}");
            sb.AppendLine("}");
            return sb.ToString();
        }
    }
}
