/*
 * Provides conversions on HVM values. An interval enum becomes an averaging time of at least 1,
 * and a displayed value goes back to m/s², either by dividing out a fixed unit factor or, for ISO
 * 2631 dB, by scaling a reference by a power of ten.
 */
using System;
using BrireTo.SelmeVex.LDCommon.Legacy;

namespace BrireTo.SelmeVex.LDCommon.Utilities
{
    public static class HvmExtensions
    {
        public static int GetHvmAverageTime(this IntervalTimeEnum interval)
        {
            // Casts the enum to its number, so zero or negative values give 1.
            return Math.Max(1, (int)interval);
        }

        // Inverse of the display conversions of HvmTranslatorBase.ProcessUnits; dB levels use the velocity
        // (x 0.001) and displacement (x 0.000001) references when integrated, as GetA8Value does.
        public static double FromSpecifiedUnitsToMpS2(this double value, HvmUnits units, ReferenceLevel dBRef, IntMethod integration)
        {
            switch (units)
            {
                case HvmUnits.hvUnitsCMPSS:
                    return value / 100.0;

                case HvmUnits.hvUnitsFPSS:
                    return value / 3.2808399;

                case HvmUnits.hvUnitsIPSS:
                    return value / 39.3700787;

                case HvmUnits.dB_ISO5349:
                    return value / 0.101971621;

                case HvmUnits.dB_ISO2631:
                    // The reference is 0.000001 for dB_MPOWER1 and 0.00001 otherwise, and the
                    // integration can scale it further. For example, 20 dB with dB_MPOWER1 and no
                    // scaling gives 0.000001 x 10 = 0.00001.
                    double baseRef = dBRef == ReferenceLevel.dB_MPOWER1 ? 0.000001 : 0.00001;
                    if (integration == IntMethod.hvInt1Sec)
                    {
                        baseRef *= 0.001;
                    }
                    else if (integration == IntMethod.hvInt8Hr)
                    {
                        baseRef *= 0.000001;
                    }
                    return baseRef * Math.Pow(10, value / 20.0);

                default:
                    // Any unit not listed above is returned unchanged.
                    return value;
            }
        }
    }
}
