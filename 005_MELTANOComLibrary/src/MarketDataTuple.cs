/*
 * Wraps one JSON object property as a key plus a typed .NET value. The constructor picks the
 * conversion from the token's JSON type. Integers go through DataServices.ConvertToValue, floats
 * become double, booleans become bool and dates become DateTime. Strings become DateTime when they
 * match DataServices.Iso8601Pattern. Any other token type, such as null, object or array, leaves
 * Value null.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace MELTANO.ComLibrary
{
    internal class MarketDataTuple : IMarketDataTuple
    {
        private readonly string _key;
        private readonly object _value;

        public MarketDataTuple(KeyValuePair<string, JToken> property)
        {
            _key = property.Key;

            switch (property.Value.Type)
            {
                case JTokenType.Integer:
                    {
                        _value = DataServices.ConvertToValue((JValue)property.Value);

                        break;
                    }
                case JTokenType.Float:
                    {
                        _value = property.Value.ToObject<double>();

                        break;
                    }
                case JTokenType.Boolean:
                    {
                        _value = property.Value.ToObject<bool>();

                        break;
                    }

                case JTokenType.String:
                    {
                        var strValue = property.Value.ToString();

                        // Check if the field value is ISO8601 date
                        // It might return string otherwise
                        if (Regex.IsMatch(strValue, DataServices.Iso8601Pattern))
                            _value = DataServices.ConvertToDateTime(strValue);
                        else
                            _value = string.IsNullOrEmpty(strValue) ? null : strValue;

                        break;
                    }
                case JTokenType.Date:
                    {
                        // A Date token already holds a DateTime, so a direct cast unwraps it.
                        _value = (System.DateTime)property.Value;

                        break;
                    }
            }
        }

        public string Key { get => _key; }
        public object Value { get => _value; }
    }
}
