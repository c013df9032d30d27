/*
 * Numeric codes for HVM record settings. Several enums give one value two names: Integrate with
 * hvWholeBody, None and Linear with hvIntOff, ms2_A with hvUnitsMPSS, and Enable with True. Such
 * names compare equal, and a switch can list only one of them.
 */
namespace BrireTo.SelmeVex.LDCommon.Legacy
{
    public enum HvmType
    {
        HVM200 = 200
    }

    public enum SensorType
    {
        Hvm_Standard_100 = 0
    }

    public enum OperatingMode
    {
        Accumulate_Linear = 0,
        hvWholeBody = 1,
        Integrate = hvWholeBody
    }

    public enum IntervalTimeEnum
    {
        _AutoSelect = 0,
        _1sec = 1
    }

    public enum AxisGain
    {
        x1 = 0
    }

    public enum IntMethod
    {
        hvIntOff = 0,
        hvInt1Sec = 1,
        hvInt8Hr = 2,
        None = hvIntOff,
        Linear = hvIntOff
    }

    public enum HvmUnits
    {
        hvUnitsMPSS = 0,
        hvUnitsCMPSS = 1,
        hvUnitsFPSS = 2,
        hvUnitsIPSS = 3,
        dB_ISO5349 = 4,
        dB_ISO2631 = 5,
        RmsVolt = 6,
        ms2_A = hvUnitsMPSS
    }

    public enum ReferenceLevel
    {
        dB_MPOWER1 = 0,
        _20UPa = 1,
        Dbm600 = 2
    }

    public enum Weighting
    {
        HvmA = 0
    }

    public enum AcDcOut
    {
        AccumulationOutput = 0
    }

    public enum AutoStoreMode
    {
        /// <summary>
        /// With no member for 0, the default value of this enum has no name, and the same holds for
        /// HvmType and StorePeakEn.
        /// </summary>
        Store = 1
    }

    public enum StorePeakEn
    {
        True = 1,
        Enable = True
    }

    public enum ExposureRef
    {
        _8hrs = 0,
        hvsEnglandWales = 1,
        hvsNorthernIreland = 2,
        hvsScotlandRoI = 3
    }

    public enum AnnotationTypes
    {
        SAFFIRE_MANUAL = 0,
        BRIRETO = 1
    }

    /// <summary>
    /// No members, so every value, the default 0 included, is unnamed.
    /// </summary>
    public enum CalCheckResult
    {
    }
}
