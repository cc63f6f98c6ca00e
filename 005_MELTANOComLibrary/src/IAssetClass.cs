/*
 * Read-only search settings for one asset class, which RDPSearch uses to set up a search.
 */
using MELTANO.Data.Content.SearchService;
using static MELTANO.Data.Content.SearchService.Search;

namespace MELTANO.ComLibrary
{
    internal interface IAssetClass
    {
        string Asset { get; }
        View View { get; }
        string Filter { get; }
        string Select { get; }
    }
}
