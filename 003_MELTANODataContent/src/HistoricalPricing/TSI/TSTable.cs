/*
 * Holds one row of named JValue fields, one of which is the key field. From the key field, or
 * failing that a datetime column, the row derives a UTC Timestamp; an integer key also becomes
 * BlendingRtl. Rows are built from a single key value, from parallel data and header arrays, or by
 * deep copy. Filter, Update and Insert move field values between this row and other tables or
 * records. Insert and Add on the key field re-derive the timestamp.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using static MELTANO.Data.Content.HistoricalPricing.TSI.Rules;
using Newtonsoft.Json.Linq;
using NLog;

namespace MELTANO.Data.Content.HistoricalPricing.TSI
{
	internal class TSTable : ITSTable
	{
		private static readonly Logger logger = LogManager.GetCurrentClassLogger();

		public DateTime Timestamp => _timestamp;

		public int BlendingRtl => _blendingRtl;

		public IDictionary<string, JValue> Table => _dataTable;

		public string KeyField => _keyField;

		/// <summary>
		/// Fallback columns for the timestamp, tried in this order when the key field holds no
		/// date.
		/// </summary>
		private static readonly List<string> _datetimeKeys = new List<string> { "COLLECT_DATETIME", "SOURCE_DATETIME" };

		private readonly Dictionary<string, JValue> _dataTable;

		private readonly string _keyField;

		private int _blendingRtl;

		private readonly int _msgSeqNum;

		/// <summary>
		/// Keeps the construction time if no field ever yields a date.
		/// </summary>
		private DateTime _timestamp = DateTime.UtcNow;

		public int MsgSeqNum => _msgSeqNum;

		/// <summary>
		/// Starts a row holding only the key field, so IsEmpty is true until more fields are added.
		/// </summary>
		public TSTable(string keyField, JValue keyData, int msgSeqNum = 0)
		{
			_keyField = keyField;
			_msgSeqNum = msgSeqNum;
			_dataTable = new Dictionary<string, JValue> { [keyField] = keyData };
			DefineKeys();
		}

		/// <summary>
		/// Header i's "name" is paired with data element i. "Instrument" columns are dropped, and a
		/// data array shorter than the headers leaves null values. Errors such as a duplicate
		/// header name are logged per column, and the loop goes on.
		/// </summary>
		public TSTable(JArray data, JArray headers, string keyField)
		{
			_keyField = keyField;
			_dataTable = new Dictionary<string, JValue>();
			int count = headers?.Count ?? 0;
			for (int i = 0; i < count; i++)
			{
				try
				{
					string key = headers[i]?["name"].ToString();
					if (key != null && key != "Instrument")
					{
						_dataTable.Add(key, data.ElementAtOrDefault(i) as JValue);
					}
				}
				catch (Exception ex)
				{
					logger.Error(ex, string.Format("Failed to create TS Table.  Misaligned header and data. Data Len: {0}.  Header Len: {1}", data.Count, headers.Count));
				}
			}
			DefineKeys();
		}

		/// <summary>
		/// Copies every value into a new JValue, turning C# null entries into JSON null tokens. The
		/// derived timestamp and BlendingRtl are copied rather than recomputed.
		/// </summary>
		public TSTable(TSTable dataTable)
		{
			_dataTable = new Dictionary<string, JValue>();
			foreach (KeyValuePair<string, JValue> kvp in dataTable._dataTable)
			{
				if (kvp.Value == null)
				{
					_dataTable.Add(kvp.Key, JValue.CreateNull());
				}
				else
				{
					_dataTable.Add(kvp.Key, new JValue(kvp.Value));
				}
			}
			_timestamp = dataTable._timestamp;
			_blendingRtl = dataTable._blendingRtl;
			_keyField = dataTable._keyField;
			_msgSeqNum = dataTable._msgSeqNum;
		}

		public void Add(string key, JValue value)
		{
			// Dictionary.Add throws if the key already exists. Only the key field triggers
			// re-deriving Timestamp and BlendingRtl.
			_dataTable.Add(key, value);
			if (key == _keyField)
			{
				DefineKeys();
			}
		}

		public void Remove(string key)
		{
			_dataTable.Remove(key);
		}

		/// <summary>
		/// Mutates this row and returns it. Keys are gathered first because removing entries while
		/// enumerating the dictionary would throw.
		/// </summary>
		public ITSTable FilterNullValues()
		{
			List<string> badKeys = new List<string>();
			foreach (KeyValuePair<string, JValue> function in _dataTable)
			{
				if (function.Value == null || function.Value.Type == JTokenType.Null)
				{
					badKeys.Add(function.Key);
				}
			}

			foreach (string key in badKeys)
			{
				_dataTable.Remove(key);
			}
			return this;
		}

		/// <summary>
		/// Removes from the record every field this row holds, except the key field.
		/// </summary>
		public void Filter(ITSRecord record)
		{
			foreach (string key in from x in _dataTable
				select x.Key into y
				where y != _keyField
				select y)
			{
				record.Remove(key);
			}
		}

		public void Filter(ITSTable table)
		{
			foreach (string key in from x in _dataTable
				select x.Key into y
				where y != _keyField
				select y)
			{
				table.Remove(key);
			}
		}

		public void Update(ITSRecord record)
		{
			// Only fields already in this row are overwritten, from a snapshot of keys so the
			// dictionary can be written while looping. The key field and the derived timestamp
			// stay unchanged.
			foreach (string key in _dataTable.Keys.ToList())
			{
				if (key != KeyField && record.TryGetField(key, out var val))
				{
					_dataTable[key] = new JValue(val);
				}
			}
		}

		public void Update(ITSTable table)
		{
			foreach (string key in _dataTable.Keys.ToList())
			{
				if (key != KeyField && table.TryGetField(key, out var val))
				{
					_dataTable[key] = new JValue(val);
				}
			}
		}

		public void Insert(ITSRecord record)
		{
			// The key field takes the record's timestamp as a date value. Every other field is
			// either copied from the record or set to JSON null. Afterward, DefineKeys reads the
			// new date from the key field.
			_dataTable[_keyField] = new JValue(record.Timestamp);
			foreach (string key in _dataTable.Keys.ToList())
			{
				if (key != KeyField)
				{
					if (record.TryGetField(key, out var val))
					{
						_dataTable[key] = new JValue(val);
					}
					else
					{
						_dataTable[key] = JValue.CreateNull();
					}
				}
			}
			DefineKeys();
		}

		public void Insert(ITSTable table)
		{
			// Same as the record overload, but the timestamp and fields come from another table.
			_dataTable[_keyField] = new JValue(table.Timestamp);
			foreach (string key in _dataTable.Keys.ToList())
			{
				if (key != KeyField)
				{
					if (table.TryGetField(key, out var val))
					{
						_dataTable[key] = new JValue(val);
					}
					else
					{
						_dataTable[key] = JValue.CreateNull();
					}
				}
			}
			DefineKeys();
		}

		public bool TryGetField(string name, out JValue value)
		{
			return _dataTable.TryGetValue(name, out value);
		}

		/// <summary>
		/// True only when the key field is the sole entry.
		/// </summary>
		public bool IsEmpty()
		{
			if (_dataTable.Count == 1)
			{
				return _dataTable.ContainsKey(_keyField);
			}
			return false;
		}

		public bool ContainsKey(string key)
		{
			return _dataTable.ContainsKey(key);
		}

		/// <summary>
		/// The key field wins if it holds a date or string. Otherwise COLLECT_DATETIME, then
		/// SOURCE_DATETIME, is tried. If nothing matches, the previous timestamp is kept. For
		/// example, an integer key of 42 gives no date, so the timestamp comes from a fallback
		/// column and BlendingRtl becomes 42.
		/// </summary>
		private void DefineKeys()
		{
			if (!DefineDateTime(_keyField))
			{
				foreach (string datetimeKey in _datetimeKeys)
				{
					if (DefineDateTime(datetimeKey))
					{
						break;
					}
				}
			}
			if (_dataTable.TryGetValue(_keyField, out var value) && value != null && value.Type == JTokenType.Integer)
			{
				_blendingRtl = value.ToObject<int>();
			}
		}

		private bool DefineDateTime(string datetimeKey)
		{
			if (_dataTable.TryGetValue(datetimeKey, out var value) && value != null && (value.Type == JTokenType.Date || value.Type == JTokenType.String))
			{
				// An unspecified DateTimeKind is taken as UTC, and local times are converted, so
				// Timestamp is always UTC.
				_timestamp = value.ToObject<DateTime>();
				switch (_timestamp.Kind)
				{
				case DateTimeKind.Unspecified:
					_timestamp = DateTime.SpecifyKind(_timestamp, DateTimeKind.Utc);
					break;
				case DateTimeKind.Local:
					_timestamp = _timestamp.ToUniversalTime();
					break;
				}
				return true;
			}
			return false;
		}

		public override string ToString()
		{
			System.Text.StringBuilder sb = new System.Text.StringBuilder();
			sb.Append("{ - ");
			sb.AppendLine($"\tTimestamp bar: {_timestamp}");
			// BlendingRtl is printed only when positive.
			if (_blendingRtl > 0)
			{
				sb.AppendLine($"\tBlending RTL: {_blendingRtl}");
			}
			foreach (var kvp in _dataTable)
			{
				sb.AppendLine($"\t{kvp.Key}: {kvp.Value}");
			}
			sb.AppendLine("}");
			return sb.ToString();
		}

		public void FilterFields(IList<int> qualifierActions)
		{
			// A null action list leaves the row unchanged. Otherwise every field that
			// GlobalMeta.IsFieldFiltered reports for these actions is removed.
			if (qualifierActions == null)
			{
				return;
			}
			foreach (string key in _dataTable.Keys.Where((string field) => GlobalMeta.IsFieldFiltered(field, qualifierActions)).ToList())
			{
				_dataTable.Remove(key);
			}
		}
	}
}
