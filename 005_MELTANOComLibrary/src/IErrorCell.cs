/*
 * Exposes to COM an error tied to a cell: item and message are read-only, while row and column can
 * be set.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace MELTANO.ComLibrary
{
  [ComVisible(true)]
  [InterfaceType(ComInterfaceType.InterfaceIsDual)]
  [Guid("2E4B31C9-1DFC-4FB2-8C3A-3621637593B3")]
  public interface IErrorCell
  {
    string item { get; }
    int row { get; set; }
    int column { get; set; }
    string message { get; }
  }
}
