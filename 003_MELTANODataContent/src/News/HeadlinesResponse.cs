/*
 * Wraps one or more endpoint responses as a single headlines result. The first response supplies
 * HttpStatus, HttpHeaders and IsSuccess, and, when it succeeded, a HeadlinesData with an empty
 * headline list. AddHeadlines then parses each JSON object in every successful page's "data" array
 * into HeadlineData and appends it.
 */
using System.Collections.Generic;
using MELTANO.Data.Delivery.Request;
using MELTANO.Data.Content.Data;
using Newtonsoft.Json.Linq;

namespace MELTANO.Data.Content.News
{
    internal class HeadlinesResponse : IHeadlinesResponse
    {
        private IEndpointResponse _response;
        private IEndpointResponse Response
        {
            get => _response;
            set
            {
                _response = value;
                // When the first response failed, Data stays null and AddHeadlines adds nothing
                // for any page.
                if (_response.IsSuccess)
                {
                    Data = new HeadlinesData(_response.Data!.Raw){ Headlines = new List<IHeadlineData>() };
                }
            }
        }

        public HeadlinesResponse(IEndpointResponse response)
        {
            Response = response;
            AddHeadlines(response);
        }

        /// <summary>
        /// Only the first response in the sequence becomes Response. Later raw payloads are merged
        /// into Data.Raw only when both are JSON arrays, but headlines from every later successful
        /// page are appended either way.
        /// </summary>
        public HeadlinesResponse(IEnumerable<IEndpointResponse> responses)
        {
            foreach (IEndpointResponse response in responses)
            {
                if (_response == null)
                {
                    Response = response;
                }
                else if (this.Data?.Raw is JArray jArray1 && response.Data!.Raw is JArray jArray2)
                {
                    jArray1.Merge(jArray2);
                }

                AddHeadlines(response);
            }
        }

        /// <summary>
        /// Entries in "data" that are not JSON objects are skipped.
        /// </summary>
        private void AddHeadlines(IEndpointResponse pageResponse)
        {
            if (this.Data != null && pageResponse.IsSuccess && pageResponse.Data!.Raw["data"] is JArray headlines)
            {
                foreach (JToken headline in headlines)
                {
                    if (headline is JObject jObject)
                    {
                        this.Data.Headlines!.Add(new HeadlineData(jObject));
                    }
                }
            }
        }

        public IHeadlinesData Data { get; internal set; } = null!;

        public JObject? HttpStatus
        {
            get => Response.HttpStatus;
        }

        public JToken HttpHeaders
        {
            get => Response.HttpHeaders;
        }

        public bool IsSuccess
        {
            get => Response.IsSuccess;
        }
    }
}
