/*
 * COM-visible kinds of adjustment with explicit values, so COM clients see fixed numbers.
 */
using System;
using System.Runtime.InteropServices;

namespace MELTANO.ComLibrary
{
    [ComVisible(true)]
    [Guid("39B1704D-275B-443F-BEAC-05857AB5FC8B")]
    public enum AdjustmentsEnum
    {
        unadjusted = 0,
        exchangeCorrection = 1,
        manualCorrection = 2,
        CCH = 3,
        CRE = 4,
        RPO = 5,
        RTS = 6
    }
}
