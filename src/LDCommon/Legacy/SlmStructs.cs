/*
 * Byte-exact layouts for the legacy data file: the file header, the header before each block, and
 * the payload records of each block type. Pack = 1 removes padding, so Marshal.SizeOf of each
 * struct equals the sum of its fields. For example, LevelTs_t is five 4-byte fields, 20 bytes.
 * Times are stored as 32-bit ints. Structs that the comments mark as record heads are followed by
 * further data in the stream, so their size gives the offset where that data starts.
 */
using System.Runtime.InteropServices;
using BrireTo.SelmeVex.LDCommon.Core;

namespace BrireTo.SelmeVex.LDCommon.Legacy
{
    // length counts these 20 bytes too.
    [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Ansi)]
    public struct BlockHeader_t
    {
        public uint length;
        public uint this_prev;
        public uint tag;
        public uint records;
        public uint ver;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Ansi)]
    public struct DataFileHeader_t
    {
        public int size;
        public uint IDtag;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
        public string serialnum;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
        public string version;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
        public string model;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string name;
        /// <summary>
        /// 32-bit signed values; widening them into SlmRecord's long StartTime and EndTime loses
        /// nothing.
        /// </summary>
        public int began;
        public int ended;
        public float runtime;
        public uint options;
        public int numvoice;
        public int numaudio;
        public int numtimehist;
        public int numexcd;
        public int nummsmt;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Ansi)]
    public struct Level_t
    {
        public float level;
        public float min;
        public float max;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Ansi)]
    public struct LevelTs_t
    {
        public float level;
        public float min;
        public float max;
        public int tmin;
        public int tmax;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Ansi)]
    public struct Detector_t
    {
        public Level_t impulse;
        public Level_t fast;
        public Level_t slow;
        public Level_t linear;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Ansi)]
    public struct DetectorTs_t
    {
        public LevelTs_t impulse;
        public LevelTs_t fast;
        public LevelTs_t slow;
        public LevelTs_t linear;
        public LevelTs_t peak;
    }

    // Overall data block.
    [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Ansi)]
    public struct slm2
    {
        public DetectorTs_t a;
        public DetectorTs_t c;
        public DetectorTs_t z;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = SlmConstants.FullOctaveBins)]
        public Detector_t[] octave;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = SlmConstants.ThirdOctaveBins)]
        public Detector_t[] third;
        public int starttime;
        public int endtime;
        public uint count;
        public uint pausetime;
        public uint flags;
        public uint runtime;
    }

    // Head of a measurement-history record; its octave Level_t arrays follow it.
    [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Ansi)]
    public struct SlmLevels_t
    {
        public LevelTs_t MHslm;
        public LevelTs_t MHpeak;
        public int starttime;
        public int endtime;
        public uint count;
        public uint pausetime;
        public uint flags;
        public uint runtime;
    }

    // Mean squares of the A-, C- and Z-weighted noise floors.
    [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Ansi)]
    public struct NoiseFloor_t
    {
        public float a;
        public float c;
        public float z;
    }

    // Head of a time-history record; the rest of its floats follow level in the stream.
    [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Ansi)]
    public struct TimeHistory_t
    {
        public uint flag;
        public int timestamp;
        public int action;
        public int record;
        public uint duration;
        public float level;
    }

    // action bit 1 = start, bit 2 = stop.
    [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Ansi)]
    public struct SessionLog_t
    {
        public int timestamp;
        public int action;
        public int record;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Ansi)]
    public struct Twa_t
    {
        public float level;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Ansi)]
    public struct EventCounter_t
    {
        public uint count;
        public uint elapsed_time;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Ansi)]
    public struct EventTrigger_t
    {
        public int source_id;
        public float level;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Ansi)]
    public struct EventLevels_t
    {
        public float a_leq;
        public float a_lmax;
        public float a_lpeak;
        public float c_leq;
        public float c_lmax;
        public float c_lpeak;
        public float z_leq;
        public float z_lmax;
        public float z_lpeak;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Ansi)]
    public struct EventWeather_t
    {
        public float lmax_wind_speed;
        public float lmax_wind_dir;
        public float max_wind_speed;
        public float max_wind_dir;
    }

    // Starts with the fields of Exceedance_t.
    [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Ansi)]
    public struct EventRecord_t
    {
        public int THrecord;
        public int timestamp;
        public int duration;
        public float level;
        public float max;
        public float pkmax;
        public int tmax;
        public int ExTHcount;
        public int ExTHpretrigger;
        public int ExTHposttrigger;
        public float triglevel;
        public uint flag;
        public int NumSR;
        public int CurrExTHlocation;
        public int timestamp_usec;
        public int tmax_usec;
        public EventTrigger_t trigger;
        public EventLevels_t levels;
        public EventWeather_t weather;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Ansi)]
    public struct Exceedance_t
    {
        public int THrecord;
        public int timestamp;
        public int duration;
        public float level;
        public float max;
        public float pkmax;
        public int tmax;
        public int ExTHcount;
        public int ExTHpretrigger;
        public int ExTHposttrigger;
        public float triglevel;
        public uint flag;
        public int NumSR;
        public int CurrExTHlocation;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Ansi)]
    public struct EventTriggerConfig_t
    {
        public uint enabled;
        public int source_id;
        public float level;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Ansi)]
    public struct CalData2_t
    {
        public int timestamp;
        public float level;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Ansi)]
    public struct CalHistory2_t
    {
        public int count;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = SlmConstants.CalHists)]
        public CalData2_t[] entries;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Ansi)]
    public struct CalCheckHistory_t
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = SlmConstants.CalHists)]
        public CalData2_t[] calData;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = SlmConstants.CalHists)]
        public float[] standardLevel;
    }

    // Calibration tone data of older files.
    [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Ansi)]
    public struct CalHistory_t
    {
        public int timestamp;
        public float level;
        public float sensitivity;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Ansi)]
    public struct DailyNoise_t
    {
        public int timestamp;
        public float ldn;
        public float lden;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Ansi)]
    public struct Overload_t
    {
        public uint count;
        public uint duration;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Ansi)]
    public struct Gps_t
    {
        public int timestamp;
        public float latitude;
        public float longitude;
        public float altitude;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Ansi)]
    public struct WeatherData_t
    {
        public float windSpeed;
        public float windDirection;
        public float temperature;
        public float humidity;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Ansi)]
    public struct EnvPreampInfo_t
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
        public string model;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
        public string serialnum;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Ansi)]
    public struct EnvPreampData_t
    {
        public float temperature;
        public float humidity;
        public float pressure;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Ansi)]
    public struct SystemSettings_t
    {
        public int timeZone;
        public uint backlightTime;
        public uint autoOffTime;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Ansi)]
    public struct SystemMetrics_t
    {
        public float batteryVoltage;
        public float temperature;
        public uint upTime;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Ansi)]
    public struct PTBInfo_t
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
        public string version;
        public uint checksum;
    }

    // FFT block head; arrSize average levels and arrSize maximum levels follow it.
    [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Ansi)]
    public struct FftInfo_t
    {
        /// <summary>
        /// An arrSize of 0 means no levels follow the head.
        /// </summary>
        public uint arrSize;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Ansi)]
    public struct Rt60Common_t
    {
        public int totalCount;
        public int averageCount;
        public int positions;
        public int numFreqBands;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Ansi)]
    public struct Rt60Limits_t
    {
        public int startPoint;
        public int twentydBPoint;
        public int thirtydBPoint;
        public int stopPoint;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Ansi)]
    public struct Rt60Sample_t
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = SlmConstants.NumRt60TimeSamples)]
        public float[] sample;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Ansi)]
    public struct Rt60SampleT2_t
    {
        public int includedInAvg;
        public int position;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = SlmConstants.ThirdOctaveBins)]
        public float[] Leq;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = SlmConstants.ThirdOctaveBins)]
        public float[] Lmax;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = SlmConstants.ThirdOctaveBins)]
        public float[] Lbk;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = SlmConstants.ThirdOctaveBins)]
        public float[] EDT;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = SlmConstants.ThirdOctaveBins)]
        public float[] T20;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = SlmConstants.ThirdOctaveBins)]
        public float[] T30;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = SlmConstants.ThirdOctaveBins)]
        public float[] Cu;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = SlmConstants.ThirdOctaveBins)]
        public float[] NL_T20;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = SlmConstants.ThirdOctaveBins)]
        public float[] NL_T30;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = SlmConstants.ThirdOctaveBins)]
        public float[] SD_T20;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = SlmConstants.ThirdOctaveBins)]
        public float[] SD_T30;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Ansi)]
    public struct Rt60_AverageT2_t
    {
        public Rt60Common_t com;
        public Rt60SampleT2_t T2;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = SlmConstants.MaxDecaysPerPosition)]
        public int[] decaysPerPosition;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Ansi)]
    public struct Rt60_SampleT2WithLimits_t
    {
        public Rt60SampleT2_t T2;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = SlmConstants.ThirdOctaveBins)]
        public Rt60Limits_t[] idxPts;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Ansi)]
    public struct ByTimeSpectraLevel_t
    {
        public int numFreqBands;
        public int sampleCount;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = SlmConstants.ThirdOctaveBins)]
        public Rt60Sample_t[] freq;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = SlmConstants.ThirdOctaveBins)]
        public Rt60Limits_t[] idxPts;
    }
}
