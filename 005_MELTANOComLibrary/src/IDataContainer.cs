/*
 * Declares the dual COM interface through which clients read a result's time zone, data and
 * errors.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace MELTANO.ComLibrary
{
  [ComVisible(true)]
  [InterfaceType(ComInterfaceType.InterfaceIsDual)]
  [Guid("B45768D5-2032-484E-81B2-2F7C61D2EB0E")]
  public interface IDataContainer
  {
    string TimeZone { get; }
    object Data { get; }
    object Errors { get; }
  }
}
