using MELTANO.Data.Content.Data;

namespace MELTANO.Data.Content.News
{
    /// <summary>
    /// This class holds the content related with a News image.
    /// </summary>
    /// <remarks>
    /// This object's default variables are set to {"image ID", "image type", and "closure"}
    /// </remarks>
    public static class Image
    {
        /// <summary>
        /// JSON and IMAGE select the form in which the image is fetched.
        /// </summary>
        public enum ImageType
        {
            JSON = 0,
            IMAGE = 1
        }

        public static IImageDefinition Definition(string imageId)
        {
            return new ImageDefinition(imageId);
        }

        /// <summary>
        /// Creates a definition with a null image id, to be supplied later.
        /// </summary>
        public static IImageDefinition Definition()
        {
            return new ImageDefinition(null);
        }
    }
}
