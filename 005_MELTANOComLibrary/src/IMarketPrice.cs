/*
 * DisplayCell chains into either GetData or OpenStream. CloseStream ends a stream, and
 * IsStreamActive reports whether one is running.
 */
using System;
using Microsoft.Office.Interop.Excel;

namespace MELTANO.ComLibrary
{
  public interface IMarketPrice
  {
    IMarketPrice DisplayCell(Range cell);
    IDataContainer GetData(object instruments, object fields,
      string service = null);
    void OpenStream(object instruments, object fields,
      string service = null);
    void CloseStream();
    bool IsStreamActive { get; }
  }
}
