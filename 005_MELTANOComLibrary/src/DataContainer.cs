/*
 * Holds the results handed back across COM: DataContainer bundles a data payload, its error list
 * and a time zone name, while ErrorCell records one failed item with its grid position and
 * message. Each ErrorCell factory reads a different response shape (a data grid error, a
 * historical response or a market data record) and maps it onto the same fields. The two
 * JSON-based factories return null when a required token is missing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using MELTANO.Data.Content.Pricing;

namespace MELTANO.ComLibrary
{
    [Guid("2D860ACE-7621-4E90-936B-D385F172ABFE")]
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    public class DataContainer : IDataContainer
    {
        /// <summary>
        /// The error list is stored in a property typed as object, so COM clients reach it only
        /// through that untyped member.
        /// </summary>
        public DataContainer(string timezone, object data, IList<IErrorCell> errors)
        {
            TimeZone = timezone;
            Data = data;
            Errors = errors;
        }

        public object Data { get; }
        public object Errors { get; }
        public string TimeZone { get; }
    }

    internal class ErrorCell : IErrorCell
    {
        private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        public ErrorCell(string item, int row, int column, string message)
        {
            this.item = item;
            this.row = row;
            this.column = column;
            this.message = message;
        }
        /// <summary>
        /// Needs the row, col and message tokens; if any of them is missing the result is null.
        /// </summary>
        public static IErrorCell FromDataGridJObject(object[,] data, Newtonsoft.Json.Linq.JObject error)
        {
            var rowToken = error.SelectToken("row");
            if (rowToken != null)
            {
                var colToken = error.SelectToken("col");
                if (colToken != null)
                {
                    var msgToken = error.SelectToken("message");
                    if (msgToken != null)
                    {
                        string item = null;
                        // The item name is read from the first column one row below the reported
                        // row, e.g. error row 2 reads data[3,0], while the ErrorCell still stores
                        // the unshifted row 2.
                        int datatRow = rowToken.ToObject<int>() + 1;
                        try {
                            if (data[datatRow, 0] is string text)
                            {
                                item = text;
                            }
                        }
                        catch (Exception e)
                        {
                            logger.Error(e, $"Unable to retrieve item at row {datatRow} within data set. Default: null");
                        }
                        // Any failure to read the item name has been logged above and leaves item
                        // null instead of dropping the whole error.
                        return new ErrorCell(item, rowToken.ToObject<int>(), colToken.ToObject<int>(), msgToken.ToString());
                    }
                }
            }
            return null;
        }

        public static IErrorCell FromHistoricalJObject(Newtonsoft.Json.Linq.JObject errors)
        {
            var itemToken = errors.SelectToken("Universe[0].Instrument");
            if (itemToken != null)
            {
                var msgToken = errors.SelectToken("Status.message");
                if (msgToken != null)
                {
                    // Historical errors carry no grid position, so row and column are both set to
                    // -1.
                    return new ErrorCell(itemToken.ToString(), -1, -1, msgToken.ToString());
                }
            }
            return null;
        }

        public static IErrorCell FromMarketDataObject(IPriceData data, int row)
        {
            // The message is built from the optional Text and Code tokens: Text "Timeout" with
            // Code 5 gives "Timeout. Code: 5", Code 5 alone gives ". Code: 5", and neither leaves
            // it null.
            string msg = null;
            var statusMsgToken = data.Status.SelectToken("Text");
            if (statusMsgToken != null)
            {
                msg = statusMsgToken.ToString();
            }
            var statusCodeToken = data.Status.SelectToken("Code");
            if (statusCodeToken != null)
            {
                msg = $"{msg}. Code: {statusCodeToken}";
            }
            // Market data errors always point at column 0 of the row passed in.
            return new ErrorCell(data.ItemName, row, 0, msg);
        }

        public string item { get; }
        /// <summary>
        /// Row and column are settable, so an error's position can be changed after it is created.
        /// </summary>
        public int row { get; set; }
        public int column { get; set; }
        public string message { get; }
    }
}
