/*
 * Internal contract a session uses to drive an authentication grant. Init binds the grant to its
 * platform session, and the authorize, refresh and revoke tasks each report success as a bool,
 * while the grant also exposes the current access token.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace MELTANO.Data.Core
{
    /// <summary>
    /// Abstract interface for Grants, internal to session management API
    /// </summary>
    public interface IGrant : IDisposable
    {
        internal void Init(IPlatformSession session);

        internal Task<bool> AuthorizeAsync(bool takeExclusiveControl, CancellationToken cancellationToken);

        internal Task<bool> RefreshTokenAsync();

        internal bool StreamRequiresRefresh { get; }

        internal string? AccessToken { get; }

        internal Task<bool> RevokeAsync();

        internal bool IsDefined { get; }

        internal bool RefreshStreamToken { get; }

        internal string? OAuth { get; }
    }
}
