namespace MELTANO.Data.Content.Symbology
{
    /// <summary>
    /// Symbol conversion: only the symbol schemes that its interfaces name. Nothing in the library
    /// creates a conversion request yet.
    /// </summary>
    public static class SymbolConversion
    {
        /// <summary>
        /// Symbol schemes, as named in <see cref="ISymbolConversionMatches"/>.
        /// </summary>
        public enum SymbolType
        {
            RIC,
            ISIN,
            CUSIP,
            SEDOL,
            Ticker,
            LipperID,
            PermID
        }
    }
}
