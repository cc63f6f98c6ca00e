using System.Net.Sockets;
using System.Runtime.Remoting;
using System.Threading.Tasks;
using NLog;

namespace MELTANO.ComLibrary
{
  /// <summary>
  /// The timeout is given in seconds.
  /// </summary>
  internal interface IWorkspaceProcessMonitor
  {  
    /// <summary>
    /// Get path to workspace executable
    /// </summary>
    string ExecutableDirectory { get; }
    /// <summary>
    /// Get workspace executable name
    /// </summary>
    string ExecutableName { get; }
    /// <summary>
    /// Cancel monitoring
    /// </summary>
    void Cancel();
    /// <summary>
    /// Check for proxy running
    /// </summary>
    /// tmeoutInSeconds - timeout for proxy verification
    Task<bool> IsProxyRunning(int timeoutInSeconds);
  }
}
