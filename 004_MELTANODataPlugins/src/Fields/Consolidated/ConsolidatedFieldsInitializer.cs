/*
 * Creates the consolidated engine from a mappings definition read through MetadataLoader. It uses
 * the embedded fieldmapping.json when no path is given and a local file otherwise.
 */
using MELTANO.Data.Plugins.Core.Fields.Interfaces;
using MELTANO.Data.Plugins.Fields.Consolidated.Utilities;
using NLog;

namespace MELTANO.Data.Plugins.Fields.Consolidated
{
    internal static class ConsolidatedFieldsInitializer
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        public static IFieldEngine CreateFieldsEngine(string resourcePath = null)
        {
            _logger.Info($"Initializing consolidated fields engine with resource path: {resourcePath ?? "default"}");
            var jsonObject = resourcePath == null ?
                MetadataLoader.LoadMetadata(MetadataLoader.ReadMetadataFromEmbeddedResource("fieldmapping.json")) :
                MetadataLoader.LoadMetadata(MetadataLoader.ReadMetadataFromLocalPath(resourcePath));

            // Only the mappings property is used; when it is not a JSON object, the engine is
            // created with no rules.
            return Initialize(jsonObject["mappings"]);
        }

        private static ConsolidatedEngine Initialize(Newtonsoft.Json.Linq.JToken mappings)
        {
            return new ConsolidatedEngine(mappings);
        }
    }
}
