/*
 * Maps a field by reading the property of the same name from the image and returning it as a plain
 * object, or null when the image or the property is absent.
 */
using MELTANO.Data.Plugins.Core.Interfaces.Fields;
using Newtonsoft.Json.Linq;

namespace MELTANO.Data.Plugins.Fields.Consolidated
{
    internal class ConsolidatedBasicMapper : IFieldMapper
    {
        private readonly string _field;

        public ConsolidatedBasicMapper(string field)
        {
            _field = field;
        }

        public string Field { get { return _field; } }

        public object Value(JToken image)
        {
            return image?[_field]?.ToObject<object>();
        }
    }
}
