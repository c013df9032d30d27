using BrireTo.SelmeVex.LDCommon.Legacy;

namespace BrireTo.SelmeVex.LDCommon.Utilities
{
    public static class HvmConvert
    {
        // A stored HVM100 level is in hundredths of the integration's unit: m/s² (off), m/s (single), m (double).
        public static float GetLevelInMeters(short level, IntMethod integration)
        {
            return level / 100f;
        }
    }
}
