using MELTANO.Data.Delivery.Queue;
using Newtonsoft.Json.Linq;

namespace MELTANO.Data.Content.News
{
    /// <summary>
    /// Wraps one queue poll result; the headline is parsed only when it is read and a message is
    /// present.
    /// </summary>
    internal class StreamingHeadlinesResponse : IStreamingHeadlinesResponse
    {
        private IQueueResponse Response { get; }

        private IHeadlineQueueData HeadlineData { get; set; }

        public StreamingHeadlinesResponse(IQueueResponse response)
        {
            Response = response;
        }

        /// <summary>
        /// Available headline information when a message is received from subscriber. Use <see cref="IsMessageAvailable"/> to check data availability.
        /// </summary>
        public IHeadlineQueueData Data
        {
            get
            {
                // The parsed headline is cached, so repeated reads of Data return the same
                // instance.
                if (HeadlineData == null && Response.IsMessageAvailable)
                {
                    // The message payload must be a JSON object; any other token type reaches
                    // HeadlineQueueData as null.
                    HeadlineData = new HeadlineQueueData(Response.Data.Raw as JObject);
                }

                return HeadlineData;
            }
        }

        /// <summary>
        /// Return whether a message is available or not.
        /// </summary>
        public bool IsMessageAvailable => Response.IsMessageAvailable;

        /// <summary>
        /// The HTTP status in case of <see cref="IResponse.IsSuccess"/> is false. Usually because of a timeout.
        /// </summary>
        public JObject Error => Response.Error;

        /// <summary>
        /// Returns whether the result look valid one or not.
        /// </summary>
        public bool IsSuccess => Response.IsSuccess;
    }
}
