using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MELTANO.Data.Content.HistoricalPricing.TSI.Metadata
{
    /// <summary>The <see cref="RecordGeneration"/> class.</summary>
    [JsonObject(MemberSerialization.OptIn)]
    internal class RecordGeneration
    {
        #region Readonly fields

        /// <summary>Gets the annotation.</summary>
        public readonly string Annotation;

        /// <summary>Gets the clause number.</summary>
        public readonly string ClauseNumber;

        /// <summary>Gets the qualifier facts.</summary>
        public readonly List<string> QualifierFacts = new List<string>();

        /// <summary>
        /// Stays null when the record has no fieldAssignments array, and AssignFields then throws.
        /// </summary>
        private readonly FieldAssignments _fieldAssignments;

        #endregion Readonly fields

        #region Constructors

        /// <summary>Initializes a new instance of the <see cref="RecordGeneration"/> class.</summary>
        /// <param name="metadata">The <see cref="IInstrumentMeta" />.</param>
        /// <param name="record">The <see cref="JObject" />.</param>
        /// <param name="recordType">The <see cref="Rules.TsRecordType" />.</param>
        public RecordGeneration(IInstrumentMeta metadata, JObject record, Rules.TsRecordType recordType)
        {
            if (record["annotation"] is JValue annotation)
            {
                Annotation = annotation.ToString();
            }

            if (record["clauseNumber"] is JValue clauseNumber)
            {
                ClauseNumber = clauseNumber.ToString();
            }

            // Field assignments are built now, once per record, with the record type given to the
            // constructor.
            if (record["fieldAssignments"] is JArray fieldAssignments)
            {
                _fieldAssignments = new FieldAssignments(metadata, fieldAssignments, recordType);
            }

            // Replaces the default empty list. Without this array, the facts stay empty and are
            // never null.
            if (record["qualifierFacts"] is JArray qualifierFacts)
            {
                QualifierFacts = qualifierFacts.ToObject<List<string>>();
            }
        }
        #endregion Constructors

        #region Methods

        /// <summary>Assign field.</summary>
        /// <param name="summarizer">The <see cref="ISummarizer" />.</param>
        /// <param name="annotation">The annotation.</param>
        /// <returns>An <see cref="ITSRecord" />.</returns>
        public ITSRecord AssignFields(ISummarizer summarizer, string annotation)
        {
            // The same QualifierFacts list instance is passed on every call.
            return _fieldAssignments.AssignFields(summarizer, QualifierFacts, annotation);
        }
        #endregion Methods
    }
}
