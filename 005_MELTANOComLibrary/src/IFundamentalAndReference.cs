/*
 * DisplayCell returns the interface itself, so it chains into GetData for instruments and fields.
 */
using Microsoft.Office.Interop.Excel;

namespace MELTANO.ComLibrary
{
  public interface IFundamentalAndReference
  {
    IFundamentalAndReference DisplayCell(Range cell);
    IDataContainer GetData(object instruments, object fields, string parameters = null);
  }
}
