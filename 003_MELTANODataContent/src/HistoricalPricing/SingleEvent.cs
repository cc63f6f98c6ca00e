/*
 * Builds single-event definitions either for one given ric or with the ric left null.
 */
using Newtonsoft.Json.Linq;

namespace MELTANO.Data.Content.HistoricalPricing
{
    public static class SingleEvent
    {
        public static ISingleEventDefinition Definition(string ric)
        {
            return new SingleEventDefinition(ric);
        }

        public static ISingleEventDefinition Definition()
        {
            return new SingleEventDefinition(null);
        }
    }
}
