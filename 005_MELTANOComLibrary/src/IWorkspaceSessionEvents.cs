using System.Runtime.InteropServices;
using MELTANO.ComLibrary;

namespace meltano.vba.net48.Session
{
  /// <summary>
  /// Source interface of WorkspaceSession: the late-bound events a macro receives.
  /// </summary>
  [ComVisible(true)]
  [Guid("6C1A3F52-9B0E-4D7A-8E21-4F5D2B7C9A10")]
  [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
  public interface IWorkspaceSessionEvents
  {
    [DispId(1)]
    void EventCb(EventCodeEnum eventCode, string message);

    [DispId(2)]
    void StateCb(string message);
  }
}
