/*
 * Dispatch-only COM event interface for historical pricing. Clients bind handlers by DispId, so
 * changing these numbers breaks existing event sinks.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace MELTANO.ComLibrary
{
  [ComVisible(true)]
  [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
  [Guid("8117E66E-8DC4-473D-9B2F-E7BF59E48378")]
  public interface IHistoricalPricingEvents
  {
    [DispId(1)]
    void InsertCb(string item, DataContainer data);

    [DispId(2)]
    void UpdateCb(string item, DataContainer data);

    [DispId(3)]
    void StatusCb(string item, string status);

    [DispId(4)]
    void CloseCb(string item, string msg);

    [DispId(5)]
    void ErrorCb(string item, string err);

    [DispId(6)]
    void WorksheetUpdateCb(int itemCnt);
  }
}
