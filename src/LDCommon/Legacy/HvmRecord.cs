/*
 * One HVM measurement record as the translators fill it: file and device identity, setup values,
 * overall and per-axis results, and per-interval samples. Most members are plain properties with
 * no rules of their own. Collections and nested info objects are created at construction, and
 * several strings start as empty text, while others such as Model, FwVersion, PathFileName,
 * SelectedUnitsString and the headers start null. The only behaviour is LimitRmsAndPeak, which
 * clamps one interval's rms and peak values into MinLevel..MaxLevel through the private Limit
 * helper.
 */
using System;
using System.Collections.Generic;

namespace BrireTo.SelmeVex.LDCommon.Legacy
{
    public class HvmRecord
    {
        // A zero level in dB units, and the overload marker the translators test against.
        public const float MinLevel = -1000000000f;
        public const float MaxLevel = 1842000000f;

        public HvmType DeviceType { get; set; }
        /// <summary>
        /// These strings start as empty text rather than null, unlike the string properties that
        /// have no initializer.
        /// </summary>
        public string FileName { get; set; } = "";
        public string PathFileName { get; set; }
        public string FileRegNum { get; set; } = "";
        public int FileID { get; set; }
        public string Model { get; set; }
        public string SerialNumber { get; set; } = "";
        public string FwVersion { get; set; }
        public string User { get; set; } = "";
        public string Location { get; set; } = "";
        public string JobDescription { get; set; } = "";
        public string Note { get; set; } = "";
        public bool DisplayLimitLine { get; set; }
        public double LimitLineValue { get; set; }

        public OperatingMode Mode { get; set; }
        public IntervalTimeEnum IntervalTime { get; set; }
        public AxisGain Gain_X { get; set; }
        public AxisGain Gain_Y { get; set; }
        public AxisGain Gain_Z { get; set; }
        public int Duration { get; set; }
        public SensorType Accelerometer { get; set; }
        public IntMethod Integration { get; set; }
        public HvmUnits SelectedUnits { get; set; }
        /// <summary>
        /// Starts null; the Translate example interpolates it after the aeq values, where null
        /// prints as nothing.
        /// </summary>
        public string SelectedUnitsString { get; set; }
        public ReferenceLevel dBReference { get; set; }
        public float Sum_X { get; set; }
        public float Sum_Y { get; set; }
        public float Sum_Z { get; set; }
        public Weighting Weight_X { get; set; }
        public Weighting Weight_Y { get; set; }
        public Weighting Weight_Z { get; set; }
        public AcDcOut AcDcOut_X { get; set; }
        public AcDcOut AcDcOut_Y { get; set; }
        public AcDcOut AcDcOut_Z { get; set; }
        public AutoStoreMode AutoStoreData { get; set; }
        public StorePeakEn StorePeak { get; set; }
        public double Sensitivity_X { get; set; }
        public double Sensitivity_Y { get; set; }
        public double Sensitivity_Z { get; set; }
        public ExposureRef ExposureReference { get; set; }
        public double ExposureAction { get; set; }
        public double ExposureLimit { get; set; }
        public double CalLevel { get; set; }
        public bool FullOba { get; set; }
        public bool ThirdOba { get; set; }
        public string Header0 { get; set; }
        public string Header1 { get; set; }
        public string Header2 { get; set; }
        public bool StoreRawData { get; set; }
        public int BaudRate { get; set; }
        public bool HistoryValue { get; set; }
        public bool PrintHistory { get; set; }
        public string MeasProps { get; set; }
        public string CalCheck { get; set; }
        /// <summary>
        /// The nested info objects and the lists below are created with the record, so callers can
        /// add to them or read them without a null check unless something assigns null.
        /// </summary>
        public TEDSData TedsData { get; set; } = new TEDSData();
        public CalCheckInfo CalCheckBefore { get; set; } = new CalCheckInfo();
        public CalCheckInfo CalCheckAfter { get; set; } = new CalCheckInfo();
        public OverallNoteInfo OverallNote { get; set; } = new OverallNoteInfo();
        public List<MeterAnnotation> MeterNotesList { get; set; } = new List<MeterAnnotation>();
        public List<EditBandData> EditBands { get; set; } = new List<EditBandData>();

        public DateTime MeasStartTime { get; set; }
        public int RunTimeSeconds { get; set; }
        public bool RunInterrupted { get; set; }
        public bool MissingSummary { get; set; }
        public int NumberOfTimeSlots { get; set; }
        public int NumberOfWraps { get; set; }
        public int TimeHistoryIndex { get; set; }
        /// <summary>
        /// Typed as H1IntervalData, so it can also hold H2IntervalData entries; readers that need
        /// the H2 fields must test the runtime type.
        /// </summary>
        public List<H1IntervalData> HVMSampleData { get; set; } = new List<H1IntervalData>();
        /// <summary>
        /// Kept apart from the TimeStamp of each H1IntervalData; nothing in this class keeps the
        /// two in step.
        /// </summary>
        public List<DateTime> TimeStamp { get; set; } = new List<DateTime>();
        public List<DateTime> Overloads { get; set; } = new List<DateTime>();

        /// <summary>
        /// Overall results, mostly in groups of four: one value each for X, Y and Z plus one for
        /// the sum, sharing a prefix.
        /// </summary>
        public float OvAminX { get; set; }
        public float OvAminY { get; set; }
        public float OvAminZ { get; set; }
        public float OvAminSum { get; set; }
        public float OvAmaxX { get; set; }
        public float OvAmaxY { get; set; }
        public float OvAmaxZ { get; set; }
        public float OvAmaxSum { get; set; }
        public float OvAmpX { get; set; }
        public float OvAmpY { get; set; }
        public float OvAmpZ { get; set; }
        public float OvAmpSum { get; set; }
        public float OvAeqX { get; set; }
        public float OvAeqY { get; set; }
        public float OvAeqZ { get; set; }
        public float OvAeqSum { get; set; }
        public float OvVdvX { get; set; }
        public float OvVdvY { get; set; }
        public float OvVdvZ { get; set; }
        public float OvVdvSum { get; set; }
        public float OvCFmpX { get; set; }
        public float OvCFmpY { get; set; }
        public float OvCFmpZ { get; set; }
        public float OvCFmpSum { get; set; }
        public float AeqkX { get; set; }
        public float AeqkY { get; set; }
        public float AeqkZ { get; set; }
        public float WholeBodyA8 { get; set; }

        /// <summary>
        /// Same X, Y, Z and Sum grouping; the Translate example prints A8Sum beside the overall aeq
        /// values.
        /// </summary>
        public float A1X { get; set; }
        public float A1Y { get; set; }
        public float A1Z { get; set; }
        public float A1Sum { get; set; }
        public float A2X { get; set; }
        public float A2Y { get; set; }
        public float A2Z { get; set; }
        public float A2Sum { get; set; }
        public float A4X { get; set; }
        public float A4Y { get; set; }
        public float A4Z { get; set; }
        public float A4Sum { get; set; }
        public float A8X { get; set; }
        public float A8Y { get; set; }
        public float A8Z { get; set; }
        public float A8Sum { get; set; }
        public float A8ActX { get; set; }
        public float A8ActY { get; set; }
        public float A8ActZ { get; set; }
        public float A8ActSum { get; set; }
        public float A8ExpX { get; set; }
        public float A8ExpY { get; set; }
        public float A8ExpZ { get; set; }
        public float A8ExpSum { get; set; }
        public float PE_Sum { get; set; }

        public int OverUnder { get; set; }
        public int OverUnderTimeX { get; set; }
        public int OverUnderTimeY { get; set; }
        public int OverUnderTimeZ { get; set; }
        public int OverUnderOccurancesX { get; set; }
        public int OverUnderOccurancesY { get; set; }
        public int OverUnderOccurancesZ { get; set; }

        /// <summary>
        /// Clamps the eight rms and peak values of data in place and returns nothing.
        /// H2IntervalData fields such as vdv, min, max, raw and the band lists are left as they
        /// are. The record's own state is neither read nor changed.
        /// </summary>
        public void LimitRmsAndPeak(H1IntervalData data)
        {
            data.RmsX = Limit(data.RmsX);
            data.RmsY = Limit(data.RmsY);
            data.RmsZ = Limit(data.RmsZ);
            data.RmsSum = Limit(data.RmsSum);
            data.PeakX = Limit(data.PeakX);
            data.PeakY = Limit(data.PeakY);
            data.PeakZ = Limit(data.PeakZ);
            data.PeakSum = Limit(data.PeakSum);
        }

        private static float Limit(float value)
        {
            // Math.Clamp returns MinLevel below the range and MaxLevel above it, so 2.5e9 becomes
            // 1842000000 and -3e9 becomes -1000000000. NaN passes through unchanged because
            // neither bound comparison holds for it.
            return Math.Clamp(value, MinLevel, MaxLevel);
        }
    }
}
