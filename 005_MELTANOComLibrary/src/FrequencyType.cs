/*
 * Internal enumeration of data frequencies: streaming, snapshot and four time units.
 */
namespace MELTANO.ComLibrary
{
    internal enum FrequencyType
    {
        Stream,
        Snap,
        Seconds,
        Minutes,
        Hours,
        Days
    }
}
