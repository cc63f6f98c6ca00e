/*
 * Searches by asset class and criteria text, returning an untyped object.
 */
using Microsoft.Office.Interop.Excel;

namespace MELTANO.ComLibrary
{
  public interface IRDPSearch
  {
    object GetData(AssetClassEnum assetClass,
        string searchCriteria,
        string parameters = null);
  }
}
