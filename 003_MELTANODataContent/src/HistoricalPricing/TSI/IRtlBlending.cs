/*
 * Blend turns an optional Qos, an optional rtl value and a JSON message sequence number into a
 * BlendingState, with CurrentState and Reset alongside.
 */
using Newtonsoft.Json.Linq;
using static MELTANO.Data.Content.HistoricalPricing.HistoricalPricing;

namespace MELTANO.Data.Content.HistoricalPricing.TSI
{
    internal interface IRtlBlending
    {
        BlendingState Blend(Qos? qualityOfService, int? rtl, JValue msgSeqNum);
        BlendingState CurrentState { get; }
        void Reset();
    }
}
