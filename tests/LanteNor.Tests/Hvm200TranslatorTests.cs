/*
 * xUnit tests for the HVM200 translator. WriteFile writes a JSON measurement file and the tests
 * check what is read back: settings, TEDS data, interval samples with octave bins and flags,
 * notes, edit bands, summary and unit conversion, plus the responses for a missing file, a missing
 * summary, an interrupted run and an unparsable header. The header sections, each time history
 * row, and the joined notes, edit bands and summary are written as separate lines. Value gives
 * each cell a number built from its row and column, so each assertion shows which column landed in
 * which field.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BrireTo.SelmeVex.LanteNor;
using BrireTo.SelmeVex.LDCommon.Legacy;
using BrireTo.SelmeVex.LDCommon.Services;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace LanteNor.Tests
{
    public class Hvm200TranslatorTests : IDisposable
    {
        /// <summary>
        /// Unix seconds of the measurement start; row times, notes and calibration times are
        /// offsets from it.
        /// </summary>
        private const long Start = 1715342400;
        private static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        // Rows end their interval at these seconds after the start; the interval ending at 3 s is missing.
        private static readonly int[] RowSeconds = { 1, 2, 4, 5 };
        private readonly string dir = Path.Combine(Path.GetTempPath(), "hvm200-" + Guid.NewGuid().ToString("N"));

        public Hvm200TranslatorTests()
        {
            Directory.CreateDirectory(dir);
        }

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        [Fact]
        public void TranslateFileComplete_ReadsSettingsSamplesNotesAndSummary()
        {
            string path = WriteFile(true);
            var translator = new Hvm200Translator();
            var progress = new List<int>();
            // The test only checks that at least one progress value is reported.
            translator.ProgressReporter += progress.Add;

            var (reply, info) = translator.TranslateFileComplete(path);

            Assert.Equal(ServiceResponse.SUCCESS, reply.Response);
            HvmRecord rec = Assert.Single(info.RecordList).HvmRec;
            Assert.Equal(4, rec.HVMSampleData.Count);
            for (int j = 0; j < 4; j++)
            {
                var sample = Assert.IsType<H2IntervalData>(rec.HVMSampleData[j]);
                Assert.Equal(Epoch.AddSeconds(Start + RowSeconds[j]), sample.TimeStamp);
                // Per the expected values, column 1 is RmsX, column 8 PeakSum, column 12 minX and
                // column 19 maxSum.
                Assert.Equal(Value(j, 1), sample.RmsX, 4);
                Assert.Equal(Value(j, 8), sample.PeakSum, 4);
                Assert.Equal(Value(j, 12), sample.minX, 4);
                Assert.Equal(Value(j, 19), sample.maxSum, 4);
                // The full-octave tag is true and the third-octave tag false, so only the 13
                // full-octave bins are filled.
                Assert.Equal(13, sample.FullOba.Count);
                Assert.Empty(sample.ThirdOba);
            }
            // Bin 2 of row 1 starts at column 24 + 2 × 6 = 36. Its sum is the root-sum-square of
            // 2.36, 2.37 and 2.38, about 4.105.
            H2ObaBin bin = ((H2IntervalData)rec.HVMSampleData[1]).FullOba[2];
            double rmsSum = Math.Sqrt(Enumerable.Range(36, 3).Sum(c => Value(1, c) * Value(1, c)));
            Assert.Equal(rmsSum, bin.RmsSum, 4);
            // Row 2 carries flags 1 | 16: bit 0 sets OverloadX and bit 4 sets UnderrangeY, and no
            // other flag is set.
            var flagged = (H2IntervalData)rec.HVMSampleData[2];
            Assert.True(flagged.OverloadX && flagged.UnderrangeY);
            Assert.False(flagged.OverloadY || flagged.OverloadZ || flagged.UnderrangeX || flagged.UnderrangeZ);

            Assert.Equal(2, rec.MeterNotesList.Count);
            // The first note marks the gap between the rows at 2 s and 4 s and is stamped at 2 s.
            Assert.Equal(Epoch.AddSeconds(Start + 2), rec.MeterNotesList[0].timeStamp);
            Assert.Contains("1 missing sample(s)", rec.MeterNotesList[0].Text);
            Assert.Equal("Overall note", rec.OverallNote.noteText);
            Assert.Equal(Epoch.AddSeconds(Start), rec.OverallNote.timeStamp);
            Assert.Equal(AnnotationTypes.SAFFIRE_MANUAL, rec.MeterNotesList[1].Type);
            // The two M notes with the same time are merged into one annotation, one line each.
            Assert.Equal("first information" + Environment.NewLine + "second", rec.MeterNotesList[1].Text);
            Assert.Equal(2, rec.EditBands.Count);
            Assert.Equal("band one", rec.EditBands[0].Tooltip);
            Assert.Equal(0.5, rec.EditBands[0].Offset);
            Assert.Equal(2, rec.EditBands[1].EditBandType);
            // The second band has no Offset key, so it reads as 0.
            Assert.Equal(0, rec.EditBands[1].Offset);

            // The summary's AeqX of 1.8 replaces the default of 0.5 that WriteFile gives every
            // other summary value.
            Assert.Equal(1.8f, rec.OvAeqX, 4);
            Assert.Equal(0.9f, rec.A8X, 4);
            Assert.Equal(5, rec.RunTimeSeconds);
            Assert.Equal(10.0, rec.CalLevel, 6);
            // Taken from the sensitivity tag string "9.87e-3", not from the TEDS value 0.0102.
            Assert.Equal(0.00987, rec.Sensitivity_X, 6);
            // The TEDS VersionLetter is written as the number 65, which is "A" in ASCII.
            Assert.Equal("A", rec.TedsData.X_axis.VersionLetter);
            Assert.NotEmpty(progress);
        }

        [Fact]
        public void TranslateFileComplete_WholeBodyA8InCmPerS2_ConvertsUnitsOnce()
        {
            var (_, info) = new Hvm200Translator().TranslateFileComplete(WriteFile(true, HvmUnits.hvUnitsCMPSS));

            HvmRecord rec = Assert.Single(info.RecordList).HvmRec;
            // 1.8 m/s² in cm/s² is 180.
            Assert.Equal(180f, rec.OvAeqX, 3);
            // X is the largest axis: 1.4 × 1.8 m/s² over 5 s of 8 h, in cm/s².
            Assert.Equal(1.4 * 1.8 * Math.Sqrt(5 / 28800.0) * 100, rec.WholeBodyA8, 3);
        }

        [Fact]
        public void TranslateFileComplete_MissingFile_ReportsFileOpenError()
        {
            var (reply, _) = new Hvm200Translator().TranslateFileComplete(Path.Combine(dir, "none.json"));

            Assert.Equal(ServiceResponse.ERROR_FILE_OPEN, reply.Response);
        }

        [Fact]
        public void TranslateFileComplete_NoSummaryOrInterrupted_ReportsWarning()
        {
            var (reply, _) = new Hvm200Translator().TranslateFileComplete(WriteFile(false));

            Assert.Equal(ServiceResponse.WARNING, reply.Response);
            Assert.Equal("No Summary data exists in the file", reply.Message);

            string path = WriteFile(true);
            // Changing only the overall note's text to "Measurement interrupted" turns the
            // response into a warning while the summary is still read.
            File.WriteAllText(path, File.ReadAllText(path).Replace("Overall note", "Measurement interrupted"));
            var (interrupted, info) = new Hvm200Translator().TranslateFileComplete(path);

            Assert.Equal(ServiceResponse.WARNING, interrupted.Response);
            Assert.Equal("Measurement interrupted", interrupted.Message);
            Assert.Equal(1.8f, Assert.Single(info.RecordList).HvmRec.OvAeqX, 4);
        }

        [Fact]
        public void TranslateFileComplete_HeaderNotJson_ReportsMalformedFile()
        {
            string path = Path.Combine(dir, "bad.json");
            // The first line is not JSON, while the TimeHistory lines after it are well formed.
            File.WriteAllLines(path, new[] { "not json", "\"TimeHistory\":[", "],", "}" });

            var (reply, _) = new Hvm200Translator().TranslateFileComplete(path);

            Assert.Equal(ServiceResponse.ERROR_MALFORMED_FILE, reply.Response);
        }

        // Column c of row j: whole part from the row, hundredths from the column.
        private static float Value(int j, int c)
        {
            // For example, row 1, column 36 gives 2.36.
            return (float)(j + 1 + c / 100.0);
        }

        private string WriteFile(bool withSummary, HvmUnits units = HvmUnits.ms2_A)
        {
            var teds = new JObject();
            foreach (string axis in new[] { "X", "Y", "Z" })
            {
                // VersionLetter is written as a number, which the reader turns into a letter.
                teds[axis] = new JObject
                {
                    ["Valid"] = true, ["Manufacturer"] = "PCB", ["ModelNumber"] = "356B41", ["VersionLetter"] = 65,
                    ["VersionNumber"] = 2, ["SerialNumber"] = "S" + axis, ["Sensitivity"] = 0.0102
                };
            }
            var header = new JObject
            {
                ["StartDateTime"] = Start, ["UnitName"] = "HVM200", ["Version"] = "1.2", ["SerialNum"] = "00777", ["TEDS"] = teds
            };
            // Settings are keyed TAG_<name>_<number>. This file selects whole-body mode, linear
            // integration and dB re 1 µm/s².
            var tags = new JObject
            {
                ["TAG_DETECTOR_RATE_21"] = (int)IntervalTimeEnum._1sec, ["TAG_OPERATING_MODE_20"] = (int)OperatingMode.hvWholeBody,
                ["TAG_DISPLAY_UNIT_31"] = (int)units, ["TAG_INTEGRATION_32"] = (int)IntMethod.Linear,
                ["TAG_DB_REFERENCE_51"] = (int)ReferenceLevel.dB_MPOWER1, ["TAG_HAND_ARM_EXPOSURE_RE_52"] = (int)ExposureRef._8hrs,
                ["TAG_SENSITIVITY_X_46"] = "9.87e-3", ["TAG_SENSITIVITY_Y_47"] = "1.0e-2", ["TAG_SENSITIVITY_Z_48"] = "1.1e-2",
                ["TAG_CAL_LEVEL_49"] = "1.0e1", ["TAG_SUM_FACTOR_KX_34"] = 1.4, ["TAG_SUM_FACTOR_KY_35"] = 1.4, ["TAG_SUM_FACTOR_KZ_36"] = 1.0,
                ["TAG_EXPOSURELIMIT_65"] = 5.0, ["TAG_EXPOSUREACTION_66"] = 2.5, ["TAG_FULL_OCTAVE_54"] = true, ["TAG_THIRD_OCTAVE_55"] = false,
                ["TAG_REPORT_HEADER_0_6"] = "Site", ["TAG_REPORT_HEADER_1_7"] = "", ["TAG_REPORT_HEADER_2_8"] = "",
                ["TAG_STORE_RAW_53"] = false, ["TAG_BAUD_RATE_9"] = 9600, ["TAG_HISTORY_VALUE_44"] = false, ["TAG_PRINT_HISTORY_50"] = false
            };
            // The remaining tags are only filled with 0, and no test checks them.
            foreach (string code in new[] { "ACCELEROMETER_30", "AC_DC_OUTPUT_X_40", "AC_DC_OUTPUT_Y_41", "AC_DC_OUTPUT_Z_42", "GAIN_X_22",
                "GAIN_Y_23", "GAIN_Z_24", "WEIGHTING_X_37", "WEIGHTING_Y_38", "WEIGHTING_Z_39" })
            {
                tags["TAG_" + code] = 0;
            }
            // CalBefore and CalAfter share one array whose first entry is a Unix time 100 s before
            // the start, with a 10.0 after it.
            var cal = new JArray(Start - 100, 10.0, 9.9, 10.1, 10.0, 0, 0, 0, 0, 0, 0, 21);
            var lines = new List<string>
            {
                "{",
                "\"Header\":" + Json(header) + ",",
                "\"MeasurementProperties\":" + Json(new JObject { ["MeasProperties"] = tags }) + ",",
                "\"CalCheck\":" + Json(new JObject { ["CalBefore"] = cal, ["CalAfter"] = cal }) + ",",
                "\"TimeHistoryColumns\":[\"Time\",\"RmsX\"],",
                "\"TimeHistory\":["
            };
            for (int j = 0; j < RowSeconds.Length; j++)
            {
                // Time, 23 level columns, 13 full-octave bins of 6 values, then the overload/under-range flags.
                var row = new JArray(Start + RowSeconds[j]);
                // Columns 1 to 101 are 23 levels plus 13 × 6 bin values, so the flags column added
                // next is column 102.
                for (int c = 1; c < 24 + 13 * 6; c++)
                {
                    row.Add(Value(j, c));
                }
                row.Add(j == 2 ? 1 | 16 : 0);
                // Every row after the first is prefixed by a comma so the lines form one JSON
                // array.
                lines.Add((j > 0 ? "," : "") + Json(row));
            }
            lines.Add("],");
            var rest = new List<string>
            {
                "\"Notes\":[{\"O" + Start + "\":\"Overall note\"},{\"M" + (Start + 3) + "\":\"first information\"},{\"M" + (Start + 3) + "\":\"second\"}]",
                "\"EditBands\":[{\"Type\":1,\"Offset\":0.5,\"Start\":1.0,\"Width\":2.0,\"Tip\":\"band one\"},{\"Type\":2,\"Start\":3.0,\"Width\":1.0,\"Tip\":\"band two\"}]"
            };
            if (withSummary)
            {
                var summary = new JObject { ["FinishTime"] = Start + 5 };
                foreach (string name in new[] { "Aeq", "Amp", "Vdv", "Amin", "Amax", "A1", "A2", "A4", "A8", "A8Exp", "CFmp", "OverUnderTime", "OverUnderOccurances" })
                {
                    // A1 to A8, A8Exp and CFmp use lowercase axis letters for X, Y and Z (for
                    // example A8x, CFmpz), while Sum stays capitalised.
                    bool lower = name.StartsWith("A") && char.IsDigit(name.Last()) || name == "A8Exp" || name == "CFmp";
                    foreach (string axis in new[] { "X", "Y", "Z", "Sum" })
                    {
                        string key = name + (lower && axis != "Sum" ? axis.ToLowerInvariant() : axis);
                        // The OverUnder counts and times are 0; every other summary value defaults
                        // to 0.5.
                        summary[key] = name.StartsWith("OverUnder") ? 0 : 0.5;
                    }
                }
                summary["OverUnder"] = 0;
                summary["PESum"] = 25.0;
                // These overwrite two of the defaults with the values the tests check.
                summary["AeqX"] = 1.8;
                summary["A8x"] = 0.9;
                rest.Add("\"Summary\":" + Json(summary));
            }
            // The notes, edit bands and optional summary go on separate lines joined by commas, so
            // with no summary the object ends after the edit bands.
            lines.Add(string.Join("," + Environment.NewLine, rest));
            lines.Add("}");
            string path = Path.Combine(dir, "run.json");
            File.WriteAllLines(path, lines);
            return path;
        }

        private static string Json(JToken token)
        {
            return token.ToString(Formatting.None);
        }
    }
}
