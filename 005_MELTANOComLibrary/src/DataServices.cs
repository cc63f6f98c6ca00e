/*
 * Converts JSON values from the data services into types an Excel cell can hold and writes them
 * into object grids, applies time zone conversion to dates, and adds notes to Excel cells. How
 * integers are boxed depends on process bitness, which comes from the configuration key
 * Library.IsProcess64Bit when present and from the runtime otherwise, and is cached after the
 * first read. PopulateDataCell and ConvertToValue serialize their work on one shared lock. Strings
 * matching Iso8601Pattern are turned into DateTime values.
 */
using Newtonsoft.Json.Linq;
using NLog;
using System;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Net.Http;
using MELTANO.Data.Content.Pricing;
using System.Runtime.CompilerServices;

using Microsoft.Office.Interop.Excel;
using ExcelRange = Microsoft.Office.Interop.Excel.Range;
using MELTANO.Data.Content.News;

namespace MELTANO.ComLibrary
{
    internal static class DataServices
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Matches a date alone (yyyy-MM-dd) or a date with a UTC time and optional fraction
        /// (yyyy-MM-ddTHH:mm:ss.fffZ). Strings with an offset such as +02:00, or with a time but no
        /// Z, do not match and stay strings.
        /// </summary>
        internal static string Iso8601Pattern = @"^\d{4}-\d{2}-\d{2}(T\d{2}:\d{2}:\d{2}(\.\d+)?Z)?$";
        private static readonly object _lockObj = new object();
        private static bool? _isProcess64Bit = null;
        private static readonly TimezoneMap _timezoneMap = new TimezoneMap();

        public static bool Is64BitProcess
        {
            get
            {
                // Resolved once; later reads return the cached value even if the configuration
                // changes.
                if (_isProcess64Bit == null)
                {
                    var bitnessConfigToken = WorkspaceConfig.LibraryConfig.SelectToken("Library.IsProcess64Bit");
                    if (bitnessConfigToken != null)
                    {
                        _isProcess64Bit = bitnessConfigToken.ToObject<bool>();
                        logger.Debug($"COM-based process bitness [{(_isProcess64Bit.Value ? "64" : "32")}-bit] determined by configuration");
                    }
                    else
                    {
                        _isProcess64Bit = Environment.Is64BitProcess;
                        logger.Debug($"COM-based process bitness [{(_isProcess64Bit.Value ? "64" : "32")}-bit] determined by execution environment");
                    }
                }
                return _isProcess64Bit.Value;
            }
        }

        public static void PopulateDataCell(object[,] container, int row, int col, JToken data, string timeZone = null, TimeZoneInfo instrTimeZone = null)
        {
            lock (_lockObj)
            {
                // Only Boolean, Date, Float, Integer and String tokens are handled; null, object,
                // array and other tokens leave the target cell unchanged.
                switch (data.Type) 
                {
                    case JTokenType.Boolean:
                        container[row, col] = (Boolean)data.ToObject<Boolean>();
                        break;
                    case JTokenType.Date:
                        container[row, col] = DataServices.ConvertToDateTime((DateTime)data, timeZone, instrTimeZone);
                        break;
                    case JTokenType.Float:
                         container[row, col] = data.ToObject<double>();
                        break;
                    case JTokenType.Integer:              
                        // Integers go through ConvertToValue so that their boxed type suits the
                        // process bitness.
                        container[row, col] = ConvertToValue((JValue)data);
                        break;
                    case JTokenType.String:
                        string dtString = data.ToObject<string>();
                        // Strings shaped like ISO dates become DateTime values converted to the
                        // requested zone.
                        if (Regex.IsMatch(dtString, DataServices.Iso8601Pattern))
                        {
                            container[row, col] = DataServices.ConvertToDateTime(dtString, timeZone, instrTimeZone);
                        }
                        else
                        {
                            // Empty strings are stored as null rather than as empty text.
                            container[row, col] = String.IsNullOrEmpty(dtString) ? null : dtString;
                        }
                        break;
                }
            }
        }

        public static void PopulateCellComment(ExcelRange cell, string msg, object value = null)
        {
            // The value is written only when one is given, so passing null changes only the note
            // and keeps the cell contents.
            if (value != null)
                cell.set_Value(Type.Missing, value);
            // An existing note is updated in place, otherwise a new one is added; both paths
            // resize the note to fit its text.
            if (cell.Comment != null)
            {  
                cell.Comment.Text(msg);
                cell.Comment.Shape.TextFrame.AutoSize = true;
            }
            else
            {
                cell.AddComment(msg).Shape.TextFrame.AutoSize = true;
            }
        }

        public static object ConvertToValue(JValue data)
        {
            lock (_lockObj)
            {
                Int64 value = data.ToObject<Int64>();
                // In a 32-bit process a value within Int32 range becomes an int and anything
                // larger becomes a double, e.g. 3000000000 is returned as 3.0E9. A 64-bit process
                // returns the long unchanged.
                if (!Is64BitProcess && (value <= Int32.MaxValue && value >= Int32.MinValue))
                {
                    return Convert.ToInt32(value);
                }
                return Is64BitProcess ? (object)value : (object)data.ToObject<double>();
            }
        }

        public static DateTime ConvertToDateTime(string isoDateTime)
        {
            return DateTime.Parse(isoDateTime, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
        }

        public static DateTime ConvertToDateTime(DateTime isoDateTime, string timezone, TimeZoneInfo instrTimeZone = null)
        {
            TimeZoneInfo timeZoneInfo = null;
            // The zone name is case-insensitive. "local" uses the instrument's zone when one is
            // supplied and "user" uses the machine zone. A null name, an unknown name, or "local"
            // without an instrument zone returns the input unchanged.
            switch (timezone?.ToLower())
            {
                case "local":
                    if (instrTimeZone != null)
                    {
                        timeZoneInfo = instrTimeZone;
                        break;
                    }
                    return isoDateTime;
                case "user":
                    timeZoneInfo = TimeZoneInfo.Local;
                    break;
                case null:
                    return isoDateTime;
                default:
                    string ianaTz;
                    // Any other name is upper-cased and looked up in the timezone map, and the ID
                    // the map returns is resolved by the system.
                    if (_timezoneMap.TryGetID(timezone.ToUpper(), out ianaTz))
                    {
                        timeZoneInfo = TimeZoneInfo.FindSystemTimeZoneById(ianaTz);
                        break;
                    }
                    return isoDateTime;
            }
            // ConvertTime takes the source zone from the value's Kind: a string parsed with a
            // trailing Z is Utc, while a date-only string is Unspecified and is treated as machine
            // local time.
            return TimeZoneInfo.ConvertTime(isoDateTime, timeZoneInfo);
        }

        private static DateTime ConvertToDateTime(string isoDateTime, string timezone, TimeZoneInfo instrTimeZone = null)
        {
            // Parsing with RoundtripKind keeps Kind as Utc for a trailing Z before the zone
            // conversion runs.
            return ConvertToDateTime(DateTime.Parse(isoDateTime, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind), timezone, instrTimeZone);
        }

        public static string GetCell(ExcelRange cell)
        {
            // Returns a relative A1 address without dollar signs, e.g. B3 rather than $B$3.
            return cell.Address[false, false, XlReferenceStyle.xlA1];
        }

        public const string xlErrNA = "#N/A";
        public const string xlErr = "Error";
    }
}
