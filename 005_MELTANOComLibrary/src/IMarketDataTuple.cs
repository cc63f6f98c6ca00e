/*
 * Read-only key and value pair, exposed to COM as a dual interface.
 */
using System;
using System.Runtime.InteropServices;

namespace MELTANO.ComLibrary
{
  [ComVisible(true)]
  [InterfaceType(ComInterfaceType.InterfaceIsDual)]
  [Guid("82979B00-8753-45AC-92DE-97689C216CE5")]
  public interface IMarketDataTuple
  {
    string Key { get; }
    object Value { get; }
  }
}
