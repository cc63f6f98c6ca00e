using Newtonsoft.Json.Linq;

namespace MELTANO.Data.Content.News
{
    /// <summary>
    /// This class holds the content related with a News image.
    /// </summary>
    internal class ImageData : IImageData
    {
        public ImageData(JToken raw)
        {
            Raw = raw;

            // Reads bytes from a top-level "Image" field when present, otherwise from the first
            // OtherContent entry of a newsItem; both give null when absent.
            if (raw["Image"] == null)
            {
                Image = raw.SelectToken("newsItem.OtherContent[0]._")?.ToObject<byte[]>();
            }
            else
            {
                Image = (byte[]?)raw["Image"];
            }
        }

        public JToken Raw { get; }

        public byte[]? Image { get; }
    }
}
