/*
 * Shared constants for sound level meter data: an invalid-value marker, the Unix epoch that SLM
 * start times count seconds from, and fixed counts such as band and RT60 array sizes.
 */
using System;

namespace BrireTo.SelmeVex.LDCommon.Core
{
    public static class SlmConstants
    {
        public const float InvalidVal = -999.0f;
        public static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        public const uint MaxStructVersion = 100;

        public const int FullOctaveBins = 12;
        /// <summary>
        /// 36 bands, three for each full-octave band.
        /// </summary>
        public const int ThirdOctaveBins = 3 * FullOctaveBins;
        public const int FullOctave = 1;
        public const int ThirdOctave = 3;

        public const int Sz16 = 16;
        public const int DoseChannels = 4;
        public const int NumMarkers = 10;
        public const int NumLns = 6;
        public const int NumStatBins = 100;
        public const int NumEventCounters = 5;
        public const int MaxExcelRows = 1048575;
        public const int CalHists = 10;
        public const int MaxDecaysPerPosition = 16;
        public const int NumRt60TimeSamples = 100;
    }
}
