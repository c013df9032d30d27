/*
 * Holds the shared arithmetic for translators that turn data files into HvmRecord values. Each
 * subclass implements TranslateFileComplete, and the protected helpers here merge one record's
 * overall metrics into another, derive crest factors, A1 to A8 values, exposure time and exposure
 * points, and convert between m/s², other linear units and dB. Levels arrive in the record's
 * SelectedUnits and are converted to m/s² by ConvertToMpss for the formulas. They go back to the
 * selected units either inside GetA8Value or through ConvertUnitsFromMps2. ConvertUnitsFromMps2
 * scales by a static multiplier that only ProcessUnits sets, so ProcessUnits must run for the
 * current units first, and that setting is shared by every instance. ReadMetaData separately fills
 * descriptive fields from a JSON sidecar file.
 */
using System;
using System.IO;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using BrireTo.SelmeVex.LDCommon.Legacy;
using BrireTo.SelmeVex.LDCommon.Services;

namespace BrireTo.SelmeVex.LanteNor
{
    public abstract class HvmTranslatorBase
    {
        #region Constants

        /// <summary>
        /// Layout sizes and offsets for subclasses that read the file bytes; as readonly instance
        /// fields they cannot change once construction ends.
        /// </summary>
        protected readonly int SetupSize = 56;
        protected readonly int RunTimeSize = 8;
        protected readonly int FileNameLengthInBytes = 12;
        protected readonly int FileNameIndex = 28;
        protected readonly int LastSectionLength = 260;
        protected readonly int RecordLength = 2560;
        protected readonly int RunTimeOffset = 2222;
        protected readonly int MaxDataSectionSize = 1920;
        protected readonly int BytesPerSample = 2;
        protected readonly int FileRegisterOffset = 2235;
        /// <summary>
        /// Clamp bounds used by ConvertUnitsFromMps2 for linear units: magnitudes under 1e-9 become
        /// 0 and magnitudes over 1e9 become ±1e9.
        /// </summary>
        private const double MIN_FLOAT_VALUE = 0.000000001;
        private const double MAX_FLOAT_VALUE = 1000000000;

        #endregion Constants

        protected int FileVersionOffset;

        protected string MachineName = Environment.MachineName;
        /// <summary>
        /// Scale from m/s² to the display unit. Only ProcessUnits writes it and
        /// ConvertUnitsFromMps2 reads it; it stays 1.0 (m/s²) until ProcessUnits runs, and as a
        /// static it is shared by all translators.
        /// </summary>
        private static double unitsMultiplier = 1.0;

        protected DateTime prevRecEndTime = DateTime.MinValue;

        /// <summary>
        /// Implemented by each concrete translator; the result pairs a ServiceReply with the
        /// HvmDataFileInfo built for fileName.
        /// </summary>
        public abstract System.Tuple<ServiceReply, HvmDataFileInfo> TranslateFileComplete(string fileName, bool autoMerge);

        /// <summary>
        /// Sets each axis's crest factor and the sum's as 20·log10(peak/Aeq) from OvAmp* and
        /// OvAeq*, so those fields must already hold their final values; MergeOverallMetrics calls
        /// it only after merging them.
        /// </summary>
        protected void GetCrestFactorForWholeBody(HvmRecord rec)
        {
            if (rec.SelectedUnits == HvmUnits.dB_ISO2631)
            {
                // In dB mode each level is first turned back into a linear amplitude,
                // reference·10^(dB/20). The reference cancels in the ratio, so a peak of 120 dB
                // and an Aeq of 100 dB give a ratio of 10 and a crest factor of 20 dB.
                var AmpOvld_X = (float)((rec.dBReference == ReferenceLevel.dB_MPOWER1 ? 0.000001 : 0.00001) * Math.Pow(10, rec.OvAmpX / 20.0));
                var Aeq_X = (float)((rec.dBReference == ReferenceLevel.dB_MPOWER1 ? 0.000001 : 0.00001) * Math.Pow(10, rec.OvAeqX / 20.0));
                rec.OvCFmpX = (float)(20 * Math.Log10(AmpOvld_X / Aeq_X));

                var AmpOvld_Y = (float)((rec.dBReference == ReferenceLevel.dB_MPOWER1 ? 0.000001 : 0.00001) * Math.Pow(10, rec.OvAmpY / 20.0));
                var Aeq_Y = (float)((rec.dBReference == ReferenceLevel.dB_MPOWER1 ? 0.000001 : 0.00001) * Math.Pow(10, rec.OvAeqY / 20.0));
                rec.OvCFmpY = (float)(20 * Math.Log10(AmpOvld_Y / Aeq_Y));

                var AmpOvld_Z = (float)((rec.dBReference == ReferenceLevel.dB_MPOWER1 ? 0.000001 : 0.00001) * Math.Pow(10, rec.OvAmpZ / 20.0));
                var Aeq_Z = (float)((rec.dBReference == ReferenceLevel.dB_MPOWER1 ? 0.000001 : 0.00001) * Math.Pow(10, rec.OvAeqZ / 20.0));
                rec.OvCFmpZ = (float)(20 * Math.Log10(AmpOvld_Z / Aeq_Z));

                var AmpOvld_Sum = (float)((rec.dBReference == ReferenceLevel.dB_MPOWER1 ? 0.000001 : 0.00001) * Math.Pow(10, rec.OvAmpSum / 20.0));
                var Aeq_Sum = (float)((rec.dBReference == ReferenceLevel.dB_MPOWER1 ? 0.000001 : 0.00001) * Math.Pow(10, rec.OvAeqSum / 20.0));
                rec.OvCFmpSum = (float)(20 * Math.Log10(AmpOvld_Sum / Aeq_Sum));
            }
            else
            {
                // Linear units are divided directly: a peak of 4.0 over an Aeq of 1.0 gives
                // 20·log10(4) ≈ 12.04 dB.
                rec.OvCFmpX = (float)(20 * Math.Log10(rec.OvAmpX / rec.OvAeqX));
                rec.OvCFmpY = (float)(20 * Math.Log10(rec.OvAmpY / rec.OvAeqY));
                rec.OvCFmpZ = (float)(20 * Math.Log10(rec.OvAmpZ / rec.OvAeqZ));
                rec.OvCFmpSum = (float)(20 * Math.Log10(rec.OvAmpSum / rec.OvAeqSum));
            }
        }

        /// <summary>
        /// Looks for a sidecar in the same folder with the same base name and a .meta extension, so
        /// run1.dat leads to run1.meta; if that file does not exist the record is left unchanged.
        /// </summary>
        public void ReadMetaData(HvmRecord rec, string filename)
        {
            var recInfoFilename = Path.Combine(Path.GetDirectoryName(filename), Path.GetFileNameWithoutExtension(filename) + ".meta");

            if (File.Exists(recInfoFilename))
            {
                // The whole file is parsed as one JSON object and nine keys are copied; read and
                // parse errors are not caught here and reach the caller.
                var json = File.ReadAllText(recInfoFilename);
                var formInfo = JObject.Parse(json);

                rec.Model = (string)formInfo["Model"];
                rec.SerialNumber = (string)formInfo["SerialNumber"];
                rec.FwVersion = (string)formInfo["FirmwareVersion"];
                rec.User = (string)formInfo["User"];
                rec.Location = (string)formInfo["Location"];
                rec.JobDescription = (string)formInfo["JobDescription"];
                rec.Note = (string)formInfo["Note"];
                // Unlike the string fields above, these two are cast to non-nullable bool and
                // double, so the JSON must supply values convertible to those types.
                rec.DisplayLimitLine = (bool)formInfo["DisplayLimitLine"];
                rec.LimitLineValue = (double)formInfo["LimitLineValue"];
            }
        }

        /// <summary>
        /// Reads a byte as binary-coded decimal: the high nibble gives tens and the low nibble
        /// units, so 0x59 (89) becomes 59. The subtraction yields the same result as value % 16.
        /// </summary>
        protected int GetDecFromHexByte(int value)
        {
            int highNibble = value / 16;
            int lowNibble = value - (highNibble * 0x10);
            return (highNibble * 10) + lowNibble;
        }


        /// <summary>
        /// Time-weighted RMS of two averages, sqrt((t1·a1² + t2·a2²)/(t1+t2)): 60 s at 1.0 and 180
        /// s at 2.0 give sqrt(780/240) ≈ 1.803. Each product is formed in float before widening to
        /// double, and two zero runtimes give 0/0, which is NaN.
        /// </summary>
        protected float CombineEq(int srcRunTime, int destRuntime, float srcAeq, float destAeq)
        {
            double numerator = (double)(srcRunTime * srcAeq * srcAeq) + (double)(destRuntime * destAeq * destAeq);
            double denominator = srcRunTime + destRuntime;
            return (float)Math.Sqrt(numerator / denominator);
        }

        /// <summary>
        /// Combines by fourth powers: the result is the fourth root of src⁴ + dest⁴, so two values
        /// of 1.0 give 2^0.25 ≈ 1.189, and a zero leaves the other value unchanged.
        /// </summary>
        protected float CombineVDV(float srcVdv, float destVdv)
        {
            double srcFourthPower = Math.Pow(srcVdv, 4);
            double destFourthPower = Math.Pow(destVdv, 4);
            return (float)Math.Pow(srcFourthPower + destFourthPower, 0.25);
        }

        /// <summary>
        /// Folds srcRec's overall metrics into destRec in place: minima keep the smaller value,
        /// maxima and peaks the larger, Aeq becomes the runtime-weighted RMS and VDV the
        /// fourth-power sum. The Aeq weights use both records' RunTimeSeconds as they stand at call
        /// time, and this method does not add srcRec's runtime to destRec. So destRec's runtime
        /// must still cover only its own data when this runs.
        /// </summary>
        protected void MergeOverallMetrics(HvmRecord srcRec, HvmRecord destRec)
        {
            destRec.OvAminX = (destRec.OvAminX < srcRec.OvAminX ? destRec.OvAminX : srcRec.OvAminX);
            destRec.OvAminY = (destRec.OvAminY < srcRec.OvAminY ? destRec.OvAminY : srcRec.OvAminY);
            destRec.OvAminZ = (destRec.OvAminZ < srcRec.OvAminZ ? destRec.OvAminZ : srcRec.OvAminZ);
            destRec.OvAminSum = (destRec.OvAminSum < srcRec.OvAminSum ? destRec.OvAminSum : srcRec.OvAminSum);

            destRec.OvAmaxX = (destRec.OvAmaxX > srcRec.OvAmaxX ? destRec.OvAmaxX : srcRec.OvAmaxX);
            destRec.OvAmaxY = (destRec.OvAmaxY > srcRec.OvAmaxY ? destRec.OvAmaxY : srcRec.OvAmaxY);
            destRec.OvAmaxZ = (destRec.OvAmaxZ > srcRec.OvAmaxZ ? destRec.OvAmaxZ : srcRec.OvAmaxZ);
            destRec.OvAmaxSum = (destRec.OvAmaxSum > srcRec.OvAmaxSum ? destRec.OvAmaxSum : srcRec.OvAmaxSum);

            // Peaks also keep the larger value; the comparison is written the other way round from
            // the maxima above but gives the same result.
            destRec.OvAmpX = (destRec.OvAmpX < srcRec.OvAmpX ? srcRec.OvAmpX : destRec.OvAmpX);
            destRec.OvAmpY = (destRec.OvAmpY < srcRec.OvAmpY ? srcRec.OvAmpY : destRec.OvAmpY);
            destRec.OvAmpZ = (destRec.OvAmpZ < srcRec.OvAmpZ ? srcRec.OvAmpZ : destRec.OvAmpZ);
            destRec.OvAmpSum = (destRec.OvAmpSum < srcRec.OvAmpSum ? srcRec.OvAmpSum : destRec.OvAmpSum);

            destRec.OvAeqX = CombineEq(srcRec.RunTimeSeconds, destRec.RunTimeSeconds, srcRec.OvAeqX, destRec.OvAeqX);
            destRec.OvAeqY = CombineEq(srcRec.RunTimeSeconds, destRec.RunTimeSeconds, srcRec.OvAeqY, destRec.OvAeqY);
            destRec.OvAeqZ = CombineEq(srcRec.RunTimeSeconds, destRec.RunTimeSeconds, srcRec.OvAeqZ, destRec.OvAeqZ);
            destRec.OvAeqSum = CombineEq(srcRec.RunTimeSeconds, destRec.RunTimeSeconds, srcRec.OvAeqSum, destRec.OvAeqSum);

            destRec.OvVdvX = CombineVDV(srcRec.OvVdvX, destRec.OvVdvX);
            destRec.OvVdvY = CombineVDV(srcRec.OvVdvY, destRec.OvVdvY);
            destRec.OvVdvZ = CombineVDV(srcRec.OvVdvZ, destRec.OvVdvZ);
            destRec.OvVdvSum = CombineVDV(srcRec.OvVdvSum, destRec.OvVdvSum);

            // Runs after the Aeq merge so it scales the combined X, Y and Z values; Sum_X, Sum_Y
            // and Sum_Z are read as they are and are not merged here.
            destRec.AeqkX = destRec.Sum_X * destRec.OvAeqX;
            destRec.AeqkY = destRec.Sum_Y * destRec.OvAeqY;
            destRec.AeqkZ = destRec.Sum_Z * destRec.OvAeqZ;

            // Crest factors read the merged peaks and Aeq, so this has to follow the steps above;
            // in other modes destRec's existing crest factors are left as they were.
            if (destRec.Mode == OperatingMode.hvWholeBody)
            {
                GetCrestFactorForWholeBody(destRec);
            }

            // Logic to handle a missing last record of A8 data
            // No special handling added for missing final 60-second record as this calculation
            // runs after file consolidation
            if (srcRec.RunInterrupted == true)
            {
                // This method only sets these flags and never clears them, so one interrupted
                // source marks the merged record.
                destRec.RunInterrupted = true;
                destRec.MissingSummary = true;
            }
        }

        /// <summary>
        /// Thin wrapper that returns GetA8ForHandArm's success flag.
        /// </summary>
        protected bool GenerateHandArmA8Data(HvmRecord record)
        {
            return GetA8ForHandArm(record);
        }

        /// <summary>
        /// For X, Y, Z and the sum in turn, fills A1, A2, A4 and A8 from that axis's overall Aeq
        /// and the record's runtime, plus the maximum exposure time. It then computes exposure
        /// points from A8Sum alone. Any exception makes the result false, but fields assigned
        /// before it keep their new values.
        /// </summary>
        protected bool GetA8ForHandArm(HvmRecord record)
        {
            var result = true;
            var runTime = record.RunTimeSeconds;
            try
            {
                var workAeq = record.OvAeqX;
                record.A1X = GetA8Value(workAeq, runTime, 1.0f, record.dBReference, record.Integration, record.SelectedUnits);
                record.A2X = GetA8Value(workAeq, runTime, 2.0f, record.dBReference, record.Integration, record.SelectedUnits);
                record.A4X = GetA8Value(workAeq, runTime, 4.0f, record.dBReference, record.Integration, record.SelectedUnits);
                record.A8X = GetA8Value(workAeq, runTime, 8.0f, record.dBReference, record.Integration, record.SelectedUnits);
                record.A8ExpX = GetA8ExpTimeMax(workAeq, record.dBReference, record.ExposureReference, record.SelectedUnits);

                workAeq = record.OvAeqY;
                record.A1Y = GetA8Value(workAeq, runTime, 1.0f, record.dBReference, record.Integration, record.SelectedUnits);
                record.A2Y = GetA8Value(workAeq, runTime, 2.0f, record.dBReference, record.Integration, record.SelectedUnits);
                record.A4Y = GetA8Value(workAeq, runTime, 4.0f, record.dBReference, record.Integration, record.SelectedUnits);
                record.A8Y = GetA8Value(workAeq, runTime, 8.0f, record.dBReference, record.Integration, record.SelectedUnits);
                record.A8ExpY = GetA8ExpTimeMax(workAeq, record.dBReference, record.ExposureReference, record.SelectedUnits);

                workAeq = record.OvAeqZ;
                record.A1Z = GetA8Value(workAeq, runTime, 1.0f, record.dBReference, record.Integration, record.SelectedUnits);
                record.A2Z = GetA8Value(workAeq, runTime, 2.0f, record.dBReference, record.Integration, record.SelectedUnits);
                record.A4Z = GetA8Value(workAeq, runTime, 4.0f, record.dBReference, record.Integration, record.SelectedUnits);
                record.A8Z = GetA8Value(workAeq, runTime, 8.0f, record.dBReference, record.Integration, record.SelectedUnits);
                record.A8ExpZ = GetA8ExpTimeMax(workAeq, record.dBReference, record.ExposureReference, record.SelectedUnits);

                workAeq = record.OvAeqSum;
                record.A1Sum = GetA8Value(workAeq, runTime, 1.0f, record.dBReference, record.Integration, record.SelectedUnits);
                record.A2Sum = GetA8Value(workAeq, runTime, 2.0f, record.dBReference, record.Integration, record.SelectedUnits);
                record.A4Sum = GetA8Value(workAeq, runTime, 4.0f, record.dBReference, record.Integration, record.SelectedUnits);
                record.A8Sum = GetA8Value(workAeq, runTime, 8.0f, record.dBReference, record.Integration, record.SelectedUnits);
                record.A8ExpSum = GetA8ExpTimeMax(workAeq, record.dBReference, record.ExposureReference, record.SelectedUnits);

                record.PE_Sum = GetExposurePoints(record.A8Sum, record.dBReference, record.ExposureReference, record.SelectedUnits);
            }
            catch (Exception)
            {
                result = false;
            }

            return result;
        }

        /// <summary>
        /// Maps axis 0 to X, 1 to Y, 2 to Z and 3 to the sum; any other index returns 0.
        /// </summary>
        protected static double GetIndexedAeq(HvmRecord record, int axis)
        {
            double result = 0;
            switch (axis)
            {
                case 0:
                    result = record.OvAeqX;
                    break;

                case 1:
                    result = record.OvAeqY;
                    break;

                case 2:
                    result = record.OvAeqZ;
                    break;

                case 3:
                    result = record.OvAeqSum;
                    break;
            }
            return result;
        }
        /// <summary>
        /// Reference level that GetA8ExpTimeMax and GetExposurePoints compare with a value in m/s²;
        /// every ExposureRef not listed here uses 2.8.
        /// </summary>
        protected double GetExpRef(ExposureRef expRef)
        {
            double result = 0.0;
            switch (expRef)
            {
                case ExposureRef.hvsEnglandWales:
                    result = 2.5;
                    break;

                case ExposureRef.hvsNorthernIreland:
                    result = 4.0;
                    break;

                case ExposureRef.hvsScotlandRoI:
                    result = 5.0;
                    break;

                default:
                    result = 2.8;
                    break;
            }
            return result;
        }

        /// <summary>
        /// Return maximum exposure time in hours.
        /// </summary>
        /// <param name="Aeq"></param>
        /// <param name="dbRef"></param>
        /// <param name="expRef"></param>
        /// <param name="units"></param>
        /// <returns>Maximum exposure time in hours rounded to 3 decimal places</returns>
        protected float GetA8ExpTimeMax(float Aeq, ReferenceLevel dbRef, ExposureRef expRef, HvmUnits units)
        {
            // The formula works in m/s², so values in any other unit are converted first.
            if (units != HvmUnits.hvUnitsMPSS)
            {
                Aeq = ConvertToMpss(Aeq, dbRef, units);
            }
            
            // Computes 8·(ref/Aeq)² hours and rounds it to three decimals with ×1000, Math.Round
            // and ÷1000; a ref of 2.5 with an Aeq of 5.0 gives 2.0 h. An Aeq of zero makes the
            // division infinite.
            return (float)(Math.Round(Math.Pow((GetExpRef(expRef) / Aeq), 2) * 8 * 1000) / 1000);
        }

        protected float GetExposurePoints(float A8, ReferenceLevel dbRef, ExposureRef expRef, HvmUnits units)
        {
            if (units != HvmUnits.hvUnitsMPSS)
            {
                A8 = ConvertToMpss(A8, dbRef, units);
            }
            
            // Points grow with the square of A8 over the reference, times 100: an A8 equal to the
            // reference gives 100, and twice the reference gives 400.
            return (float)(Math.Pow(A8 / GetExpRef(expRef), 2) * 100);
        }

        /// <summary>
        /// Scales Aeq to the given number of hours as A = Aeq·sqrt(runTime/(hours·3600)), so 4.0
        /// m/s² over 7200 s with hours = 8 gives 4.0·0.5 = 2.0. The result comes back in the
        /// record's linear unit, or in dB for units the switch below does not list.
        /// </summary>
        protected float GetA8Value(float Aeq, float runTime, float hours, ReferenceLevel dbRef, IntMethod integration, HvmUnits units)
        {
            double value;
            double multiplier = 1.0;
            double baseRef = 1.0;
            // Inputs at or above this threshold skip all conversion, and the threshold itself is
            // returned.
            double result = 1842000000;

            if (Aeq < 1842000000.0)
            {
                if (units != HvmUnits.hvUnitsMPSS)
                {
                    Aeq = ConvertToMpss(Aeq, dbRef, units);
                }
                
                result = Math.Sqrt(runTime / (hours * 3600)) * Aeq;

                // With integration on, the m/s² result is divided by 10 for the 1-second method
                // and by 100 for any other method that is not off.
                if (integration != IntMethod.hvIntOff)
                {
                    result /= (integration == IntMethod.hvInt1Sec ? 10.0 : 100.0);
                }

                // Linear units convert m/s² back into the selected unit and return here;
                // dB_ISO5349 divides by 9.80665, which undoes the multiplication in ConvertToMpss.
                switch (units)
                {
                    case HvmUnits.hvUnitsMPSS:
                        return (float)result;

                    case HvmUnits.hvUnitsCMPSS:
                        return (float)(result * 100.0);

                    case HvmUnits.hvUnitsFPSS:
                        return (float)(result * 3.28084);

                    case HvmUnits.hvUnitsIPSS:
                        return (float)(result * 39.3701);

                    case HvmUnits.dB_ISO5349:
                        return (float)(result / 9.80665);
                }

                // Only units that the switch does not handle reach this dB path; the reference is
                // 1e-6 for dB_MPOWER1 and 1e-5 otherwise.
                baseRef = ((dbRef == ReferenceLevel.dB_MPOWER1) ? 0.000001 : 0.00001);

                // This second step comes after the first division. For the 1-second method the net
                // scale is ÷10 then ÷0.001, which is ×100; for the other method it is ÷100 then
                // ÷1e-6, which is ×10000.
                if (integration != IntMethod.hvIntOff)
                {
                    result /= (integration == IntMethod.hvInt1Sec ? 0.001 : 0.000001);
                }

                // Positive values become 20·log10(result/baseRef), because multiplier stays 1; a
                // result of 1.0 against 1e-6 gives 20·6 = 120 dB. A log value within 2e-9 of zero
                // is set to exactly 0.
                if (result > 0)
                {
                    value = Math.Log10(result) - Math.Log10(baseRef) - Math.Log10(multiplier);
                    //fix to a rounding upward issue
                    if (Math.Abs(value) < 2e-09)
                    {
                        value = 0.0;
                    }
                }
                else
                {
                    // Zero or negative values skip the logarithm of the result and give
                    // 20·log10(baseRef), for example -120 dB when the reference is 1e-6.
                    value = Math.Log10(baseRef) - Math.Log10(multiplier);
                }

                value *= 20.0;
                result = value;
            }

            return (float)result;
        }

        /// <summary>
        /// Returns the largest value over X, Y and Z only. Each axis's Aeq is converted to m/s²,
        /// weighted by 1.4 on X and Y or 1.0 on Z, and scaled by sqrt(A8RunTime/28800). With Aeq
        /// values of 0.5, 0.4 and 0.6 over 28800 s the axes give 0.7, 0.56 and 0.6, so 0.7 goes
        /// through ConvertUnitsFromMps2. That call depends on ProcessUnits having set the
        /// multiplier. If no axis exceeds zero, the result stays 0.
        /// </summary>
        protected float GetA8ForWholeBody(HvmRecord record, int A8RunTime)
        {
            double maxValue = 0;
            for (int axis = 0; axis < 3; axis++)
            {
                var multiplier = (axis == 2 ? 1.0 : 1.4);
                var Aeq = GetIndexedAeq(record, axis);
                if (record.SelectedUnits != HvmUnits.hvUnitsMPSS)
                {
                    Aeq = ConvertToMpss((float)Aeq, record.dBReference, record.SelectedUnits);
                }
                var weightedAeq = multiplier * Aeq;
                var axisA8 = weightedAeq * Math.Sqrt(A8RunTime / 28800.0);
                if (axisA8 > maxValue)
                {
                    maxValue = axisA8;
                }
            }
            return ConvertUnitsFromMps2((float)maxValue, record);
        }

        /// <summary>
        /// Below the 1842000000 threshold the value is scaled by the static multiplier. dB_ISO2631
        /// then becomes 20·log10(value/ref), with zero mapped to -1e9, and other units are clamped
        /// with MIN_FLOAT_VALUE and MAX_FLOAT_VALUE. At or above the threshold the value passes
        /// through unchanged and, when timeStampTicks is positive, its time is added to
        /// rec.Overloads.
        /// </summary>
        protected static float ConvertUnitsFromMps2(float value, HvmRecord rec, long timeStampTicks = 0)
        {
            double result = value;
            double multiplier = 1.0;
            double baseRef = 1.0;

            if (result < 1842000000)
            {
                result = value * unitsMultiplier;
                if (rec.SelectedUnits == HvmUnits.dB_ISO2631)
                {
                    // For example, 1.0 m/s² against a reference of 1e-6 gives 120 dB; ProcessUnits
                    // sets the multiplier to 1.0 for this unit.
                    baseRef = (rec.dBReference == ReferenceLevel.dB_MPOWER1 ? 0.000001 : 0.00001);
                    if (result == 0)
                    {
                        result = -1000000000;
                    }
                    else
                    {
                        result = (20.0 * Math.Log10(result / (baseRef * multiplier)));
                    }
                }
                else if ((Math.Abs(result) < MIN_FLOAT_VALUE) || (Math.Abs(result) > MAX_FLOAT_VALUE))
                {
                    // Tiny magnitudes become 0 and huge ones keep their sign at ±1e9, so -5e9
                    // becomes -1e9.
                    result = Math.Abs(result) < MIN_FLOAT_VALUE ? 0 : result;
                    result = Math.Abs(result) > MAX_FLOAT_VALUE ? (Math.Sign(result) * MAX_FLOAT_VALUE) : result;
                }
            }
            else
            {
                if (timeStampTicks > 0)
                {
                    var overloadTimeStamp = new DateTime(timeStampTicks);
                    // Skips a timestamp that is already in the list, so repeated calls for the
                    // same time add it only once.
                    if (!rec.Overloads.Contains(overloadTimeStamp))
                    {
                        rec.Overloads.Add(overloadTimeStamp);
                    }
                }
            }
            return (float)result;
        }

        /// <summary>
        /// Converts a value in the given unit to m/s²; m/s² and unlisted units pass through
        /// unchanged. For dB_ISO2631 the factor 1e-5 or 1e-4 divided by 10 gives the same 1e-6 or
        /// 1e-5 reference used elsewhere, so 120 dB with dB_MPOWER1 becomes 10^6·1e-6 = 1.0.
        /// </summary>
        private float ConvertToMpss(float value, ReferenceLevel dBRef, HvmUnits units)
        {
            var result = value;
            switch (units)
            {
                case HvmUnits.hvUnitsCMPSS:
                    result = (result / 100.0f);
                    break;

                case HvmUnits.hvUnitsFPSS:
                    // The factor 9.80665/32.174 is about 0.3048 per ft/s².
                    result = (result * 9.80665f) / 32.174f;
                    break;

                case HvmUnits.hvUnitsIPSS:
                    result = (result / 39.3701f);
                    break;

                case HvmUnits.dB_ISO2631:
                    result = ((float)(Math.Pow(10, result / 20.0) * ((dBRef == ReferenceLevel.dB_MPOWER1 ? 0.00001f : 0.0001f)) / 10.0));
                    break;

                case HvmUnits.dB_ISO5349:
                    result = (result * 9.80665f);
                    break;
            }

            return result;
        }

        /// <summary>
        /// Returns the unit label and, as a side effect, sets the static unitsMultiplier that
        /// ConvertUnitsFromMps2 uses; the last call applies to every instance. Any unit not listed
        /// falls back to m/s² with a multiplier of 1.
        /// </summary>
        public static string ProcessUnits(HvmUnits units, IntMethod integration = IntMethod.hvIntOff)
        {
            var result = string.Empty;
            switch (units)
            {
                case HvmUnits.hvUnitsCMPSS:
                    unitsMultiplier = 100.0;
                    result = "cm/s²";
                    break;

                case HvmUnits.dB_ISO2631:
                    unitsMultiplier = 1.0;
                    result = "dB";
                    break;

                case HvmUnits.hvUnitsFPSS:
                    unitsMultiplier = 3.2808399;
                    result = "ft/s²";
                    break;

                case HvmUnits.dB_ISO5349:
                    unitsMultiplier = 0.101971621;
                    result = "g";
                    break;

                case HvmUnits.hvUnitsIPSS:
                    unitsMultiplier = 39.3700787;
                    result = "in/s²";
                    break;

                default:
                    unitsMultiplier = 1.0;
                    result = "m/s²";
                    break;
            }

            // Integration changes the time part of the label: the 1-second method turns m/s² into
            // m/s, and the 8-hour method strips /s² to leave m. Labels without s², such as dB and
            // g, stay as they are.
            if (integration == IntMethod.hvInt1Sec)
            {
                result = result.Replace("s²", "s");
            }
            else if (integration == IntMethod.hvInt8Hr)
            {
                result = result.Replace("/s²", "");
            }
            return result;
        }
    }
}
