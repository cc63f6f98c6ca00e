namespace MELTANO.Data.Core
{
    /// <summary>
    /// This interface can be used to get the updated parameters from IPlatformSessionDefinition.
    /// </summary>
    public interface IPlatformSessionDefinitionParams
    {
        /// <summary>
        /// If definition instance is defined, the value will be applied to override the value in configuration.
        /// </summary>
        IGrant Grant { get; }

        /// <summary>
        /// Used to specify the application name used to identify the client application.The appName parameter should match the name used on the AppKeyGenerator.
        /// </summary>
        string AppName { get; }

        /// <summary>
        /// Used to specify the application key used for authentication.The appKey parameter should match an active token generated through the token management system.
        /// </summary>
        string AppKey { get; }

        /// <summary>
        /// Disable/Enable sign controlling or use the value in configuration.
        /// </summary>
        bool? TakeSignonControl { get; }

        /// <summary>
        /// If definition instance is defined, the value will be applied to override the value in configuration.
        /// </summary>
        string? Host { get; }
        /// <summary>
        /// Specify the Market Data Distribution System DACS username, if not defined, will use the value in configuration.
        /// </summary>
        string? DacsUser { get; }

        /// <summary>
        /// Specify the Market Data Distribution System DACS position,if not defined, will use the value in configuration.
        /// </summary>
        string? DacsPosition { get; }

        /// <summary>
        /// Specify the Market Data Distribution System DACS ApplicationId, if not defined, will use the value in configuration.
        /// </summary>
        string? DacsAppId { get; }

        /// <summary>
        /// Accesses the config database
        /// </summary>
        internal IDataLibraryConfig Config { get; }
    }
}
