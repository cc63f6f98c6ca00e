using System;
using System.Collections.Generic;
using System.Linq;

namespace MELTANO.Data.Content.ESG
{
    /// <summary>
    /// Provides access to DirectScore data.
    /// </summary>
    public static class DirScores
    {
        /// <summary>
        /// <param name="universe">
        /// The list of instruments to request..
        /// </param>
        /// <returns>
        /// <para><seealso cref="IDirScoresDefinition"/> definition of Data.Esg.DirectScore layer</para>
        /// </returns>
        /// </summary>
        public static IDirScoresDefinition Definition(params string[] universe)
        {
            return new DirScoresDefinition(universe);
        }

        /// <summary>
        /// <param name="universe">
        /// The list of instruments to request..
        /// </param>
        /// <returns>
        /// <para><seealso cref="IDirScoresDefinition"/> definition of Data.Esg.DirectScore layer</para>
        /// </returns>
        /// </summary>
        public static IDirScoresDefinition Definition(IEnumerable<string> universe)
        {
            // The sequence is copied into an array once, so changes to the source made later are
            // not seen.
            return new DirScoresDefinition(universe.ToArray());
        }

        /// <summary>
        /// <returns>
        /// <para><seealso cref="IDirScoresDefinition"/> definition of Data.Esg.DirectScore layer</para>
        /// </returns>
        /// <para>Sample:</para>
        /// <code>
        /// await DirScores
        ///     .Definition()
        ///     .Universe("Universe")
        ///     .GetDataAsync();
        /// </code>
        /// </summary>
        public static IDirScoresDefinition Definition()
        {
            // Starts with an empty universe, which is set later through Universe().
            return new DirScoresDefinition(Array.Empty<string>());
        }
    }
}
