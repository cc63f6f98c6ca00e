using System.IO.Compression;
using Newtonsoft.Json.Linq;
using System;   
using MELTANO.Data.Delivery.Request;
using MELTANO.Data.Content.Data;
using MELTANO.Data.Core;
using MELTANO.Data.Delivery.Stream;

namespace MELTANO.Data.Content.News
{
	/// <summary>
	/// The Datafeed member names are used as stream item names through ToString. Renaming a member
	/// changes which item is requested and how analytics items are routed.
	/// </summary>
	public static class MachineReadableNews
	{

		/// <summary>
		/// Each call returns a new, independent definition.
		/// </summary>
		public static IMRNDefinition Definition()
		{
			return new MRNDefinition();
		}

		/// <summary>
		/// Available MRN datafeed
		/// </summary>
		public enum Datafeed
		{
			//Machine Readable News Story feed
			MRN_STORY,
			//News analytics assets feed
			MRN_NA_ENT0,
			//News analytics events feed
			MRN_NA_DOC
		}

		/// <summary>
		/// MRN Message Type
		/// </summary>
		public enum NewsStoryType
		{
			/// <summary> Unknown news story type </summary>
			Unknown = -1,

			/// <summary> Alert type </summary>
			Alert,
			/// <summary> News in Text (NITS) </summary>
			FirstTake,
			/// <summary> Subsequent corrired document </summary>
			SubsequentTake,
			/// <summary> Correction </summary>
			Correction,
			/// <summary> Corrected document </summary>
			Corrected,
			/// <summary> Update </summary>
			Update,
			/// <summary> Deletion </summary>
			Deletion
		}

	}


}
