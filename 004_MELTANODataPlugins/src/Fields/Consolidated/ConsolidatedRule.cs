/*
 * One alternative way to compute a field. A matcher decides whether the rule applies to an image,
 * and an ordered list of mappers supplies the value, with the first non-null one winning. Fields
 * reports every input name the mappers and the matcher read.
 */
using System.Collections.Generic;
using MELTANO.Data.Plugins.Core.Interfaces.Fields;
using Newtonsoft.Json.Linq;

namespace MELTANO.Data.Plugins.Fields.Consolidated
{
    internal class ConsolidatedRule
    {
        private readonly IFieldMatcher _matcher;
        private readonly List<IFieldMapper> _mappers;

        public ConsolidatedRule(JToken rule)
        {
            _matcher = ConsolidatedMatcherMaker.MakeMatcher(rule["matches"]);
            _mappers = new List<IFieldMapper>();
            if (rule["mappings"] is JArray mappings)
            {
                foreach (var mapping in mappings)
                {
                    _mappers.Add(ConsolidatedMapperMaker.MakeMapper(mapping));
                }
            }
        }

        public HashSet<string> Fields(HashSet<string> acc)
        {
            foreach (var mapper in _mappers)
            {
                acc.Add(mapper.Field);
            }
            return _matcher.Fields(acc);
        }

        public bool Match(JToken image)
        {
            return _matcher.Match(image);
        }

        public object Refresh(JToken image)
        {
            var map = image as JObject;

            foreach (var mapper in _mappers)
            {
                var value = mapper.Value(map);
                if (value != null)
                {
                    return value;
                }
            }
            return null;
        }

        /// <summary>
        /// Returns a value only if the winning mapper's field, or an earlier mapper's field that
        /// gave null, is present in the delta, so unrelated updates yield null and leave the field
        /// out. Example with plain field mappers [P, Q]: a delta that sets P to JSON null, with Q =
        /// 5 in the image, returns 5. A delta holding only R returns null.
        /// </summary>
        public object Update(JToken image, JToken delta)
        {
            var keyMatched = false;
            var map = image as JObject;
            var deltaMap = delta as JObject;

            foreach (var mapper in _mappers)
            {
                var value = mapper.Value(map);
                if (value == null)
                {
                    keyMatched = (deltaMap != null && deltaMap[mapper.Field] != null) || keyMatched;
                    continue;
                }
                else
                {
                    return keyMatched || (deltaMap != null && deltaMap[mapper.Field] != null) ? value : null;
                }
            }
            return null;
        }
    }
}
