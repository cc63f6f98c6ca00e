/*
 * Defines a chained historical-pricing request. Each option method returns IHistoricalPricing, so
 * calls can be strung together before DisplayCell and then GetData. A stream is started with
 * OpenStream, stopped with CloseStream, and its state is read through IsStreamActive.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Microsoft.Office.Interop.Excel;

namespace MELTANO.ComLibrary
{
  /// <summary>
  /// Names follow ISO 8601 duration form, as in PT5M and P1M. EVENTS does not. As a COM-visible
  /// enum, member order fixes the numbers COM clients see, so inserting a member shifts all later
  /// values.
  /// </summary>
  [ComVisible(true)]
  [Guid("8063CC1B-4F46-4741-BA88-2C7340EB58CB")]
  public enum IntervalEnum
  {
    P1D,
    P7D,
    P1W,
    P1M,
    P3M,
    P12M,
    P1Y,
    PT1M,
    PT5M,
    PT10M,
    PT30M,
    PT60M,
    PT1H,
    EVENTS,
  }

  public interface IHistoricalPricing
  {
    IHistoricalPricing Fields(object fields);
    IHistoricalPricing Interval(IntervalEnum interval);
    IHistoricalPricing Start(DateTime startDate);
    IHistoricalPricing End(DateTime endDate);
    IHistoricalPricing Count(int count);
    IHistoricalPricing PinStart(bool pinStart);
    IHistoricalPricing Adjustments(object adjustments);
    IHistoricalPricing Sessions(object sessions);
    IHistoricalPricing TimestampLabel(TimestampEnum timestampLabel);
    IHistoricalPricing RequestMode(string requestMode);
    IHistoricalPricing DisplayMode(string displayMode);

    IHistoricalPricing DisplayCell(Range cell);
    IDataContainer GetData(object instruments);
    void OpenStream(object instrument, string service = null,
      string frequency = null);
    void CloseStream();
    bool IsStreamActive { get; }
  }
}
