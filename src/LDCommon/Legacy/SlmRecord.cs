/*
 * Holds one legacy data file in memory: header text, copies of the user preference and measurement
 * control settings, overall levels and the lists filled from later blocks. The constructor
 * allocates most arrays and lists up front, with sizes taken from SlmConstants, so a reader can
 * write into them by index. The three Get methods turn the file's raw weighting and detector
 * indices into the id enums. InitCalHistoryData copies the fixed-size calibration struct into a
 * list, so it only gives entries after CalHistory has been assigned. DoseInfo, SpectraInfo_t and
 * SlmLnInfo_t are plain value holders used by the record.
 */
using System;
using System.Collections.Generic;
using BrireTo.SelmeVex.LDCommon.Core;
using BrireTo.SelmeVex.LDCommon.MetaData;

namespace BrireTo.SelmeVex.LDCommon.Legacy
{
    /// <summary>
    /// Every property has a public setter with no checks. Struct-typed properties such as
    /// MeasProperties or CalHistory return a copy, so changing one field means reading the struct,
    /// changing it and assigning it back.
    /// </summary>
    public class SlmRecord
    {
        // File header and meta data
        public MetaRecord MetaRec { get; set; }
        /// <summary>
        /// String properties start as "" rather than null, so they can be concatenated or compared
        /// before any block sets them.
        /// </summary>
        public string DataFileName { get; set; } = "";
        public string Model { get; set; } = "";
        public MeterType MeterType { get; set; }
        public int SerialNumber { get; set; }
        public string SerialNumberStr { get; set; } = "";
        public float FWVersion { get; set; }
        public string FirmwareRev { get; set; } = "";
        public string User { get; set; } = "";
        public string Location { get; set; } = "";
        public string JobDescription { get; set; } = "";
        public string Note { get; set; } = "";
        /// <summary>
        /// Holds PurItems bits; several options may be set at once.
        /// </summary>
        public uint PurOptions { get; set; }
        public long StartTime { get; set; }
        public long EndTime { get; set; }
        public float RunTime { get; set; }
        public uint PauseTime { get; set; }

        // System settings and user preferences
        public SystemSettings_t SysProperties { get; set; }
        public int SysPropsStructSize { get; set; }
        public UserPreferences_t UserProperties { get; set; }
        public int UserPropsStructSize { get; set; }
        public int DateFormat { get; set; }
        public int DecimalFormat { get; set; }
        public int Language { get; set; }
        public uint TaktMetricEnable { get; set; }
        public int GPSControl { get; set; }
        public UnitConversion Units { get; set; }
        public RandomCorrection RICorrection { get; set; }
        /// <summary>
        /// The full-octave arrays are FullOctaveBins long, but the UserPreferences_t source arrays
        /// hold ThirdOctaveBins floats. Copying between them must use the shorter length unless the
        /// two constants are equal.
        /// </summary>
        public float[] FullOctaveReferenceSpectra1 { get; set; }
        public float[] FullOctaveReferenceSpectra2 { get; set; }
        public float[] FullOctaveReferenceSpectra3 { get; set; }
        public float[] FullOctaveReferenceSpectra4 { get; set; }
        public float[] ThirdOctaveReferenceSpectra1 { get; set; }
        public float[] ThirdOctaveReferenceSpectra2 { get; set; }
        public float[] ThirdOctaveReferenceSpectra3 { get; set; }
        public float[] ThirdOctaveReferenceSpectra4 { get; set; }
        public string FullOctaveReferenceSpectra1Name { get; set; } = "";
        public string FullOctaveReferenceSpectra2Name { get; set; } = "";
        public string FullOctaveReferenceSpectra3Name { get; set; } = "";
        public string FullOctaveReferenceSpectra4Name { get; set; } = "";
        public string ThirdOctaveReferenceSpectra1Name { get; set; } = "";
        public string ThirdOctaveReferenceSpectra2Name { get; set; } = "";
        public string ThirdOctaveReferenceSpectra3Name { get; set; } = "";
        public string ThirdOctaveReferenceSpectra4Name { get; set; } = "";

        // Measurement controls
        public MeasControls_t MeasProperties { get; set; }
        public int MeasPropsStructSize { get; set; }
        public string SetupName { get; set; } = "";
        public uint MeasurementPeriod { get; set; }
        public float SlmGain { get; set; }
        public int AudioCompression { get; set; }
        /// <summary>
        /// Raw 0-based indices. Passing RmsWeightIndex through GetRmsWeightId gives the matching
        /// RmsWeightId, with unknown values falling back to A.
        /// </summary>
        public WeightingNdx RmsWeightIndex { get; set; }
        public WeightingNdx PeakWeightIndex { get; set; }
        public DetectorNdx DetectorIndex { get; set; }
        public RmsWeightId FrequencyWeighting { get; set; }
        public PeakWeightId PeakWeighting { get; set; }
        public DetectorId Detector { get; set; }
        public string OverallTitle { get; set; } = "";
        /// <summary>
        /// DoseChannels entries, the same count as the dose arrays in MeasControls_t and as TWA.
        /// </summary>
        public DoseInfo[] Dose { get; set; }
        public float SplTrig1 { get; set; }
        public float SplTrig2 { get; set; }
        public float PeakTrig1 { get; set; }
        public float PeakTrig2 { get; set; }
        public float PeakTrig3 { get; set; }
        /// <summary>
        /// NumMarkers names, each "" until set.
        /// </summary>
        public string[] MarkerNames { get; set; }
        public ObaBandwidth ObaBandWidth { get; set; }
        public ObaRange ObaRange { get; set; }
        public WeightingNdx ObaWeightIndex { get; set; }
        public int ObaMaxSpectra { get; set; }
        public TimeHistoryPeriod SamplePeriod { get; set; }
        public IntegrationMethod Integration { get; set; }
        public SpectraInfo_t FullOctaveSpectra { get; set; }
        public SpectraInfo_t ThirdOctaveSpectra { get; set; }
        /// <summary>
        /// NumLns values, all 0 until set.
        /// </summary>
        public float[] LnValues { get; set; }
        public uint DayTime { get; set; }
        public uint EveningTime { get; set; }
        public uint NightTime { get; set; }
        public float EveningPenalty { get; set; }
        public float NightPenalty { get; set; }
        public bool MeasSnapShotEnable { get; set; }
        public uint MeasSnapShotPeriod { get; set; }
        public bool EnableExceedAudioSnapshot { get; set; }
        public uint ExcSnapShotPeriod { get; set; }
        public uint SnapShotPreTrig { get; set; }
        public int ExcdTHSpectra { get; set; }
        public TimeHistoryPeriod ExcdTHPeriod { get; set; }
        public uint ExcdTHCount { get; set; }
        public uint ExcdTHPreCount { get; set; }
        public int MeasSpectralLn { get; set; }
        public uint WindScale { get; set; }
        public uint WindUnits { get; set; }
        public WindDirection WindDirection { get; set; }
        public float WindThreshold { get; set; }
        public float WindExcdLevel { get; set; }
        public uint WindHysteresis { get; set; }
        public uint WindPause { get; set; }
        public float ADC1Scale { get; set; }
        public float ADC1Offset { get; set; }
        public string ADC1Units { get; set; } = "";
        public string ADC1Description { get; set; } = "";
        public float ADC2Scale { get; set; }
        public float ADC2Offset { get; set; }
        public string ADC2Units { get; set; } = "";
        public string ADC2Description { get; set; } = "";
        public WeatherEnable WeatherOption { get; set; }
        public InstrumentMode Mode { get; set; }
        public uint ExitTime { get; set; }
        public Frequency LoBand { get; set; }
        public Frequency HiBand { get; set; }
        public Rt60NoiseType Rt60NoiseType { get; set; }
        public float Rt60Attenuation { get; set; }
        public Rt60Method Rt60TriggerMethod { get; set; }
        public Frequency Rt60TriggerSource { get; set; }
        public float Rt60TriggerLevel { get; set; }
        /// <summary>
        /// Typed with the memberless Rt60Bandwidth, so values arrive by cast from RT60Bandwidth
        /// numbers.
        /// </summary>
        public Rt60Bandwidth Rt60Bandwidth { get; set; }
        public float Rt60BuildTime { get; set; }
        public Rt60RunTime Rt60RunTime { get; set; }
        public uint Rt60RunCount { get; set; }
        public Rt60SamplePeriod Rt60SamplePeriod { get; set; }
        public uint Rt60SaveAverage { get; set; }
        public uint Rt60SaveAll { get; set; }
        public FftWindow FftWindow { get; set; }
        public FftFrequencySpan FftFreqSpan { get; set; }
        public FftLines FftLines { get; set; }
        public FftRunMode FftRunMode { get; set; }
        public FftTonalityStandard FftTonality { get; set; }
        public FftToneSeekDelta ToneSeekDelta { get; set; }
        public FftRegressionRange RegressionRange { get; set; }
        public uint RunTimer { get; set; }
        public uint MeasHistEnabled { get; set; }
        public uint MeasCounts { get; set; }
        public HeaterState VaisalaHeaterState { get; set; }
        public uint VaisalaHeaterEnaTime { get; set; }
        public uint VaisalaHeaterDisTime { get; set; }

        // Overall results (levels in dB)
        public CalHistory_t OldCalData { get; set; }
        public slm2 AnyData { get; set; }
        public string PreampName { get; set; } = "";
        public float Peak { get; set; }
        public float Leq { get; set; }
        public float Min { get; set; }
        public float Max { get; set; }
        public long MaxTime { get; set; }
        public long MinTime { get; set; }
        public long PeakMaxTime { get; set; }
        public float SEA { get; set; }
        public float LAeq { get; set; }
        public float LCeq { get; set; }
        public float LTm5 { get; set; }
        public float LwIeq { get; set; }
        public float Lweq { get; set; }
        /// <summary>
        /// One entry per dose channel.
        /// </summary>
        public float[] TWA { get; set; }
        public SlmLnInfo_t LnInfo { get; set; }
        public int NumOBA { get; set; }
        /// <summary>
        /// Starts with zero rows. A rectangular array cannot grow, so filling it means assigning a
        /// new int[rows, NumStatBins] array.
        /// </summary>
        public int[,] SpectralLns { get; set; }
        public List<slm2> Intervals { get; set; }
        public NoiseFloor_t NoiseFloor { get; set; }

        // Event counters
        public uint Trig1Count { get; set; }
        public uint Trig1Duration { get; set; }
        public uint Trig2Count { get; set; }
        public uint Trig2Duration { get; set; }
        public uint Peak1Count { get; set; }
        public uint Peak1Duration { get; set; }
        public uint Peak2Count { get; set; }
        public uint Peak2Duration { get; set; }
        public uint Peak3Count { get; set; }
        public uint Peak3Duration { get; set; }

        // Other blocks
        public SessionLogInfo SessionLog { get; set; }
        /// <summary>
        /// Created empty by the constructor.
        /// </summary>
        public TimeHistoryManager THMngr { get; set; }
        public bool TimeHistoryTruncated { get; set; }
        public List<EventInfo> Events { get; set; }
        public List<EventTriggerConfig_t> EventTriggers { get; set; }
        public Overload_t OverLoads { get; set; }
        public DailyNoise_t DailyNoise { get; set; }
        public Gps_t GPSData { get; set; }
        public WeatherData_t Weather { get; set; }
        public CalHistory2_t CalHistory { get; set; }
        /// <summary>
        /// Rebuilt from CalHistory by InitCalHistoryData.
        /// </summary>
        public List<CalData2_t> CalHistoryEntries { get; set; }
        public CalCheckHistory_t CalCheckHistory { get; set; }
        public EnvPreampInfo_t EnvPreampInfo { get; set; }
        public EnvPreampData_t EnvPreampData { get; set; }
        public Rt60Position P1 { get; set; }
        public MeasureFft FftOverall { get; set; }
        public List<MeasureFft> FftHistory { get; set; }
        public SystemMetrics_t SystemMetrics { get; set; }
        public PTBInfo_t PTBInfo { get; set; }

        /// <summary>
        /// Allocates arrays and lists so readers never meet null for them. Struct-typed properties
        /// such as SysProperties, MeasProperties and AnyData stay at their default values, with
        /// null arrays inside.
        /// </summary>
        public SlmRecord()
        {
            MetaRec = new MetaRecord();

            FullOctaveReferenceSpectra1 = new float[SlmConstants.FullOctaveBins];
            FullOctaveReferenceSpectra2 = new float[SlmConstants.FullOctaveBins];
            FullOctaveReferenceSpectra3 = new float[SlmConstants.FullOctaveBins];
            FullOctaveReferenceSpectra4 = new float[SlmConstants.FullOctaveBins];
            ThirdOctaveReferenceSpectra1 = new float[SlmConstants.ThirdOctaveBins];
            ThirdOctaveReferenceSpectra2 = new float[SlmConstants.ThirdOctaveBins];
            ThirdOctaveReferenceSpectra3 = new float[SlmConstants.ThirdOctaveBins];
            ThirdOctaveReferenceSpectra4 = new float[SlmConstants.ThirdOctaveBins];

            Dose = new DoseInfo[SlmConstants.DoseChannels];
            for (int idx = 0; idx < SlmConstants.DoseChannels; ++idx)
            {
                // Elements of a struct array are variables, so this assignment changes the stored
                // element in place. DoseInfo's string field would otherwise be null.
                Dose[idx].doseName = "";
            }
            MarkerNames = new string[SlmConstants.NumMarkers];
            // A new string array holds nulls, so Fill replaces each with "".
            Array.Fill(MarkerNames, "");
            LnValues = new float[SlmConstants.NumLns];
            TWA = new float[SlmConstants.DoseChannels];

            // The full-octave arrays are indexed by third-octave position too (ProcessBlockOverall), so both are ThirdOctaveBins long.
            FullOctaveSpectra = NewSpectra(SlmConstants.FullOctave);
            ThirdOctaveSpectra = NewSpectra(SlmConstants.ThirdOctave);
            // Only lnTable is allocated; samples, baseDB and status stay 0.
            LnInfo = new SlmLnInfo_t { lnTable = new int[SlmConstants.NumStatBins] };
            SpectralLns = new int[0, SlmConstants.NumStatBins];
            Intervals = new List<slm2>();

            SessionLog = new SessionLogInfo();
            THMngr = new TimeHistoryManager();
            Events = new List<EventInfo>();
            EventTriggers = new List<EventTriggerConfig_t>();
            CalHistoryEntries = new List<CalData2_t>();
            P1 = new Rt60Position();
            FftOverall = new MeasureFft();
            FftHistory = new List<MeasureFft>();
        }

        // Weighting index 0 = A, 1 = C, 2 = Z; any other index gives A.
        public RmsWeightId GetRmsWeightId(WeightingNdx ndx)
        {
            switch ((int)ndx)
            {
                case 1:
                    return RmsWeightId.MeasurementItemRms_WD_C;
                case 2:
                    return RmsWeightId.MeasurementItemRms_WD_Z;
                default:
                    return RmsWeightId.MeasurementItemRms_WD_A;
            }
        }

        /// <summary>
        /// Same index rule as GetRmsWeightId: 1 gives C, 2 gives Z, and 0 or any other value gives
        /// A.
        /// </summary>
        public PeakWeightId GetPeakWeightId(WeightingNdx ndx)
        {
            switch ((int)ndx)
            {
                case 1:
                    return PeakWeightId.MeasurementItemSEA_WD_C;
                case 2:
                    return PeakWeightId.MeasurementItemSEA_WD_Z;
                default:
                    return PeakWeightId.MeasurementItemSEA_WD_A;
            }
        }

        // Detector index 0 = slow, 1 = fast, 2 = impulse; any other index gives fast.
        public DetectorId GetDetectorId(DetectorNdx ndx)
        {
            switch ((int)ndx)
            {
                case 0:
                    return DetectorId.MeasurementItemSEA_Slow;
                case 2:
                    return DetectorId.MeasurementItemSEA_Impulse;
                default:
                    return DetectorId.MeasurementItemSEA_Fast;
            }
        }

        /// <summary>
        /// Clears the list first, so calling it again rebuilds the same entries instead of
        /// appending duplicates. A CalHistory whose entries array is null, as in
        /// default(CalHistory2_t), gives an empty list.
        /// </summary>
        public void InitCalHistoryData()
        {
            CalHistoryEntries.Clear();
            CalData2_t[] entries = CalHistory.entries ?? new CalData2_t[0];
            // The copy count is the smallest of the stored count, CalHists and the array length.
            // Example: count 12 with CalHists 10 and a 10-entry array copies 10. A count of 0 or
            // less copies nothing, since the loop does not run.
            int count = Math.Min(Math.Min(CalHistory.count, SlmConstants.CalHists), entries.Length);
            for (int idx = 0; idx < count; ++idx)
            {
                CalHistoryEntries.Add(entries[idx]);
            }
        }

        /// <summary>
        /// All three arrays are ThirdOctaveBins long whatever the type. range and bandWidth stay 0.
        /// </summary>
        private static SpectraInfo_t NewSpectra(int type)
        {
            return new SpectraInfo_t
            {
                type = type,
                minSpectra = new float[SlmConstants.ThirdOctaveBins],
                overallSpectra = new float[SlmConstants.ThirdOctaveBins],
                maxSpectra = new float[SlmConstants.ThirdOctaveBins]
            };
        }
    }

    /// <summary>
    /// Its string field defaults to null, which is why the constructor sets doseName for each
    /// element.
    /// </summary>
    public struct DoseInfo
    {
        public string doseName;
        public bool threshEnable;
        /// <summary>
        /// A byte, so values are limited to 0 through 255.
        /// </summary>
        public byte exchRate;
        public float threshold;
        public float critLevel;
        public float critDuration;
    }

    public struct SpectraInfo_t
    {
        public int range;
        public int bandWidth;
        /// <summary>
        /// Set by NewSpectra from SlmConstants.FullOctave or SlmConstants.ThirdOctave.
        /// </summary>
        public int type;
        public float[] minSpectra;
        public float[] overallSpectra;
        public float[] maxSpectra;
    }

    public struct SlmLnInfo_t
    {
        public int samples;
        /// <summary>
        /// Allocated with NumStatBins entries by the SlmRecord constructor.
        /// </summary>
        public int[] lnTable;
        public int baseDB;
        public int status;
    }
}
