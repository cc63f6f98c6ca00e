/*
 * Builds one field engine per configured engine type, asks each engine for a processor limited to
 * the caller's requested fields, and then runs those processors over incoming JSON messages. The
 * constructor must create the engines before the processors, because processors come from each
 * engine's Request call. That call also sets the engine's FilteredRules, which GetAllFilters reads
 * later. RefreshCalculatedFields and UpdateCalculatedFields pass the same message to every
 * processor and merge the returned objects into one result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MELTANO.Data.Plugins.Core.Enums;
using MELTANO.Data.Plugins.Core.Fields.Interfaces;
using MELTANO.Data.Plugins.Core.Utilities;
using MELTANO.Data.Plugins.Factories;
using Newtonsoft.Json.Linq;

namespace MELTANO.Data.Plugins
{
    public class CalculatedFieldsManager
    {
        /// <summary>
        /// Only the consolidated engine type is listed, so there is one engine and at most one
        /// processor; each added type would yield its own engine.
        /// </summary>
        private readonly List<FieldEngineType> _fieldTypes = new List<FieldEngineType> { FieldEngineType.ConsolidatedFields };
        private readonly FieldEngineFactory _fieldEngineFactory = new FieldEngineFactory();
        private readonly List<IFieldEngine> _engines;
        private readonly List<IFieldProcessor> _processors;
        private IEnumerable<string> OriginalFields { get; set; }
        private IEnumerable<string> AllFields { get; set; }

        public CalculatedFieldsManager(IEnumerable<string> fields)
        {
            OriginalFields = new List<string>(fields);
            _engines = CreateFieldEngines();
            _processors = CreateFieldProcessors(fields);
        }

        private List<IFieldEngine> CreateFieldEngines()
        {
            var engines = new List<IFieldEngine>();

            foreach (var type in _fieldTypes)
            {
                var engine = _fieldEngineFactory.CreateEngine(type);
                engines.Add(engine);
            }

            return engines;
        }

        private List<IFieldProcessor> CreateFieldProcessors(IEnumerable<string> fields)
        {
            var processors = new List<IFieldProcessor>();

            foreach (var engine in _engines)
            {
                var processor = engine.Request(fields);
                // Processors with no field list are dropped, so later loops never meet a null
                // Fields.
                if (processor != null && processor.Fields != null)
                {
                    processors.Add(processor);
                }
            }

            return processors;
        }

        /// <summary>
        /// Returns the field names to subscribe to: the requested names, minus those an engine
        /// computes itself, plus every input field the processors read. Example: requested {Name,
        /// Bid} and an engine key Name whose rules read X1 and X2 give {Bid, X1, X2}, compared
        /// without regard to case. The result is cached only when it is non-empty, so an empty set
        /// is rebuilt on each call.
        /// </summary>
        public IEnumerable<string> GetAllFilters()
        {
            if (AllFields != null && AllFields.Any())
            {
                return AllFields;
            }   

            var allFilters = new HashSet<string>(StringComparer.OrdinalIgnoreCase);  
            
            if (OriginalFields != null)
            {
                allFilters.UnionWith(OriginalFields);
            }    

            allFilters.ExceptWith(_engines
                    .Where(engine => engine.FilteredRules != null && engine.FilteredRules.Any())
                    .SelectMany(engine => engine.FilteredRules));

            allFilters.UnionWith(_processors
                    .SelectMany(processor => processor.Fields));

            AllFields = allFilters;
            return AllFields;
        }

        public JObject RefreshCalculatedFields(JObject message)
        {
            var calculatedFields = new List<JObject>();

            foreach (var processor in _processors)
            {
                var jObject = processor.RefreshCallback(message, null) as JObject;
                // Empty results are skipped here, while UpdateCalculatedFields keeps any non-null
                // object.
                if (jObject != null && jObject.HasValues)
                {
                    calculatedFields.Add(jObject);
                }
            }

            return JObjectHelper.MergeListOfJObjects(calculatedFields);
        }

        public JObject UpdateCalculatedFields(JObject message)
        {
            var calculatedFields = new List<JObject>();

            foreach (var processor in _processors)
            {
                var jObject = processor.UpdateCallback(message, null) as JObject;
                if (jObject != null)
                {
                    calculatedFields.Add(jObject);
                }
            }

            return JObjectHelper.MergeListOfJObjects(calculatedFields);
        }
    }
}
