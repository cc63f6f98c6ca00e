/*
 * Performs one-time, process-wide setup behind a lock and provides a simple reusable-object pool.
 * The first call to GlobalInitializer forces the Log class to set up its logging configuration,
 * writes the library, runtime and core-library versions to the log, and registers the
 * ClientWebSocket-based implementation with RDPWebSocket if none is registered yet. Later calls
 * skip all of that and just return true. ObjectPool hands out pooled instances from a concurrent
 * bag and constructs new ones only when the bag is empty.
 */
using System;
using Newtonsoft.Json;
using NLog;
using System.Diagnostics;
using System.Reflection;
using MELTANO.Data.Delivery.Stream;
using MELTANO.Data.WebSockets;

namespace MELTANO.Data
{
    internal static class Initializer
    {
        static Logger logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Set at the start of the first call inside the lock, so any later or concurrent call sees
        /// it and skips setup.
        /// </summary>
        internal static bool globalInitializer = false;

        static readonly object _lock = new object(); // To make it thread-safe
        internal static bool GlobalInitializer()
        {
            lock (_lock)
            {
                if (!globalInitializer)
                {
                    globalInitializer = true;
                    // Touching Log runs its static initializer, which installs the default file
                    // configuration if none exists, before the version lines below are logged.
                    Log.Register();
                    string version = Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
                    logger.Info("Library version: " + version);
                    logger.Info($".Net runtime: {Environment.Version}");
                    logger.Info(".Net version: " + FileVersionInfo.GetVersionInfo(typeof(string).Assembly.Location).ProductVersion);

                    // An existing registration is kept rather than replaced.
                    if (!RDPWebSocket.IsWebSocketRegistered)
                    {
                        // RDPWebSocket.Register is the receiver of the extension method, which
                        // stores a factory that builds a ClientWebSocketImpl.
                        ClientWebSocketImplExtension.ClientWebSocket(RDPWebSocket.Register);
                    }
                }
            }
            // Returns true whether this call did the setup or found it already done.
            return true;
        }
    }

    // .Net ObjectPool only comes with asp.net: https://docs.microsoft.com/en-us/dotnet/api/microsoft.extensions.objectpool.defaultobjectpool-1
    //https://stackoverflow.com/questions/6233258/how-can-i-implement-a-memory-recycler-in-c
    internal class ObjectPool<T> where T : new()
    {
        private readonly System.Collections.Concurrent.ConcurrentBag<T> _items = new System.Collections.Concurrent.ConcurrentBag<T>();
        public int Count { get => _items.Count; }
        /// <summary>
        /// Counts only new constructions, not reuses: two Gets on an empty pool give Allocated 2,
        /// Count 0; one Release makes Count 1; the next Get reuses it and Allocated stays 2.
        /// </summary>
        public int Allocated { get; private set; }

        public T Get()
        {
            T item;
            if (!_items.TryTake(out item))
            {
                item = new T();
                Allocated++;
            }
            return item;
        }

        /// <summary>
        /// The item is added without any check, so the caller must stop using it once it is
        /// released.
        /// </summary>
        public void Release(T item) => _items.Add(item);
    }
}
