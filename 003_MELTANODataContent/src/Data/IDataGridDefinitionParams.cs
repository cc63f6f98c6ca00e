using Newtonsoft.Json.Linq;

namespace MELTANO.Data.Content.Data
{
    /// <summary>
    /// Containing Data Grid Parameter
    /// </summary>
    public interface IDataGridDefinitionParams
    {
        /// <summary>
        /// Gets array of universe code.
        /// </summary>
        string[] Universe { get; }

        /// <summary>
        /// Gets array of data fields to be retrieved.
        /// </summary>
        FRField[] Fields { get; }

        /// <summary>
        /// Gets object of behavioral modifier parameters.
        /// </summary>
        JObject Parameters { get; }

        /// <summary>
        /// Gets output mode for fields or/and headers.
        /// </summary>
        string Output { get; }

        /// <summary>
        /// Gets closure
        /// </summary>
        object Closure { get; }
    }
}
