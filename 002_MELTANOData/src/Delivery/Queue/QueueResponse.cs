/*
 * Carries the outcome of one queue poll: the success flag, whether a message arrived, the message
 * contents, any error, and the request that was sent.
 */
using System.Text;
using Newtonsoft.Json.Linq;

namespace MELTANO.Data.Delivery.Queue
{
    internal class QueueResponse : IQueueResponse
    {
        public JObject RequestMessage { get; set; } = new JObject();
        public IQueueMessage Data { get; set; }
        public bool IsSuccess { get; set; }
        public bool IsMessageAvailable { get; set; }
        public JObject Error { get; set; }

        public override string ToString()
        {
            StringBuilder builder = new StringBuilder();

            builder.AppendLine("{");
            builder.AppendLine($"\tIsSuccess: {IsSuccess}");
            // Contents are printed only for a successful response that has a message. A failed
            // response prints Error instead, and the request is printed in both cases.
            if (IsSuccess)
            {
                builder.AppendLine($"\tIsMessageAvailable: {IsMessageAvailable}");
                if (IsMessageAvailable)
                {
                    builder.AppendLine($"\tContents: {Data.Raw}");
                }
            }
            else
            {
                builder.AppendLine($"\tError: {Error}");
            }

            builder.AppendLine($"\tRequest: {RequestMessage}");

            return builder.ToString();
        }
    }
}
