/*
 * Turns the JSON of a metadata response into a read-only DataTable with one row per property,
 * built on first access and cached. The first column, "Property", holds the property name. A
 * property whose "Type" is "Nested" is flattened into rows named parent.child, and each attribute
 * found on a property becomes a column the first time it appears. Raw keeps the source JSON.
 */
using System;
using System.Collections.Generic;
using System.Data;

using Newtonsoft.Json.Linq;

namespace MELTANO.Data.Content.SearchService
{
    internal class MetaDataProperties : IMetaDataProperties
    {
        private DataTable _table;


        private const string Properties = "Properties";


        private const string Property = "Property";


        public MetaDataProperties(JObject json)
        {
            this.Raw = json;
        }


        /// <summary>
        /// The table is built once; later changes to the Raw JObject are not reflected in it.
        /// </summary>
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


        public JObject Raw { get; }


        private DataTable DefineTable()
        {
            var table = new DataTable();
            // The placeholder pair only names the key column; its string token is not Boolean, so
            // the column keeps the default string type.
            var column = new KeyValuePair<string, JToken>(Property, string.Empty);

            AddColumn(table.Columns, column);

            // If "Properties" is missing or is not an object, the table has only the Property
            // column and no rows.
            if (this.Raw[Properties] is JObject node)
            {
                foreach (var property in node)
                {
                    AddRowsForNode(table, property);
                }
            }

            return table;
        }


        private static void AddRowsForNode(DataTable table, KeyValuePair<string, JToken> node)
        {
            if (!(node.Value is JObject property))
            {
                return;
            }

            // Example: {"Addr":{"Type":"Nested","Properties":{"City":{...}}}} yields one row named
            // "Addr.City" and no row for "Addr" itself. If the Type is Nested but its Properties
            // value is not an object, no row is added. Only one level is flattened.
            if ((property["Type"]?.ToString().Equals("Nested") ?? false) && property[Properties] != null)
            {
                if (property[Properties] is JObject nestedProperties)
                {
                    foreach (var nested in nestedProperties)
                    {
                        AddRowForProperty(table, $"{node.Key}.{nested.Key}", nested.Value);
                    }
                }
            }
            else
            {
                AddRowForProperty(table, node.Key, property);
            }
        }


        private static void AddRowForProperty(DataTable table, string key, JToken rawProperty)
        {
            var row = table.NewRow();

            row[Property] = key;
            // The column type is fixed by the first value seen for an attribute. Rows that lack an
            // attribute get false in Boolean columns and DBNull in the others.
            foreach (var attr in rawProperty as JObject)
            {
                if (!table.Columns.Contains(attr.Key))
                {
                    AddColumn(table.Columns, attr);
                }
                row[attr.Key] = attr.Value;
            }

            table.Rows.Add(row);
        }


        private static void AddColumn(DataColumnCollection columns, KeyValuePair<string, JToken> attr)
        {
            // ReadOnly columns still accept values on detached rows from NewRow, which is how
            // AddRowForProperty fills a row before Rows.Add.
            var column = new DataColumn(attr.Key)
            {
                ReadOnly = true
            };

            if (attr.Value.Type == JTokenType.Boolean)
            {
                column.DataType = typeof(bool);
                column.DefaultValue = false;
            }

            columns.Add(column);
        }
    }
}
