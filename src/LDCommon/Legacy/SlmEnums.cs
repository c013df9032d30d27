/*
 * Enumerations for the legacy sound level meter file model. They cover block tags that identify
 * data blocks, weighting and detector ids, option bit masks, and indices into arrays of the
 * settings and record structs. Many enums declare no members. Their values are raw integers cast
 * into the type, as SlmRecord.GetRmsWeightId and GetDetectorId do when they switch on (int)ndx.
 * Calling ToString on such a value gives its digits, not a name.
 */
using System;

namespace BrireTo.SelmeVex.LDCommon.Legacy
{
    /// <summary>
    /// Numbering starts at 1, so default(AudioFormat) is 0 and matches no named member.
    /// </summary>
    public enum AudioFormat
    {
        Wav = 1,
        OggVorbis = 2
    }

    // Value 0 is "no tag"; ManifestBlock_Tag is the highest tag.
    public enum BlockTag
    {
        /// <summary>
        /// Tags run without gaps from 1 to 41. So a BlockHeader_t.tag outside 1..41 names no
        /// member, and Enum.IsDefined on the cast value reports that.
        /// </summary>
        SystemSettings_Tag = 1,
        UserPreferences_Tag = 2,
        MeasControls_Tag = 3,
        CalToneData_Tag = 4,
        OverallData_Tag = 5,
        DoseInfoData_Tag = 6,
        LnTableData_Tag = 7,
        SessionData_Tag = 8,
        VoiceData_Tag = 9,
        AudioData_Tag = 10,
        EventData_Tag = 11,
        TimeHistoryBlock_Tag = 12,
        ObByTimeBlock_Tag = 13,
        StatisticsHistory_Tag = 14,
        EventRecordBlock_Tag = 15,
        EventTimeHistory_Tag = 16,
        OverLoadData_Tag = 17,
        DailyNoise_Tag = 18,
        GPS_Tag = 19,
        SpectrumLevel_Tag = 20,
        NoiseFloorDetect_Tag = 21,
        SV104Data_Tag = 22,
        CalHistory_Tag = 23,
        CalCheckHistory_Tag = 24,
        EnvProObInfo_Tag = 25,
        EnvProObData_Tag = 26,
        InternalData_Tag = 27,
        ProfileData_Tag = 28,
        Rt60_AverageT2_Tag = 29,
        Rt60_RecordT2_Tag = 30,
        Rt60_ABtSpectraLevel_Tag = 31,
        FftOverallData_Tag = 32,
        FftMeasurementHistoryData_Tag = 33,
        SystemMetricsData_Tag = 34,
        EventTriggerConfigData_Tag = 35,
        PtbInfoData_Tag = 36,
        GeneralMetaBlock_Tag = 37,
        EditBandsMetaBlock_Tag = 38,
        ChartMetaBlock_Tag = 39,
        SoundRecordsMetaBlock_Tag = 40,
        ManifestBlock_Tag = 41
    }

    /// <summary>
    /// The numbering runs in the opposite order to the detector index that GetDetectorId reads:
    /// index 0 (slow) maps to 3 and index 2 (impulse) maps to 1.
    /// </summary>
    public enum DetectorId
    {
        MeasurementItemSEA_Impulse = 1,
        MeasurementItemSEA_Fast = 2,
        MeasurementItemSEA_Slow = 3
    }

    /// <summary>
    /// Has no members; GetDetectorId switches on its integer value.
    /// </summary>
    public enum DetectorNdx
    {
    }

    // Indices into MeasControls_t.EventLevel
    public enum EventControl
    {
        /// <summary>
        /// Indexing with PeakTrig3 needs EventLevel to hold at least five entries. The order
        /// matches the SplTrig1 through PeakTrig3 properties of SlmRecord.
        /// </summary>
        SplTrig1 = 0,
        SplTrig2 = 1,
        PeakTrig1 = 2,
        PeakTrig2 = 3,
        PeakTrig3 = 4
    }

    /// <summary>
    /// Bits combine: a flag word of 0x03 has both OVERSTEPPED and OBA_OVERSTEPPED set, so test each
    /// bit with a mask rather than with equality.
    /// </summary>
    [Flags]
    public enum EventFlag
    {
        OVERSTEPPED = 0x01,
        OBA_OVERSTEPPED = 0x02
    }

    /// <summary>
    /// FftFrequencySpan through FftWindow declare no members. They only give a distinct type to raw
    /// set_Enum integers taken from MeasControls_t.
    /// </summary>
    public enum FftFrequencySpan
    {
    }

    public enum FftLines
    {
    }

    public enum FftRegressionRange
    {
    }

    public enum FftRunMode
    {
    }

    public enum FftTonalityStandard
    {
    }

    public enum FftToneSeekDelta
    {
    }

    public enum FftWindow
    {
    }

    public enum FilterBandwidth
    {
        OCTAVE = 1
    }

    public enum Frequency
    {
    }

    public enum HeaterState
    {
    }

    /// <summary>
    /// Slm is 0, so a record whose Mode was never assigned reads as Slm.
    /// </summary>
    public enum InstrumentMode
    {
        Slm = 0,
        Rt60Mode = 1,
        NaViewMode = 2
    }

    public enum IntegrationMethod
    {
        Rms = 1
    }

    public enum MeasureSubType
    {
        MeasurementT1 = 1,
        MeasurementT2 = 2
    }

    public enum MeterType
    {
        SoundLevelMeter_B_Model = 1,
        SoundLevelMeter_D_Model = 2,
        SoundLevelMeter_X_Model = 3,
        SoundLevelMeter_XC_Model = 4
    }

    /// <summary>
    /// BOTH (3) equals OCTAVE | THIRD as bits, though the enum has no Flags attribute. A test such
    /// as (value &amp; THIRD) != 0 is therefore true for both THIRD and BOTH.
    /// </summary>
    public enum ObaBandwidth
    {
        OCTAVE = 1,
        THIRD = 2,
        BOTH = 3
    }

    public enum ObaRange
    {
    }

    public enum PeakWeightId
    {
        /// <summary>
        /// For weighting indices 0, 1 and 2, GetPeakWeightId returns the member whose value is the
        /// index plus one.
        /// </summary>
        MeasurementItemSEA_WD_A = 1,
        MeasurementItemSEA_WD_C = 2,
        MeasurementItemSEA_WD_Z = 3
    }

    // Purchased options (DataFileHeader_t.options); 16 (events) and 16416 (time history) are tested as literals.
    [Flags]
    public enum PurItems
    {
        /// <summary>
        /// Values are single bits, so several options can be set in one uint; test them with
        /// (options &amp; (uint)PurItems.X) != 0.
        /// </summary>
        ObaByRecord = 0x0004,
        Maximums = 0x0040,
        TaktMax = 0x0200,
        ObaByTime = 0x4000
    }

    public enum RandomCorrection
    {
    }

    public enum RmsWeightId
    {
        /// <summary>
        /// Numbered like PeakWeightId: index 0 maps to A (1), 1 to C (2) and 2 to Z (3) through
        /// GetRmsWeightId.
        /// </summary>
        MeasurementItemRms_WD_A = 1,
        MeasurementItemRms_WD_C = 2,
        MeasurementItemRms_WD_Z = 3
    }

    // Reached by casts from RT60Bandwidth (1 = octave, 2 = third octave).
    public enum Rt60Bandwidth
    {
    }

    /// <summary>
    /// Differs from Rt60Bandwidth only in letter case, which C# treats as a separate type; casting
    /// 1 or 2 across keeps the number.
    /// </summary>
    public enum RT60Bandwidth
    {
        OCTAVE_ONLY = 1,
        THIRD_OCTAVE_ONLY = 2
    }

    // Indices into Rt60Samples_t.data
    public enum Rt60Measurement
    {
        /// <summary>
        /// Twelve indices, 0 to 11, so the indexed data needs at least twelve rows.
        /// </summary>
        Leq = 0,
        Lmax = 1,
        Lbk = 2,
        EDT = 3,
        T20 = 4,
        T30 = 5,
        Cu = 6,
        Cu30 = 7,
        NL20 = 8,
        NL30 = 9,
        SD20 = 10,
        SD30 = 11
    }

    public enum Rt60Method
    {
    }

    public enum Rt60NoiseType
    {
    }

    public enum Rt60RunTime
    {
    }

    public enum Rt60SamplePeriod
    {
    }

    public enum SpectrumBandData
    {
        /// <summary>
        /// SecondSpectrum and IncrementBySpectra share the value 1, so Enum.GetName on 1 may return
        /// either name.
        /// </summary>
        FirstSpectrum = 0,
        SecondSpectrum = 1,
        IncrementBySpectra = 1,
        SkipThreeSpectra = 3
    }

    // Bits of UserPreferences_t.OptionsMask; SpectraHist pairs with PurItems.Maximums.
    [Flags]
    public enum THistOptionsMask
    {
        SpectraHist = 0x0040
    }

    public enum THOptionType
    {
        /// <summary>
        /// Starts at 1, so 0 names no option type.
        /// </summary>
        REALTIME_FLOAT = 1,
        ONE_SEC_OBA = 2,
        ONE_THIRD_SEC_OBA = 3,
        FFT_FLOAT = 4
    }

    public enum TimeHistoryPeriod
    {
    }

    public enum UnitConversion
    {
    }

    public enum WeatherEnable
    {
    }

    public enum WeightingNdx
    {
    }

    public enum WindDirection
    {
    }
}
