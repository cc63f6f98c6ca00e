/*
 * Entry point for building search requests. The three enums name the views each endpoint accepts,
 * and each Definition overload returns a SearchDefinition with exactly one view set. An
 * ExploreView request is sent to the "explore" path, a LightView to the "discovery.searchlight"
 * endpoint, and a View to the "root" path of "discovery.search".
 */
namespace MELTANO.Data.Content.SearchService
{
    /// <summary>
    /// <para>
    /// Contains methods to construct a search request.
    /// From this object, you can select the one of two views to use: either Root or Explore.
    /// </para>
    /// </summary>
    public static class Search
    {
        /// <summary>
        /// Names sent as the "View" body field of an explore search.
        /// </summary>
        public enum ExploreView
        {
            Entities,
            CatalogItems
        }


        /// <summary>
        /// Views served by the "discovery.searchlight" endpoint; the name is sent as the "View"
        /// body field.
        /// </summary>
        public enum LightView
        {
            CommodityQuotes,
            EquityDerivativeQuotes,
            EquityQuotes,
            FundQuotes,
            GovCorpInstruments,
            IndexInstruments,
            IndicatorQuotes,
            Organisations,
            SearchAllLight,
            STIRs
        }


        /// <summary>
        /// Views served by the "root" path of "discovery.search".
        /// </summary>
        public enum View
        {
            BondFutOptQuotes,
            CdsInstruments,
            CdsQuotes,
            CmoInstruments,
            CmoQuotes,
            CommodityQuotes,
            DealsMergersAndAcquisitions,
            DerivativeInstruments,
            DerivativeQuotes,
            EquityDerivativeInstruments,
            EquityDerivativeQuotes,
            EquityInstruments,
            EquityQuotes,
            FixedIncomeInstruments,
            FixedIncomeQuotes,
            FundQuotes,
            GovCorpInstruments,
            GovCorpQuotes,
            IndexInstruments,
            IndexQuotes,
            IndicatorQuotes,
            Instruments,
            IRDQuotes,
            LoanInstruments,
            LoanQuotes,
            MoneyQuotes,
            MortgageInstruments,
            MortQuotes,
            MunicipalInstruments,
            MunicipalQuotes,
            Organisations,
            People,
            PhysicalAssets,
            Quotes,
            QuotesAndSTIRs,
            SearchAll,
            STIRs,
            VesselPhysicalAssets,
            YieldCurveContQuotes
        }


        /// <summary>
        /// Build a search definition
        /// </summary>
        /// <returns>A search definition interface</returns>
        public static ISearchDefinition Definition(ExploreView view = Search.ExploreView.Entities)
        {
            // With no argument this starts an explore search over Entities.
            return new SearchDefinition(view);
        }


        public static ISearchDefinition Definition(Search.View view)
        {
            return new SearchDefinition(view);
        }


        public static ISearchDefinition Definition(Search.LightView view)
        {
            return new SearchDefinition(view);
        }


    }
}
