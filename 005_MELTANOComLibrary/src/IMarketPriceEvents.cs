/*
 * Dispatch-only COM event interface for market price requests and streams. Sinks bind by DispId,
 * so these numbers must stay fixed.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace MELTANO.ComLibrary
{
  [ComVisible(true)]
  [Guid("F41F765F-3ECB-40B9-A19F-A5ABFE85AA24")]
  [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
  public interface IMarketPriceEvents
  {
    [DispId(1)]
    void RefreshCb(string item, object data);

    [DispId(2)]
    void UpdateCb(string item, object data);

    [DispId(3)]
    void CompleteCb();

    [DispId(4)]
    void StatusCb(string item, string statusCode, string statusText);

    [DispId(5)]
    void ErrorCb(string error);

    [DispId(6)]
    void CloseCb(string msg);

    /// <summary>
    /// Takes an item count, the same signature as MPWorksheetHandler.
    /// </summary>
    [DispId(7)]
    void WorksheetUpdateCb(int itemCnt);
  }
}
