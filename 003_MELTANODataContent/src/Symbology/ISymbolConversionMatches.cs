/*
 * Lists the identifiers that one matched instrument can carry, one read-only string per identifier
 * scheme, plus a description.
 */
using Newtonsoft.Json.Linq;

namespace MELTANO.Data.Content.Symbology
{
    public interface ISymbolConversionMatches
    {
        string Description { get; }
        string RIC { get; }
        string CUSIP { get; }
        string ISIN { get; }
        string SEDOL { get; }
        string PermID { get; }
        string LipperID { get; }
        string Ticker { get; }
    }
}
