/*
 * Internal queue call result: success flag, queue data, whether a message is available, and error.
 */
using Newtonsoft.Json.Linq;

namespace MELTANO.Data.Content.News
{
    internal interface IStreamingHeadlinesResponse
    {
        bool IsSuccess { get; }

        IHeadlineQueueData Data { get; }

        bool IsMessageAvailable { get; }

        JObject Error { get; }
    }
}
