/*
 * Maps each engine type to a creator delegate and builds engines on request, passing an optional
 * resource argument through to that creator. Creating the factory first runs the process-wide
 * one-time setup in Initializer.
 */
using MELTANO.Data.Plugins.Core.Enums;
using MELTANO.Data.Plugins.Core.Fields.Interfaces;
using MELTANO.Data.Plugins.Fields.Consolidated;
using System;
using System.Collections.Generic;
using NLog;

namespace MELTANO.Data.Plugins.Factories
{
    public class FieldEngineFactory
    {
        private static Logger _logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// GlobalInitializer returns true on every path, so the success message below is always
        /// logged at Debug level.
        /// </summary>
        private readonly bool _initialized = Initializer.GlobalInitializer();
        private readonly Dictionary<FieldEngineType, Func<string, IFieldEngine>> _engineCreators;

        public FieldEngineFactory()
        {
            _engineCreators = new Dictionary<FieldEngineType, Func<string, IFieldEngine>>
            {
                { FieldEngineType.ConsolidatedFields, ConsolidatedFieldsInitializer.CreateFieldsEngine },
            };

            if (_initialized)
            {
                _logger.Debug($"FieldEngineFactory initialized successfully.");
            }
        }

        public IFieldEngine CreateEngine(FieldEngineType engineType, string resourceArgument = null)
        {
            // An unmapped engine type is logged and raised as NotImplementedException rather than
            // returning null.
            if (!_engineCreators.TryGetValue(engineType, out var createEngineFunc))
            {
                _logger.Error($"Unknown engine type: {engineType} in FieldEngineFactory");
                throw new NotImplementedException($"No implementation for the enginge type: {engineType}");
            }
            return createEngineFunc(resourceArgument);
        }
    }
}
