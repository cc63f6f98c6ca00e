/*
 * Session lifecycle: open, close, test whether a session is active, and read major and minor
 * version numbers.
 */
using System.Runtime.CompilerServices;
using System.Runtime.Remoting;

namespace MELTANO.ComLibrary
{
  public interface IWorkspaceSession
  {
    void OpenSession();
    void CloseSession();
    bool IsSessionActive { get; }
    int VersionMajor { get; }
    int VersionMinor { get; }
  }
}
