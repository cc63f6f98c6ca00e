namespace MELTANO.Data.Core
{
    /// <summary>
    /// This interface can be used to update configurations to initialize a Platform session.
    /// </summary>
    public interface IPlatformSessionDefinition : ISessionDefinition
    {
        /// <summary>
        /// Used to specify the application name used to identify the client application.The appName parameter should match the name used on the AppKeyGenerator.
        /// </summary>
        /// <param name="appName">The name of the application. If not defined, will use the value in configuration.</param>
        IPlatformSessionDefinition AppName(string appName);

        /// <summary>
        /// Used to specify the application key used for authentication.The appKey parameter should match an active token generated through the token management system.
        /// </summary>
        /// <param name="appKey">The AppKey for authentication. If not defined, will use the value in configuration.</param>
        IPlatformSessionDefinition AppKey(string appKey);

        /// <summary>
        /// Used to specify username and password & RTToken grant types, if not defined, takes value from configuration.
        /// </summary>
        /// <param name="grant">The grant to use. Valid Types: IPasswordGrant, IRefreshTokenGrant</param>
        IPlatformSessionDefinition OAuthGrantType(IGrant grant);

        /// <summary>
        /// Disable/Enable sign controlling or use the value in configuration.
        /// </summary>
        /// <param name="takeControl">If true, the session will take sign control.  If false, sign control will not be taken.  If not specified will take value from configuration.</param>
        IPlatformSessionDefinition TakeSignonControl(bool takeControl);

        /// <summary>
        /// If definition instance is defined, the value will be applied to override the value in configuration.
        /// </summary>
        /// <param name="host">Configure the Platform services host URL, if not defined, will use the value in configuration.</param>
        IPlatformSessionDefinition Host(string? host);

        /// <summary>
        /// Specify the Market Data Distribution System DACS username, if not defined, will use the value in configuration.
        /// </summary>
        /// <param name="username">The DACS user name.</param>
        IPlatformSessionDefinition DacsUserName(string username);

        /// <summary>
        /// Specify the Market Data Distribution System DACS position,if not defined, will use the value in configuration.
        /// </summary>
        /// <param name="position">The DACS position.</param>
        IPlatformSessionDefinition DacsPosition(string? position);

        /// <summary>
        /// Specify the Market Data Distribution System DACS ApplicationId, if not defined, will use the value in configuration.
        /// </summary>
        /// <param name="applicationId">The DACS ApplicationId.</param>
        IPlatformSessionDefinition DacsApplicationID(string applicationId);

        /// <summary>
        /// Gets a session configured by the IPlatformSessionDefinition interface. The returned value is to open and close the Platform session.
        /// </summary>
        new IPlatformSession GetSession();
    }
}
