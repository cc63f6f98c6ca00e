using System.Collections.Generic;

namespace MELTANO.Data.Core
{
    /// <summary>
    /// This interface can be used to update configurations to initialize a Desktop session.
    /// </summary>
    public interface IDesktopSessionDefinition : ISessionDefinition
    {
        /// <summary>
        /// Represents the application name used for authentication.
        /// </summary>
        /// <param name="appName">To override the app name configured</param>
        IDesktopSessionDefinition AppName(string appName);

        /// <summary>
        /// Represents the application key used for authentication.
        /// </summary>
        /// <param name="appKey">To override the app key configured</param>
        IDesktopSessionDefinition AppKey(string appKey);

        /// <summary>
        /// Represents the client port to be used by the session
        /// </summary>
        /// <param name="ports">Port range or values to be used for web socket connection</param>
        IDesktopSessionDefinition Port(params int[] ports);

        /// <summary>
        /// Represents the client port to be used by the session
        /// </summary>
        /// <param name="ports">Port range or values to be used for web socket connection</param>
        IDesktopSessionDefinition Port(IEnumerable<string> ports);

        /// <summary>
        /// Gets a session configured by the IDesktopSessionDefinition interface. The returned value is to open and close the Desktop session.
        /// </summary>
        new IDesktopSession GetSession();
    }
}
