/*
 * Containers for reverberation-time measurement data: Rt60Position holds a receiver, which holds
 * one Rt60Measure, and each is created eagerly. Rt60Measure keeps its arrays inside value-type
 * structs exposed as properties. Changing a field of Rt60 or Rt60ByTime therefore means copying
 * the struct out, changing it and assigning it back. Array contents, by contrast, can be changed
 * through a copy because the arrays are shared.
 */
using BrireTo.SelmeVex.LDCommon.Core;

namespace BrireTo.SelmeVex.LDCommon.Legacy
{
    public class Rt60Position
    {
        public Rt60Receiver Rx { get; set; } = new Rt60Receiver();
    }

    public class Rt60Receiver
    {
        public Rt60Measure T2 { get; set; } = new Rt60Measure();
    }

    public class Rt60Measure
    {
        public MeasureSubType SubType { get; set; }
        public int TotalCount { get; set; }
        public int AverageCount { get; set; }
        public int Positions { get; set; }
        public int Position { get; set; }
        public bool IncludeInAvg { get; set; }
        public int Bandwidth { get; set; }
        public int MaxBins { get; set; }
        public int SampleCount { get; set; }
        public Rt60Record_t Rt60 { get; set; }
        public Rt60ByTime_t Rt60ByTime { get; set; }
        public bool ByTimeAverageInitialized { get; set; }

        public Rt60Measure()
        {
            // These arrays are sized for ThirdOctaveBins whatever Bandwidth is: 12 sample rows of
            // 36 floats each for stAvg and for stSpl, 16 decay counts and 36 limits.
            Rt60 = new Rt60Record_t
            {
                stAvg = new Rt60Average_t
                {
                    stSam = Rt60Samples_t.Create(),
                    decaysPerPosition = new int[SlmConstants.MaxDecaysPerPosition]
                },
                stSpl = new Rt60Spl_t
                {
                    stSam = Rt60Samples_t.Create(),
                    stLim = new Rt60Limits_t[SlmConstants.ThirdOctaveBins]
                }
            };
            SetMaxBins();
        }

        /// <summary>
        /// MaxBins is 12 only when Bandwidth equals the OCTAVE value and 36 otherwise. It does not
        /// follow later Bandwidth changes until this method runs again.
        /// </summary>
        public void SetMaxBins()
        {
            MaxBins = (Bandwidth == (int)FilterBandwidth.OCTAVE) ? SlmConstants.FullOctaveBins : SlmConstants.ThirdOctaveBins;
        }

        // Fresh by-time arrays for MaxBins bands; a copy of Rt60ByTime shares them.
        public void InitByTimeAverage()
        {
            // Sized from the current MaxBins, so SetMaxBins must already reflect the intended
            // bandwidth; with MaxBins 12 this gives 12 rows of 100 time samples, 1200 floats.
            Rt60ByTime_t byTime = new Rt60ByTime_t
            {
                freq = new Rt60Sample_t[MaxBins],
                stLim = new Rt60Limits_t[MaxBins]
            };
            for (int idx = 0; idx < MaxBins; ++idx)
            {
                byTime.freq[idx].sample = new float[SlmConstants.NumRt60TimeSamples];
            }
            Rt60ByTime = byTime;
            ByTimeAverageInitialized = true;
        }
    }

    public struct Rt60Record_t
    {
        public MeasureSubType recType;
        public Rt60Average_t stAvg;
        public Rt60Spl_t stSpl;
    }

    public struct Rt60Average_t
    {
        public Rt60Samples_t stSam;
        public int[] decaysPerPosition;
    }

    public struct Rt60Spl_t
    {
        public Rt60Samples_t stSam;
        public Rt60Limits_t[] stLim;
    }

    public struct Rt60Samples_t
    {
        public const int NumMeasurements = 12;      // the Rt60Measurement values Leq .. SD30

        public Rt60Sample_t[] data;

        /// <summary>
        /// Each of the 12 rows gets its own array with one float per third-octave band.
        /// </summary>
        public static Rt60Samples_t Create()
        {
            Rt60Samples_t samples = new Rt60Samples_t { data = new Rt60Sample_t[NumMeasurements] };
            for (int idx = 0; idx < NumMeasurements; ++idx)
            {
                samples.data[idx].sample = new float[SlmConstants.ThirdOctaveBins];
            }
            return samples;
        }
    }

    public struct Rt60ByTime_t
    {
        public Rt60Sample_t[] freq;
        public Rt60Limits_t[] stLim;
    }
}
