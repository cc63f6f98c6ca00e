/*
 * COM-visible asset class names whose values follow declaration order from zero; RDPSearch matches
 * the configuration's Asset strings to these names exactly, including case.
 */
using System.Runtime.InteropServices;

namespace MELTANO.ComLibrary
{
    [ComVisible(true)]
    [Guid("7F791D90-8D58-4F5D-86AD-DEE1052B69CC")]
    public enum AssetClassEnum
    {
        AGRICULTURE,
        BOND,
        CDS,
        CDSINDEX,
        CMO,
        COMMO,
        ECONOMIC,
        ENERGY,
        EQUITY,
        FICURVE,
        FUND,
        FUTURE,
        FXMM,
        INDICES,
        IRFUTOPT,
        MBS,
        METAL,
        MUNI,
        OPTION,
        PHYSICALASSET,
        TRANSPORT,
        WARRANT,
        WEATHER
    }
}
