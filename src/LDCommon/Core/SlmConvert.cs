using System;

namespace BrireTo.SelmeVex.LDCommon.Core
{
    public static class SlmConvert
    {
        // A stored mean square of the normalised pressure in decibels; zero, negative or NaN gives InvalidVal.
        public static float VsqTodB(float vsq)
        {
            if (vsq > 0.0f)
            {
                return (float)(10.0 * Math.Log10(vsq));
            }
            return SlmConstants.InvalidVal;
        }
    }
}
