/*
 * Turns a top-news endpoint reply into typed headline data. The constructor routes the reply
 * through the private Response setter, which does all the parsing once. HttpStatus, HttpHeaders
 * and IsSuccess then read straight from the stored reply.
 */
using System.Collections.Generic;
using MELTANO.Data.Delivery.Request;
using Newtonsoft.Json.Linq;

namespace MELTANO.Data.Content.News
{
    /// <summary>
    /// Wraps the top-news reply; on success every object in its "data" array becomes a headline
    /// node, and Data stays null otherwise.
    /// </summary>
    internal class TopNewsHeadlinesResponse : ITopNewsHeadlinesResponse
    {
        private IEndpointResponse _response;

        public TopNewsHeadlinesResponse(IEndpointResponse response)
        {
            Response = response;
        }

        public ITopNewsHeadlinesData Data { get; internal set; }
        public JObject HttpStatus => Response.HttpStatus;
        public JToken HttpHeaders => Response.HttpHeaders;
        public bool IsSuccess => Response.IsSuccess;

        private IEndpointResponse Response
        {
            get => _response; set
            {
                _response = value;
                // A successful reply that has no "data" array still gets a data object with an
                // empty Headlines list.
                if (_response.IsSuccess)
                {
                    TopNewsHeadlinesData topNewsObject = new TopNewsHeadlinesData(_response.Data.Raw);
                    topNewsObject.Headlines = new List<ITopNewsHeadlinesNode>();

                    if (_response.Data.Raw["data"] is JArray jarray)
                    {
                        foreach (JToken headline in jarray)
                        {
                            // Entries that are not JSON objects, such as strings or nested arrays,
                            // are skipped.
                            if (headline is JObject)
                            {
                                topNewsObject.Headlines.Add(new TopNewsHeadlinesNode(headline));
                            }
                        }
                    }
                    Data = topNewsObject;
                }
            }
        }
    }
}
