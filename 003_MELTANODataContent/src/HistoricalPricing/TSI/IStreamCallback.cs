/*
 * Receives stream output as four separate calls: inserted data sets, updated data sets, JSON
 * status objects and error strings.
 */
using MELTANO.Data.Content.Data;
using Newtonsoft.Json.Linq;

namespace MELTANO.Data.Content.HistoricalPricing.TSI
{
	internal interface IStreamCallback
	{
        void InsertCb(IDataSet insert);
        void UpdateCb(IDataSet update);
        void StatusCb(JObject status);
        void ErrorCb(string error);
    }
}
