/*
 * Callback taking an item count; IHistoricalResponse.LaunchUpdateTimer accepts one.
 */
using System.Runtime.CompilerServices;

namespace MELTANO.ComLibrary
{
  public delegate void MPWorksheetHandler(int itemCnt);
}
