/*
 * Turns parsed reply blocks into one record per instrument and keeps their row lists editable, so
 * streamed bars can be inserted or merged later. Both constructors build records through
 * BuildRecords. Table projects the records onto a DataTable, while InsertNewBar, UpdateFirstBar
 * and UpdateRecord edit rows in place by matching field names.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

using Newtonsoft.Json.Linq;

namespace MELTANO.Data.Content.Data
{
    /// <summary>
    /// Records (one per instrument) parsed from a reply, with the reply itself as Raw. Table is
    /// built from Records on each read, so it shows bars that streams inserted later. The data
    /// config may map header types to column types: {"column-types": {"number": "System.Double"}};
    /// other columns hold the plain values.
    /// </summary>
    internal class DataSet : IDataSet
    {
        private const string INSTRUMENT = "Instrument";

        private readonly JToken _dataConfig;

        public DataSet(JToken dataConfig, IDataSetResponseMsg responseMsg)
        {
            _dataConfig = dataConfig;
            Raw = responseMsg.Response.Data?.Raw;
            Errors = responseMsg.Errors;
            Records = BuildRecords(responseMsg.Records);
        }

        /// <summary>
        /// A data set from one {headers, data[, universe]} object, as streams publish them.
        /// </summary>
        public DataSet(JToken dataConfig, JObject data)
        {
            _dataConfig = dataConfig;
            Raw = data;
            // A null or malformed object yields a block with no headers or rows, so Records ends
            // up empty.
            Records = BuildRecords(new List<IDataSetMsg> { new DataSetMsg(data?["headers"] as JArray, data?["data"] as JArray, data?["universe"] as JArray) });
        }

        public JToken Raw { get; }

        public IList<IDataSetRecord> Records { get; }

        public JToken Errors { get; }

        /// <summary>
        /// Also true when there are no records, since All holds on an empty sequence.
        /// </summary>
        public bool IsEmpty => Records.All(record => record.Data.Count == 0);

        public DataTable Table
        {
            get
            {
                var table = new DataTable();
                foreach (var record in Records)
                {
                    // Columns are resolved per record because blocks may have different headers; a
                    // name already in the table is reused, so records share columns by name.
                    var columns = record.Fields.Select((field, i) => Column(table, field as JObject, i)).ToList();
                    foreach (var row in record.Data)
                    {
                        var dataRow = table.NewRow();
                        // A short row leaves the remaining cells DBNull, and cells beyond the
                        // headers are dropped.
                        for (int i = 0; i < columns.Count && i < row.Count; i++)
                        {
                            dataRow[columns[i]] = Value(row[i], columns[i].DataType);
                        }
                        table.Rows.Add(dataRow);
                    }
                }
                return table;
            }
        }

        private static IList<IDataSetRecord> BuildRecords(IList<IDataSetMsg> msgs)
        {
            var records = new List<IDataSetRecord>();
            foreach (var msg in msgs ?? new List<IDataSetMsg>())
            {
                foreach (var universe in msg.Universe ?? new List<JObject>())
                {
                    // An entry without Instrument maps to the empty key, which is where DataSetMsg
                    // files the rows of a block that has no instrument column.
                    var instrument = universe[INSTRUMENT]?.ToString() ?? "";
                    IList<JArray> rows = null;
                    msg.Data?.TryGetValue(instrument, out rows);
                    // An instrument listed in the universe but with no rows still gets a record,
                    // with an empty row list.
                    records.Add(new DataSetRecord(new DataSetUniverse(universe), msg.Headers ?? new JArray(), rows ?? new List<JArray>()));
                }
            }
            return records;
        }

        private DataColumn Column(DataTable table, JObject header, int index)
        {
            // Example: {title:"Close"} gives the name Close, and a null header at index 2 gives
            // Column2.
            var name = header?["name"]?.ToString() ?? header?["title"]?.ToString() ?? $"Column{index}";
            if (!table.Columns.Contains(name))
            {
                // The header type, or an empty key when it has none, is looked up in column-types.
                // A type name that cannot be resolved falls back to object, and an existing column
                // keeps its first type.
                var typeName = _dataConfig?["column-types"]?[header?["type"]?.ToString() ?? ""]?.ToString();
                var type = typeName is null ? typeof(object) : Type.GetType(typeName) ?? typeof(object);
                table.Columns.Add(new DataColumn(name, type) { Caption = header?["title"]?.ToString() ?? name });
            }
            return table.Columns[name];
        }

        private static object Value(JToken token, Type type)
        {
            // An empty string in a typed, non-string column becomes DBNull rather than a
            // conversion failure.
            if (token is null || token.Type == JTokenType.Null || (token.Type == JTokenType.String && type != typeof(string) && token.ToString().Length == 0))
                return DBNull.Value;
            // Untyped columns keep the raw JSON value, for example a long for an integer; arrays
            // or objects become their JSON text.
            if (type == typeof(object))
                return (token as JValue)?.Value ?? token.ToString();
            try
            {
                // A value that cannot convert, such as "abc" into System.Double, becomes DBNull.
                return token.ToObject(type);
            }
            catch (Exception)
            {
                return DBNull.Value;
            }
        }

        private IDataSetRecord FindRecord(string item)
        {
            return Records.FirstOrDefault(record => record.Universe.Instrument == item);
        }

        /// <summary>
        /// The row laid out in the record's fields: values are taken by field name, the
        /// instrument column gets the item, fields the source lacks stay null.
        /// </summary>
        private static JArray MapRow(IDataSetRecord record, string item, JArray sourceFields, JArray sourceRow)
        {
            // Source values are looked up by exact field name, while the instrument column is
            // matched ignoring case. Example: record fields [Instrument, Volume, Open], source
            // fields [Close, Volume] and source row [10, 500] give [item, 500, null].
            var names = sourceFields.Select(f => f["name"]?.ToString()).ToList();
            var row = new JArray();
            foreach (var field in record.Fields)
            {
                var name = field["name"]?.ToString();
                var index = names.IndexOf(name);
                row.Add(string.Equals(name, INSTRUMENT, StringComparison.OrdinalIgnoreCase) ? new JValue(item)
                    : index >= 0 && index < sourceRow.Count ? sourceRow[index].DeepClone() : JValue.CreateNull());
            }
            return row;
        }

        void IDataSet.InsertNewBar(string item, IDataSet data)
        {
            var record = FindRecord(item);
            if (record is null)
                return;

            // Newest bar first: the inserted rows go to the top, in their own order.
            var position = 0;
            foreach (var source in data.Records)
            {
                foreach (var row in source.Data)
                {
                    // The position runs across all source records, so existing rows [A] with
                    // inserted rows [X, Y] become [X, Y, A].
                    record.Data.Insert(position++, MapRow(record, item, source.Fields, row));
                }
            }
        }

        void IDataSet.UpdateFirstBar(string item, IDataSet data)
        {
            var record = FindRecord(item);
            // Only the first row of the first source record that has rows is copied, into the
            // record's first row.
            var source = data.Records.FirstOrDefault(r => r.Data.Count > 0);
            if (record is null || record.Data.Count == 0 || source is null)
                return;

            CopyFields(source.Data[0], source.Fields, record.Data[0], record.Fields);
        }

        JArray IDataSet.GetFirstRecord(string item)
        {
            return FindRecord(item)?.Data.FirstOrDefault();
        }

        /// <summary>
        /// Finds the row whose key (the first field that is not the instrument) equals the given
        /// record's key, within the record's instrument when the headers name one, and overwrites
        /// the fields the headers name.
        /// </summary>
        void IDataSet.UpdateRecord(JArray record, JArray headers)
        {
            var names = headers.Select(h => h["name"]?.ToString()).ToList();
            var instrumentIndex = names.FindIndex(n => string.Equals(n, INSTRUMENT, StringComparison.OrdinalIgnoreCase));
            // Example: headers [Instrument, Date, Close] give instrumentIndex 0 and keyIndex 1, so
            // the target row is found by its Date cell.
            var keyIndex = names.FindIndex(n => !string.Equals(n, INSTRUMENT, StringComparison.OrdinalIgnoreCase));
            // Headers with nothing besides the instrument, or a record too short to hold the key,
            // change nothing.
            if (keyIndex < 0 || keyIndex >= record.Count)
                return;

            var instrument = instrumentIndex >= 0 ? record[instrumentIndex]?.ToString() : null;
            foreach (var target in Records.Where(r => instrument is null || r.Universe.Instrument == instrument))
            {
                // The key is located by name in the target's own headers, since its column order
                // may differ from the update's.
                var targetKey = target.Fields.Select(f => f["name"]?.ToString()).ToList().IndexOf(names[keyIndex]);
                // Key cells compare as JSON values with DeepEquals, so 1 and "1" do not match.
                var row = targetKey < 0 ? null : target.Data.FirstOrDefault(r => targetKey < r.Count && JToken.DeepEquals(r[targetKey], record[keyIndex]));
                if (row != null)
                {
                    CopyFields(record, headers, row, target.Fields);
                    // Only the first matching row across the searched records is updated.
                    return;
                }
            }
        }

        private static void CopyFields(JArray source, JArray sourceFields, JArray target, JArray targetFields)
        {
            // Source fields absent from the target are skipped, as are cells past the end of
            // either row. Copied values are deep-cloned, so the target shares no tokens with the
            // source.
            var names = targetFields.Select(f => f["name"]?.ToString()).ToList();
            for (int i = 0; i < sourceFields.Count && i < source.Count; i++)
            {
                var index = names.IndexOf(sourceFields[i]["name"]?.ToString());
                if (index >= 0 && index < target.Count && !string.Equals(names[index], INSTRUMENT, StringComparison.OrdinalIgnoreCase))
                {
                    target[index] = source[i].DeepClone();
                }
            }
        }
    }
}
