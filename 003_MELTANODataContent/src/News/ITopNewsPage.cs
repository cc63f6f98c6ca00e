using System;

namespace MELTANO.Data.Content.News
{
    /// <summary>
    /// Top news story revision.
    /// </summary>
    public interface ITopNewsPage
    {
        /// <summary>
        /// Stories story reference.
        /// </summary>
        string Page { get; }

        /// <summary>
        /// Stories revision ID.
        /// </summary>
        string RevisionID { get; }

        /// <summary>
        /// Revision date.
        /// </summary>
        DateTime RevisionDate { get; }

        /// <summary>
        /// Top news headline identifier.
        /// </summary>
        string TopNewsID { get; }
    }
}
