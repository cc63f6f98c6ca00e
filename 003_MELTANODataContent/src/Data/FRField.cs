using System.Collections.Generic;

namespace MELTANO.Data.Content.Data
{
    /// <summary>
    /// One data grid field with its own parameters, sort order and sort priority. Only the field
    /// name reaches the platform body; the rest is sent in the UDF body.
    /// </summary>
    public class FRField
    {
        /// <summary>
        /// Sort order of a field; sent lowercased.
        /// </summary>
        public enum SortOrder
        {
            Asc,
            Desc
        }

        public FRField(string field)
        {
            Field = field;
        }

        /// <summary>
        /// Gets the field name, e.g. "TR.PriceClose".
        /// </summary>
        public string Field { get; }

        /// <summary>
        /// Gets or sets the parameters of this field only, e.g. { "SDate", "-1M" }.
        /// </summary>
        public IDictionary<string, object> Parameters { get; set; }

        public SortOrder? Sort { get; set; }

        public int? Priority { get; set; }

        public override string ToString()
        {
            var parameters = Parameters is null ? null : string.Join(",", Parameters);
            return $"{Field}({parameters}) Sort: {Sort} Priority: {Priority}";
        }
    }
}
