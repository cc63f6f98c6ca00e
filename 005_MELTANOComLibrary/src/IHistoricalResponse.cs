/*
 * Internal, disposable contract that turns a streamed data set for one item into an IDataContainer
 * in one of three ways: summarizing, merging or blending. Each way uses a time zone map keyed by
 * string, and BlendStream also takes an optional maxCount. LaunchUpdateTimer ties a target cell, a
 * stream and a worksheet handler together.
 */
using System;
using System.Runtime.CompilerServices;
using MELTANO.Data.Content.Data;
using MELTANO.Data.Delivery.Stream;
using Microsoft.Office.Interop.Excel;
using NLog;

namespace MELTANO.ComLibrary
{
  internal interface IHistoricalResponse : IDisposable
  {
    IDataContainer SummarizeStream(
      string item,
      IDataSet data,
      System.Collections.Generic.IDictionary<string, string> localTz);

    IDataContainer MergeStream(
      string item,
      IDataSet data,
      System.Collections.Generic.IDictionary<string, string> localTz);

    IDataContainer BlendStream(
      string item,
      IDataSet data,
      System.Collections.Generic.IDictionary<string, string> localTz,
      int? maxCount);

    void BufferUpdate();

    void InsertRange(Range cell);

    void LaunchUpdateTimer(
      Range cell,
      IStream stream,
      MPWorksheetHandler handler);
  }
}
