/*
 * Byte-exact layouts of settings records, declared with sequential layout, Pack = 1 and ANSI
 * strings for interop marshalling. Each setting is wrapped in a single-field set_* struct, so
 * MeasControls_t and UserPreferences_t are simply these wrappers laid end to end with no padding.
 * set_Enum, set_Int, set_UnsignedInt and set_Float take 4 bytes, set_String takes 32, and
 * set_FloatArray takes 4 × ThirdOctaveBins. Field order fixes every byte offset, so inserting,
 * removing or reordering a field shifts all the fields after it.
 */
using System.Runtime.InteropServices;
using BrireTo.SelmeVex.LDCommon.Core;

namespace BrireTo.SelmeVex.LDCommon.Legacy
{
    /// <summary>
    /// Four bytes holding the raw integer that is later cast to an enum such as WeightingNdx or
    /// FftWindow.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Ansi)]
    public struct set_Enum
    {
        public int data;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Ansi)]
    public struct set_Float
    {
        public float data;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Ansi)]
    public struct set_FloatArray
    {
        /// <summary>
        /// The marshaller expects exactly ThirdOctaveBins floats here. When converting back to
        /// unmanaged memory, an array of any other length makes the call throw ArgumentException.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = SlmConstants.ThirdOctaveBins)]
        public float[] data;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Ansi)]
    public struct set_Int
    {
        public int data;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Ansi)]
    public struct set_String
    {
        /// <summary>
        /// 32 ANSI bytes. Reading stops at the first NUL byte; writing truncates longer text so
        /// that a NUL terminator still fits.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string data;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Ansi)]
    public struct set_UnsignedInt
    {
        public uint data;
    }

    // Measurement controls block; the 16-byte setup name follows it in the block.
    [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Ansi)]
    public struct MeasControls_t
    {
        public set_Enum SlmFrequencyWeighting;
        public set_String OverallTitle;
        public set_UnsignedInt IntervalTime;
        public set_Enum ObaBandwidth;
        public set_Float SlmGain;
        public set_Enum AudioCompression;
        public set_UnsignedInt WindScale;
        public set_UnsignedInt WindUnits;
        public set_Enum WindDirection;
        public set_Float WindThreshold;
        public set_Float WindExcdLevel;
        public set_UnsignedInt WindHysteresis;
        public set_UnsignedInt WindPause;
        public set_Enum SlmPeakFrequencyWeighting;
        public set_Enum SlmDetector;
        public set_Enum IntegrationInput;
        /// <summary>
        /// Each of the six dose arrays holds DoseChannels wrappers and is marshalled inline, so the
        /// channel count directly sets how far every later field lies in the block.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = SlmConstants.DoseChannels)]
        public set_String[] DoseName;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = SlmConstants.DoseChannels)]
        public set_UnsignedInt[] DoseThresholdEnable;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = SlmConstants.DoseChannels)]
        public set_Enum[] DoseExRate;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = SlmConstants.DoseChannels)]
        public set_Float[] DoseThreshold;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = SlmConstants.DoseChannels)]
        public set_Float[] DoseCriterionLevel;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = SlmConstants.DoseChannels)]
        public set_Float[] DoseCriterionTime;
        /// <summary>
        /// Indexed by EventControl: SplTrig1 at 0 through PeakTrig3 at 4.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = SlmConstants.NumEventCounters)]
        public set_Float[] EventLevel;
        /// <summary>
        /// NumMarkers strings of 32 bytes each, occupying 32 × NumMarkers bytes.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = SlmConstants.NumMarkers)]
        public set_String[] MarkerNames;
        public set_UnsignedInt ExceedanceHistoryEnable;
        public set_UnsignedInt TimeHistoryEnable;
        public set_UnsignedInt MeasurementHistoryEnable;
        public set_UnsignedInt ExceedanceTimeHistoryEnable;
        public set_Enum TimeHistoryPeriod;
        public set_UnsignedInt TimeHistoryOptions1;
        public set_UnsignedInt TimeHistoryOptions2;
        public set_UnsignedInt TimeHistoryOptions3;
        public set_Enum ObaRange;
        public set_Enum ObaWeighting;
        public set_Enum ObaMaxSpectrumMode;
        /// <summary>
        /// Holds ThirdOctaveBins floats even though SlmRecord.LnValues holds NumLns.
        /// </summary>
        public set_FloatArray Percentiles;
        public set_Enum SpectralLnMode;
        public set_UnsignedInt DayTime;
        public set_UnsignedInt EveningTime;
        public set_UnsignedInt NightTime;
        public set_Float EveningPenalty;
        public set_Float NightPenalty;
        public set_UnsignedInt SaveMsmtAudioSnapshot;
        public set_UnsignedInt MsmtAudioSnapshotPeriod;
        public set_UnsignedInt SaveExcdAudioSnapshot;
        public set_UnsignedInt ExcdAudioSnapshotPeriod;
        public set_UnsignedInt ExcdAudioSnapshotPreTriggerPeriod;
        public set_Enum ExceedanceSpectralTimeHistoryEnable;
        public set_Enum ExceedanceTimeHistoryPeriod;
        public set_UnsignedInt EventTHCount;
        public set_UnsignedInt EventTHPreCount;
        public set_Float ADC1Scale;
        public set_Float ADC1Offset;
        public set_String ADC1Units;
        public set_String ADC1Description;
        public set_Float ADC2Scale;
        public set_Float ADC2Offset;
        public set_String ADC2Units;
        public set_String ADC2Description;
        public set_Enum EnableWeather;
        public set_Enum InstrumentMode;
        public set_UnsignedInt ExitTime;
        public set_Enum LowestFrequency;
        public set_Enum HighestFrequency;
        public set_Enum RT60_NoiseType;
        public set_Float RT60_NoiseAttenuation;
        public set_Enum RT60_Method;
        public set_Enum RT60_TriggerSource;
        public set_Float RT60_TriggerLevel;
        public set_Enum RT60_Bandwidth;
        public set_Float RT60_BuildTime;
        public set_Enum RT60_RunTime;
        public set_UnsignedInt RT60_RunCount;
        public set_Enum RT60_ByTimeSamplePeriod;
        public set_UnsignedInt RT60_SaveAverageTimeSeries;
        public set_UnsignedInt RT60_SaveAllTimeSeries;
        public set_Enum FFT_WindowType;
        public set_Enum FFT_FreqSpan;
        public set_Enum FFT_NumLines;
        public set_Enum FFT_RunMode;
        public set_Enum Tonality_1996_2;
        public set_Enum ToneSeekDelta;
        public set_Enum RegressionSpan;
        public set_UnsignedInt RunTimer;
        public set_UnsignedInt MeasurementCounter;
        public set_Enum VaisalaHeaterState;
        public set_UnsignedInt VaisalaHeaterEnaTime;
        public set_UnsignedInt VaisalaHeaterDisTime;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Ansi)]
    public struct UserPreferences_t
    {
        public set_UnsignedInt OptionsMask;
        public set_Enum DateFormat;
        public set_Enum DecimalFormat;
        public set_Enum Language;
        public set_UnsignedInt TaktMetricEnable;
        public set_Enum GPSMode;
        public set_Enum Units;
        public set_Enum RICorrection;
        /// <summary>
        /// All eight arrays here are ThirdOctaveBins long, including the full-octave ones, which
        /// SlmRecord stores in FullOctaveBins arrays.
        /// </summary>
        public set_FloatArray FullOctaveReferenceSpectra1;
        public set_FloatArray FullOctaveReferenceSpectra2;
        public set_FloatArray FullOctaveReferenceSpectra3;
        public set_FloatArray FullOctaveReferenceSpectra4;
        public set_FloatArray ThirdOctaveReferenceSpectra1;
        public set_FloatArray ThirdOctaveReferenceSpectra2;
        public set_FloatArray ThirdOctaveReferenceSpectra3;
        public set_FloatArray ThirdOctaveReferenceSpectra4;
        public set_String FullOctaveReferenceSpectra1Name;
        public set_String FullOctaveReferenceSpectra2Name;
        public set_String FullOctaveReferenceSpectra3Name;
        public set_String FullOctaveReferenceSpectra4Name;
        public set_String ThirdOctaveReferenceSpectra1Name;
        public set_String ThirdOctaveReferenceSpectra2Name;
        public set_String ThirdOctaveReferenceSpectra3Name;
        public set_String ThirdOctaveReferenceSpectra4Name;
    }
}
