/*
 * Runs process-wide setup once. Under a lock, the first call marks itself done, registers the
 * plugin logging, and logs the library version, the runtime version and the core library's product
 * version; later calls only take the lock. Every call returns true.
 */
using System;
using System.Reflection;
using NLog;
using MELTANO.Data.Plugins.PluginsLogger;

namespace MELTANO.Data.Plugins
{
    internal static class Initializer
    {
        internal static bool globalInitializer = false;

        internal static bool GlobalInitializer()
        {
            lock (_lock)
            {
                if (!globalInitializer)
                {
                    globalInitializer = true;
                    // Touching Log here runs its static setup, which installs default file logging
                    // when no configuration exists, before the version lines below are written.
                    Log.Register();


                    string libraryVersion = Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
                    logger.Info($"Library version: {libraryVersion}");
                    logger.Info($".Net runtime: {Environment.Version}");
                    logger.Info($".Net version: {System.Diagnostics.FileVersionInfo.GetVersionInfo(typeof(string).Assembly.Location).ProductVersion}");
                }
            }
            return true;
        }

        private static readonly object _lock = new object();
        private static readonly NLog.Logger logger = LogManager.GetCurrentClassLogger();
    }
}
