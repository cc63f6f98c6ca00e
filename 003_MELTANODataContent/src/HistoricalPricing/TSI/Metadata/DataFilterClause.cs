/*
 * Holds one data filter clause: an optional reject group, an optional accept group and a
 * RecordGeneration built from the record template. Callers use EvaluateConditions to decide
 * whether the clause applies to the current summarizer state. They then call GenerateRecord, which
 * passes the clause's Annotation into RecordGeneration.AssignFields.
 */
using static MELTANO.Data.Content.HistoricalPricing.TSI.Rules;
using Newtonsoft.Json.Linq;

namespace MELTANO.Data.Content.HistoricalPricing.TSI.Metadata
{
	internal sealed class DataFilterClause
	{
		/// <summary>
		/// Null when the clause JSON has no scalar "annotation".
		/// </summary>
		public readonly string Annotation;

		public readonly string ClauseNumber;

		private GroupCondition _accept;

		private GroupCondition _reject;

		private RecordGeneration _record;

		public string RootClause { get; }

		/// <summary>
		/// The reject and accept groups are parsed before the record template, and each group is
		/// optional.
		/// </summary>
		public DataFilterClause(IInstrumentMeta metadata, JObject clause, JObject record, TsRecordType recordType, string rootClause)
		{
			RootClause = rootClause;
			if (clause["annotation"] is JValue annotation)
			{
				Annotation = annotation.ToString();
			}
			if (clause["clauseNumber"] is JValue clauseNum)
			{
				ClauseNumber = clauseNum.ToString();
			}
			ParseRejectConditions(clause);
			ParseAcceptConditions(clause);
			ParseRecord(metadata, record, recordType);
		}

		private void ParseRejectConditions(JObject clause)
		{
			if (clause["rejectCondition"] is JObject rejectCondition)
			{
				_reject = new GroupCondition(rejectCondition);
			}
		}

		private void ParseAcceptConditions(JObject clause)
		{
			if (clause["acceptCondition"] is JObject acceptCondition)
			{
				_accept = new GroupCondition(acceptCondition);
			}
		}

		private void ParseRecord(IInstrumentMeta metadata, JObject record, TsRecordType recordType)
		{
			_record = new RecordGeneration(metadata, record, recordType);
		}

		/// <summary>
		/// The reject group is checked first, and a true result vetoes the clause even if the
		/// accept group would pass. A clause with neither group always passes.
		/// </summary>
		public bool EvaluateConditions(ISummarizer summarizer)
		{
			if (_reject != null && _reject.EvaluateCondition(summarizer))
			{
				return false;
			}
			if (_accept != null && !_accept.EvaluateCondition(summarizer))
			{
				return false;
			}
			return true;
		}

		internal ITSRecord GenerateRecord(ISummarizer summarizer)
		{
			// _record is always assigned by the constructor, so this only depends on
			// RecordGeneration.
			return _record.AssignFields(summarizer, Annotation);
		}
	}
}
