/*
 * Metadata loaded through a session. It provides time zones by code, optional derivation rules,
 * and a check of whether a field is filtered for given qualifier actions.
 */
using System.Threading.Tasks;
using MELTANO.Data.Core;

namespace MELTANO.Data.Content.HistoricalPricing.TSI.Metadata
{
    internal interface IGlobalMeta
    {
        Task LoadMetaDataAsync(ISession session);
        bool TryGetTimeZone(string timeZoneCode, out ITimeZone? timezone);

        public IDerivationRules? DerivationRules { get; }
        bool IsFieldFiltered(string field, System.Collections.Generic.IList<int> qualifierActions);

    }
}
