/*
 * Wraps an endpoint response by turning each element of its raw JSON array into a
 * HistoricalPricingDataSetMsg. Per-record status objects are collected with that record's universe
 * into Errors.
 */
using MELTANO.Data.Content.Data;
using MELTANO.Data.Core;
using MELTANO.Data.Delivery.Request;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;

namespace MELTANO.Data.Content.HistoricalPricing
{
    internal class HistoricalPricingResponseMsg : IDataSetResponseMsg
    {
        public IEndpointResponse Response { get; }

        private JArray _status;

        /// <summary>
        /// Created on first use, so _status stays null until a status is found.
        /// </summary>
        private JArray Status
        {
            get
            {
                if (_status == null)
                {
                    _status = new JArray();
                }

                return _status;
            }
        }

        public IList<IDataSetMsg> Records { get; }

        public JToken Errors { get; }

        public HistoricalPricingResponseMsg(IEndpointResponse response)
        {
            Response = response;
            if (response.IsSuccess)
            {
                // Records stays null when the call failed or the raw payload is not a JArray.
                var data = response.Data?.Raw as JArray;
                if (data != null)
                {
                    Records = new List<IDataSetMsg>();
                    foreach (JToken record in data)
                    {
                        // A non-object element becomes a null record, which gives an empty message
                        // with IsEmpty true.
                        var hpResponse = new HistoricalPricingDataSetMsg(record as JObject);
                        Records.Add(hpResponse);
                        if (record["status"] is JObject status)
                        {
                            Status.Add(new JObject { { "Universe", new JArray(hpResponse.Universe) }, { "Status", status } });
                        }
                    }

                    // The field is checked rather than Status so that reading it does not create
                    // an empty array, and Errors stays null when no record had a status.
                    if (_status != null) //we detected an error and we have a response with errors
                    {
                        this.Errors = Status;
                    }
                }
            }
        }
    }
}
