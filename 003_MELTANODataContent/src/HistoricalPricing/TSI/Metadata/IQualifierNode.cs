/*
 * A qualifier with a code, an exchange code, a description and an integer action.
 */
using System;

namespace MELTANO.Data.Content.HistoricalPricing.TSI.Metadata
{
    internal interface IQualifierNode
    {
        string Code { get; }
        string ExchangeCode { get; }
        string Description { get; }
        Int32 Action { get; }
    }
}
