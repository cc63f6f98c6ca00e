/*
 * Applies the consolidated field rules to refresh and update messages for one subscriber and keeps
 * a running image of the latest field values. RefreshCallback must come first, because it sets
 * that image from the message's Fields object while UpdateCallback only edits it. Updates that
 * arrive before any refresh therefore see no image and return only the delta's own fields. Both
 * callbacks work on a deep copy of the message, merge raw and calculated fields, cut the result
 * down to the requested names, and write that result back into the image.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using NLog;
using MELTANO.Data.Plugins.Core.Fields.Interfaces;

namespace MELTANO.Data.Plugins.Fields.Consolidated
{
    internal class ConsolidatedProcessor : IFieldProcessor
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
        private readonly List<ConsolidatedField> _fields;
        /// <summary>
        /// The field image shared by both callbacks; it is set only in RefreshCallback.
        /// </summary>
        private JToken _image;

        public ConsolidatedProcessor(Dictionary<string, ConsolidatedRules> rules, IEnumerable<string> userRequestedFields)
        {
            _fields = rules
                .Select(kvp => new ConsolidatedField(kvp.Key, kvp.Value))
                .ToList();
            UserRequestedFields = userRequestedFields;
        }

        public IEnumerable<string> UserRequestedFields { get; private set; } = null;
        /// <summary>
        /// Names that the processor's rules read, gathered fresh into a new set on every get.
        /// </summary>
        public IEnumerable<string> Fields
        {
            get
            {
                var fields = new HashSet<string>();
                foreach (var field in _fields)
                {
                    field.Fields(fields);
                }
                return fields;
            }
        }
        public JToken Refresh(JToken image)
        {
            var result = new JObject();
            foreach (var field in _fields)
            {
                field.Refresh(result, image);
            }
            return result;
        }

        public JToken Update(JToken image, JToken delta)
        {
            var result = new JObject();
            foreach (var field in _fields)
            {
                field.Update(result, image, delta);
            }
            return result;
        }
        public JToken UpdateCallback(JToken data, object stream)
        {
            _logger.Info("Process an update message.");
            _logger.Info($"Raw data received: {data}");

            if (data == null || data["Fields"] == null)
            {
                _logger.Warn("No fields found in the update data.");
                return new JObject();
            }

            var res = data.DeepClone() as JObject;
            var dataFields = res["Fields"];

            // Writing the delta into the image first lets the rules below read the new values
            // alongside the unchanged ones.
            UpdateGlobalImage(_image, dataFields);

            // Raw delta values are merged last, so a delta property overrides a calculated field
            // of the same name.
            var allFields = MergeObjects(Update(_image, dataFields), dataFields);
            var f_allFields = FilterFields(allFields, UserRequestedFields);
            UpdateImageWithFiltered(_image, f_allFields);

            res.RemoveAll();
            return f_allFields;
        }

        private static JObject MergeObjects(JToken res, JToken dataFields)
        {
            var merged = new JObject();

            if (res is JObject resObj)
            {
                foreach (var firstProperty in resObj.Properties())
                {
                    merged[firstProperty.Name] = firstProperty.Value;
                }
            }

            if (dataFields is JObject dataFieldsObj)
            {
                foreach (var secondProperty in dataFieldsObj.Properties())
                {
                    merged[secondProperty.Name] = secondProperty.Value;
                }
            }

            return merged;
        }

        /// <summary>
        /// Keeps the requested names that are present in the merged object, in request order. For
        /// example, merged {A:1, B:2} and requested [A, X] give {A:1}. No requested names means no
        /// filtering.
        /// </summary>
        private static JObject FilterFields(JObject merged, IEnumerable<string> requestedFields)
        {
            if (requestedFields == null || !requestedFields.Any())
            {
                return merged;
            }

            var filtered = new JObject();
            foreach (var field in requestedFields)
            {
                if (merged[field] != null)
                {
                    filtered[field] = merged[field];
                }
            }
            return filtered;
        }

        /// <summary>
        /// Does nothing unless both tokens are JSON objects, which is not the case for the image
        /// before the first refresh.
        /// </summary>
        private static void UpdateGlobalImage(JToken image, JToken dataFields)
        {
            if (image is JObject imageObject && dataFields is JObject dataFieldsObject)
            {
                foreach (var property in dataFieldsObject.Properties())
                {
                    imageObject[property.Name] = property.Value;
                }
            }
        }

        public JToken RefreshCallback(JToken data, object stream)
        {
            _logger.Info("Process a refresh message.");
            _logger.Info($"Raw data received: {data}");

            if (data == null || data["Fields"] == null)
            {
                _logger.Warn("No fields found in the refresh data.");
                return new JObject();
            }

            var res = data.DeepClone() as JObject;
            // The image is replaced, not merged, so values from earlier messages that are absent
            // from this refresh are dropped.
            _image = res["Fields"];
            var calculatedFields = Refresh(_image);

            // Calculated values are merged last here, the reverse of the update path, so they
            // override raw fields of the same name.
            var allFields = MergeObjects(_image, calculatedFields);
            var filteredFields = FilterFields(allFields, UserRequestedFields);
            UpdateImageWithFiltered(_image, filteredFields);

            // The image was taken from this copy; clearing the copy leaves that object intact as
            // the stored image.
            res.RemoveAll();
            return filteredFields;
        }

        private static void UpdateImageWithFiltered(JToken image, JObject filtered)
        {
            if (image is JObject imageObject)
            {
                foreach (var property in filtered.Properties())
                {
                    imageObject[property.Name] = property.Value;
                }
            }
        }
    }
}
