/*
 * Data holders for one event. EventInfo carries the event's times, levels, trigger, weather,
 * octave-band and overload values. EventTHData holds the event's time-history samples as an array
 * of EventTHRec structs, each with a level, an array of band levels and a wind reading.
 * EventInfo's constructor creates ETHData and T2, so both start non-null. EventTHData starts with
 * an empty sample array until SetNumVals sizes it.
 */
using System;

namespace BrireTo.SelmeVex.LDCommon.Legacy
{
    public class EventInfo
    {
        public int Id { get; set; }
        public int THIndex { get; set; }
        public long StartTime { get; set; }
        public int StartTimeMicro { get; set; }
        public int Duration { get; set; }
        public float Leq { get; set; }
        public float MaxSPL { get; set; }
        public long MaxSPLTime { get; set; }
        public int MaxSPLTimeMicro { get; set; }
        public float PeakMax { get; set; }
        public int NumTHSamples { get; set; }
        public int NumPreTrigTHSamples { get; set; }
        public int NumPostTrigTHSamples { get; set; }
        public float TrigLevel { get; set; }
        public bool ObaOverLoad { get; set; }
        public bool OverLoad { get; set; }
        public bool THOverLoad { get; set; }
        public bool ObaTHOverLoad { get; set; }
        public int SRNumber { get; set; }
        public int ExcTHIndex { get; set; }
        public int EventRecordVersion { get; set; }

        public EventTrigger_t EventTriggerInfo { get; set; }
        public int TriggerSource { get; set; }
        public float TriggerLevel { get; set; }

        public EventLevels_t EventLevelInfo { get; set; }
        public float LAeq { get; set; }
        public float LAmax { get; set; }
        public float LApeak { get; set; }
        public float LCeq { get; set; }
        public float LCmax { get; set; }
        public float LCpeak { get; set; }
        public float LZeq { get; set; }
        public float LZmax { get; set; }
        public float LZpeak { get; set; }

        public EventWeather_t EventWeatherInfo { get; set; }
        public float LMaxWindSpeed { get; set; }
        public float LMaxWindDir { get; set; }
        public float MaxWindSpeed { get; set; }
        public float MaxWindDir { get; set; }

        // Null unless the record holds that bandwidth.
        public float[] FullOctaveLeq { get; set; }
        public float[] FullOctaveLMax { get; set; }
        public float[] ThirdOctaveLeq { get; set; }
        public float[] ThirdOctaveLMax { get; set; }

        public EventTHData ETHData { get; set; }
        public Rt60Measure T2 { get; set; }

        public EventInfo()
        {
            ETHData = new EventTHData();
            T2 = new Rt60Measure();
        }
    }

    public class EventTHData
    {
        public int EventTHRecordVersion { get; set; }
        public int NumSamples { get; set; }
        public EventTHRec[] ETHRecs { get; set; }

        public EventTHData()
        {
            ETHRecs = new EventTHRec[0];
        }

        /// <summary>
        /// Replaces any earlier samples, and negative counts clamp to zero. For example,
        /// SetNumVals(-3, 12) leaves NumSamples 0 and an empty array, while SetNumVals(2, 36) gives
        /// two records holding 36 zero bands each, with level and wind at zero.
        /// </summary>
        public void SetNumVals(int numSamples, int numBands)
        {
            NumSamples = Math.Max(0, numSamples);
            ETHRecs = new EventTHRec[NumSamples];
            for (int idx = 0; idx < NumSamples; ++idx)
            {
                // ETHRecs[idx] names the array element itself, so this assignment lands in the
                // stored struct. Through a copy the assignment would be lost, and through a List
                // indexer it would not compile.
                ETHRecs[idx].oba = new float[Math.Max(0, numBands)];
            }
        }
    }

    /// <summary>
    /// A value type holding a reference: copying a record copies the oba reference, so both copies
    /// share one band array.
    /// </summary>
    public struct EventTHRec
    {
        public float level;
        public float[] oba;
        public EventTHWind wind;
    }

    public struct EventTHWind
    {
        public float max_speed;
        public float direction;
    }
}
