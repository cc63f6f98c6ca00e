namespace MELTANO.Data.Core
{
    /// <summary>
    /// This interface can be used to get the updated parameters from IDesktopSessionDefinition.
    /// </summary>
    public interface IDesktopSessionDefinitionParams
    {
        /// <summary>
        /// Gets the application name used for authentication.
        /// </summary>
        string AppName { get; }

        /// <summary>
        /// Gets the application key used for authentication.
        /// </summary>
        string AppKey { get; }

        /// <summary>
        /// Gets the client port to be used by the session
        /// </summary>
        int[] Ports { get; }

        /// <summary>
        /// Accesses the config database
        /// </summary>
        internal IDataLibraryConfig Config { get; }
    }
}
