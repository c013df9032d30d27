/*
 * MeasureFft pairs an FFT record struct with its span, line-count and window settings. FftRecord_t
 * holds the info block and the average and maximum level arrays.
 */
namespace BrireTo.SelmeVex.LDCommon.Legacy
{
    public class MeasureFft
    {
        public FftRecord_t Fft { get; set; }
        public FftFrequencySpan FrequencySpan { get; set; }
        public FftLines NumLines { get; set; }
        public FftWindow Window { get; set; }

        // Keeps stInfo; a copy of Fft taken afterwards shares the new level arrays.
        public void InitLevelArrays(uint arraySize)
        {
            // Copy, change, then store back, because a struct property's fields cannot be assigned
            // through its getter.
            FftRecord_t fft = Fft;
            fft.stLevels.levelAvg = new float[arraySize];
            fft.stLevels.levelMax = new float[arraySize];
            Fft = fft;
        }
    }

    public struct FftRecord_t
    {
        public FftInfo_t stInfo;
        public FftLevels_t stLevels;
    }

    public struct FftLevels_t
    {
        public float[] levelAvg;
        public float[] levelMax;
    }
}
