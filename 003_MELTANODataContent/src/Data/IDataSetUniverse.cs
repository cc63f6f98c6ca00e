namespace MELTANO.Data.Content.Data
{
    /// <summary>
    /// Universe code and corresponding name.
    /// </summary>
    public interface IDataSetUniverse
    {
        /// <summary>
        /// Universe code as requested.
        /// </summary>
        string Instrument { get; }
        string CommonName { get; }
        string PermID { get; }
        string Currency { get; }
    }
}
