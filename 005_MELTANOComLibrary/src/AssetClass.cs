/*
 * Plain data holder for one asset request: asset name, search View, filter and select text.
 */
using static MELTANO.Data.Content.SearchService.Search;

namespace MELTANO.ComLibrary
{
    internal class AssetClass : IAssetClass
    {
        public string Asset { get; set; }
        public View View { get; set; }
        public string Filter { get; set; }
        public string Select { get; set; }
    }
}
