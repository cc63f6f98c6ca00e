namespace MELTANO.Data.Core
{
    /// <summary>
    /// This interface can be used to get the session.
    /// </summary>
    public interface ISessionDefinition
    {
        /// <summary>
        /// Nullable; callers must handle a definition that cannot produce a session.
        /// </summary>
        ISession? GetSession();
    }
}
