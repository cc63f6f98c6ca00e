/*
 * Values for IHistoricalPricing.TimestampLabel; member order fixes the numbers COM clients see.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace MELTANO.ComLibrary
{
  [ComVisible(true)]
  [Guid("03A52EE6-A12A-465F-A5BA-6DE0D104D72C")]
  public enum TimestampEnum
  {
    startPeriod,
    endPeriod
  }
}
