/*
 * Maps a field like the basic mapper but shifts integer values by a fixed offset; for example, a
 * stored value 2 with offset -1 yields 1. Values of any other JSON type, such as strings or
 * floats, are returned unchanged, and a missing property gives null.
 */
using MELTANO.Data.Plugins.Core.Interfaces.Fields;
using Newtonsoft.Json.Linq;

namespace MELTANO.Data.Plugins.Fields.Consolidated
{
    internal class ConsolidatedEnumMapper : IFieldMapper
    {
        private readonly string _field;
        private readonly int _offset;

        public ConsolidatedEnumMapper(string field, int offset)
        {
            _field = field;
            _offset = offset;
        }

        public string Field { get { return _field; } }

        public object Value(JToken image)
        {
            JToken value = image?[_field];
            if (value != null && value.Type == JTokenType.Integer)
            {
                return value.Value<int>() + _offset;
            }
            return value?.ToObject<object>();
        }
    }
}
