using MELTANO.Data.Content.Data;

namespace MELTANO.Data.Content.News
{
    /// <summary>
    /// This class holds the content related with news headlines.
    /// </summary>
    /// <remarks>
    /// This object's default variables are set to (){"{"}"query", "sort", "limit", "closure"{"}"}
    /// </remarks>
    public static class Headlines
    {
        /// <summary>
        /// Enum names go out verbatim as the "sort" query value through ToString, so renaming a
        /// member changes the request.
        /// </summary>
        public enum SortOrder
        {
            newToOld = 0,
            oldToNew = 1
        }

        public static IHeadlinesDefinition Definition()
        {
            return new HeadlinesDefinition();
        }

        /// <summary>
        /// Builds a follow-up request from a "meta.next" cursor returned by a previous headlines
        /// page.
        /// </summary>
        internal static IHeadlinesLink PageDefinition(string pageCursor)
        {
            return new HeadlinesLink(pageCursor);
        }
    }
}
