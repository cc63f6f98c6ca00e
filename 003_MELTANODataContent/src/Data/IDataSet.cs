using System.Collections.Generic;
using System.Data;

using Newtonsoft.Json.Linq;

namespace MELTANO.Data.Content.Data
{
    /// <summary>
    /// Basic Data Grid interface containing data response
    /// </summary>
    public interface IDataSet
    {
        /// <summary>
        /// Gets raw data response
        /// </summary>
        JToken Raw { get; }

        /// <summary>
        /// Gets the data response in <see cref="DataTable"/> format
        /// </summary>
        DataTable Table { get; }

        /// <summary>
        /// Gets the content response
        /// </summary>
        IList<IDataSetRecord> Records { get; }

        /// <summary>
        /// Gets error information
        /// </summary>
        JToken Errors { get; }

        /// <summary>
        /// Gets a value indicating whether the response content is empty or not
        /// </summary>
        bool IsEmpty { get; }

        // This internal method is used by Data Streamers to insert a new record into the response data.
        internal void InsertNewBar(string item, IDataSet data);

        // This internal method is used by Data Streamers to update the first record in the response data
        internal void UpdateFirstBar(string item, IDataSet data);

        // Get the first record from the response data
        internal JArray GetFirstRecord(string item);

        // Update any existing record in the response data using a new JArray record
        internal void UpdateRecord(JArray record, JArray headers);
    }
}
