/*
 * Exposes the parsed JSON of a search response. Total and Navigators are read when the object is
 * constructed, while Hits, Warnings and Table are built on first access and cached. Table building
 * shares the _fields list across steps: BuildColumns predeclares columns from the request's Select
 * list (expanded through the "discovery.search.special" config token), AddRowForHit drops each
 * name that a hit supplies, and RemoveEmptyColumns deletes the names that remain. These steps must
 * run in that order.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Newtonsoft.Json.Linq;

using MELTANO.Data.Core;

namespace MELTANO.Data.Content.SearchService
{
    internal class SearchData : ISearchData
    {
        private readonly ISearchDefinitionParams _properties;


        private List<string> _fields;


        private readonly ISession _session;


        public SearchData(JObject json, ISearchDefinitionParams properties, ISession session)
        {
            this.Raw = json;
            this._properties = properties;
            this._session = session;

            if (json != null)
            {
                // Total stays null when the "Total" key is absent.
                this.Total = json["Total"]?.Value<int>();
                this.Navigators = json["Navigators"] as JObject;
            }
        }


        IList<JObject> _hits;


        public int? Total { get; }


        public IList<JObject> Hits
        {
            get
            {
                if (this._hits == null)
                {
                    this._hits = this.DefineHits();
                }
                return this._hits;
            }
        }


        public JObject Navigators { get; }


        public JObject Raw { get; }


        IList<string> _warnings;


        public IList<string> Warnings
        {
            get
            {
                if (this._warnings == null)
                {
                    this._warnings = this.DefineWarnings();
                }
                return this._warnings;
            }
        }


        DataTable _table;


        public DataTable Table
        {
            get
            {
                if (this._table == null)
                {
                    this._table = this.DefineTable();
                }
                return this._table;
            }
        }


        private DataTable DefineTable()
        {
            var table = new DataTable();

            // Must run before rows are added, because it resets _fields, which AddRowForHit then
            // shrinks.
            this.BuildColumns(table);

            if (this.Raw["Hits"] is JArray hits)
            {
                foreach (var hit in hits.Cast<JObject>())
                {
                    this.AddRowForHit(table, hit);
                }
            }

            RemoveEmptyColumns(table);

            return table;
        }


        private void AddRowForHit(DataTable table, JObject hit)
        {
            var row = table.NewRow();

            foreach (var prop in hit.Properties())
            {
                // The match is case-insensitive, so a hit field "DocType" counts as filling a
                // predeclared "docType".
                this._fields.RemoveAll(f => string.Equals(f, prop.Name, System.StringComparison.OrdinalIgnoreCase));
                if (!table.Columns.Contains(prop.Name))
                {
                    table.Columns.Add(prop.Name, typeof(object));
                }

                // Integers become long, floats decimal, dates DateTime, and JSON null or undefined
                // DBNull. Objects and any other token types stay as JToken values in object-typed
                // columns.
                switch (prop.Value.Type)
                {
                    case JTokenType.Integer:
                        row[prop.Name] = (long)prop.Value;
                        break;
                    case JTokenType.Float:
                        row[prop.Name] = (decimal)prop.Value;
                        break;
                    case JTokenType.Boolean:
                        row[prop.Name] = (bool)prop.Value;
                        break;
                    case JTokenType.String:
                        row[prop.Name] = ((object)prop.Value).ToString();
                        break;
                    case JTokenType.Date:
                        row[prop.Name] = (System.DateTime)prop.Value;
                        break;
                    case JTokenType.Array:
                        var arr = prop.Value as JArray;
                        // Stores a deferred LINQ sequence over the array's tokens, not a list.
                        row[prop.Name] = arr.Select(jv => jv);
                        break;
                    case JTokenType.Null:
                    case JTokenType.Undefined:
                        row[prop.Name] = System.DBNull.Value;
                        break;

                    default:
                        row[prop.Name] = prop.Value;
                        break;
                }
            }
            table.Rows.Add(row);
        }


        /// <summary>
        /// Removal is on by default, and the "discovery.search.remove-empty-columns" config value
        /// can turn it off. Example: Select "A,B" where hits carry only A leaves _fields as ["B"],
        /// so column B is dropped. Columns added later by hits are never in _fields and always
        /// stay.
        /// </summary>
        private void RemoveEmptyColumns(DataTable table)
        {
            bool removeEmptyColumns = true;

            if (this._session.ConfigDb.ApiParam("discovery.search.remove-empty-columns") is JValue remove)
            {
                removeEmptyColumns = remove.ToObject<bool>();
            }

            if (removeEmptyColumns)
            {
                foreach (var col in this._fields)
                {
                    table.Columns.Remove(col);
                }
            }
        }


        /// <summary>
        /// Without the "discovery.search.special" config token, no columns are predeclared and
        /// RemoveEmptyColumns removes nothing. A null Select falls back to "_" as the lookup path.
        /// </summary>
        private void BuildColumns(DataTable table)
        {
            this._fields = new List<string>();

            if (!(this._session.ConfigDb.ApiParam("discovery.search.special") is JToken special))
            {
                return;
            }

            string select = this._properties?.Select ?? "_";
            var paths = select.Split(',');

            foreach (var field in paths)
            {

                // Each comma-separated entry is handled on its own. An exception from one entry,
                // such as a duplicate column name or an unparsable path, is discarded so the
                // remaining entries are still processed.
                try
                {
                    this.AddColumnsAndFields(table, special, field);
                }
                catch (System.Exception)
                {

                }
            }
        }


        private void AddColumnsAndFields(DataTable table, JToken special, string field)
        {
            // Example: with special {"X":["A","B"]}, Select "X, C" gives columns A and B from the
            // array plus C, because C is not found. A path that resolves to a non-array token adds
            // no column.
            var jt = special.SelectToken(field.Trim());
            if (jt != null)
            {
                if (jt is JArray jarr)
                {
                    foreach (var item in jarr)
                    {
                        var itemName = item.ToString().Trim();
                        table.Columns.Add(itemName, typeof(object));
                        this._fields.Add(itemName);
                    }
                }
            }
            else
            {
                var itemName = field.Trim();
                table.Columns.Add(itemName, typeof(object));
                this._fields.Add(itemName);
            }
        }


        private List<JObject> DefineHits()
        {
            var hits = new List<JObject>();
            if (this.Raw["Hits"] is JArray jarr)
            {
                foreach (var item in jarr)
                {
                    // An entry that is not a JSON object is added as null.
                    hits.Add(item as JObject);
                }
            }
            return hits;
        }


        private List<string> DefineWarnings()
        {
            var warnings = new List<string>();
            if (this.Raw["Warnings"] is JArray jarr)
            {
                foreach (var item in jarr)
                {
                    // For a string JValue, ToString yields the plain text without quotes.
                    warnings.Add(item.ToString());
                }
            }
            return warnings;
        }
    }
}
