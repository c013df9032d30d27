/*
 * xUnit tests for the HVM100 translator. They build binary record files in a temporary directory
 * and check merging of contiguous records, reading without peak values, failures on bad records
 * and a missing file, unit conversion and hand-arm exposure values. Record builds one 2560-byte
 * record: a Setup_t at offset 0, interval values from offset 56, a Summary_t at offset 56 + 1920,
 * and the register number at byte 2235. Protected translator methods are reached through the
 * nested Probe subclass.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using BrireTo.SelmeVex.LanteNor;
using BrireTo.SelmeVex.LDCommon.Legacy;
using BrireTo.SelmeVex.LDCommon.Services;
using BrireTo.SelmeVex.LDCommon.Utilities;
using Xunit;

namespace LanteNor.Tests
{
    public class Hvm100TranslatorTests : IDisposable
    {
        private const int RecordLength = 2560;
        /// <summary>
        /// A fresh GUID per instance. xUnit creates one instance per test, so each test writes into
        /// its own directory, which Dispose deletes with its contents.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "hvm100-" + Guid.NewGuid().ToString("N"));

        public Hvm100TranslatorTests()
        {
            Directory.CreateDirectory(dir);
        }

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        [Fact]
        public void TranslateFileComplete_MergesContiguousRecords()
        {
            var start = new DateTime(2024, 5, 10, 12, 0, 0);
            string path = Path.Combine(dir, "run.bin");
            using (var file = new FileStream(path, FileMode.Create))
            {
                // Record 2 starts when record 1 ends (4 s later); record 3 starts ten minutes later.
                file.Write(Record(1, start, 4, 150));
                file.Write(Record(2, start.AddSeconds(4), 3, 300));
                file.Write(Record(3, start.AddMinutes(10), 2, 200));
                // A trailing "Version:" marker followed by a float, which the test expects back as
                // FwVersion "1.25".
                file.Write(Encoding.ASCII.GetBytes("Version:"));
                file.Write(BitConverter.GetBytes(1.25f));
            }
            // The .meta JSON beside run.bin supplies the user, location and note that the merged
            // record is checked for.
            File.WriteAllText(Path.Combine(dir, "run.meta"),
                "{\"Model\":\"HVM100\",\"SerialNumber\":\"01234\",\"FirmwareVersion\":\"0.9\",\"User\":\"Ann\"," +
                "\"Location\":\"Plant 2\",\"JobDescription\":\"Grinder\",\"Note\":\"left hand\"," +
                "\"DisplayLimitLine\":true,\"LimitLineValue\":2.5}");

            // Passing true merges the records; the call with false at the end shows each register
            // kept separate.
            var (reply, info) = new Hvm100Translator().TranslateFileComplete(path, true);

            Assert.Equal(ServiceResponse.Success, reply.Response);
            Assert.Contains("Merged 3 records into 2 new record(s).", reply.Message);
            Assert.Equal(2, info.RecordList.Count);
            HvmRecord merged = info.RecordList[0].HvmRec;
            // The 4 samples of record 1 plus the 3 of record 2.
            Assert.Equal(7, merged.HVMSampleData.Count);
            Assert.Equal(7, merged.TimeStamp.Count);
            Assert.Equal(7, merged.RunTimeSeconds);
            // Sample 4 is the first interval of record 2, whose values start at 300 hundredths:
            // 3.00 for RmsX (v = 0) and 3.01 for PeakX (v = 1).
            Assert.Equal(3.00f, merged.HVMSampleData[4].RmsX, 4);
            Assert.Equal(3.01f, merged.HVMSampleData[4].PeakX, 4);
            // Record 2 starts 4 s after the run start and its first sample is stamped 5 s after
            // it, one 1 s interval later.
            Assert.Equal(start.AddSeconds(5), merged.HVMSampleData[4].TimeStamp);
            // Aeq of both records combined by energy over their run times (4 s at 1.5, 3 s at 3.0 m/s²).
            double aeq = Math.Sqrt((4 * 1.5 * 1.5 + 3 * 3.0 * 3.0) / 7.0);
            // Works out to sqrt(36 / 7), about 2.268.
            Assert.Equal(aeq, merged.OvAeqX, 4);
            // The register range of the merged records; register 3, ten minutes later, stays its
            // own record with "3".
            Assert.Equal("1 to 2", merged.FileRegNum);
            Assert.Equal("HVM1_01234_R1", merged.FileName);
            Assert.Equal("1.25", merged.FwVersion);
            Assert.Equal("Ann", merged.User);
            Assert.Equal("Plant 2", merged.Location);
            Assert.Equal("left hand", merged.Note);
            Assert.Equal("3", info.RecordList[1].HvmRec.FileRegNum);

            var (plainReply, plain) = new Hvm100Translator().TranslateFileComplete(path, false);

            Assert.Equal(ServiceResponse.Success, plainReply.Response);
            Assert.Equal(3, plain.RecordList.Count);
            Assert.Equal(4, plain.RecordList[0].HvmRec.HVMSampleData.Count);
        }

        [Fact]
        public void TranslateFileComplete_WithoutPeaks_ReadsSamplesPast120()
        {
            string path = Path.Combine(dir, "nopeak.bin");
            // 200 intervals of 8 bytes fill 1600 of the 1920 bytes before the summary. With peaks,
            // 16 bytes each, only 120 intervals would fit.
            File.WriteAllBytes(path, Record(1, new DateTime(2024, 5, 10, 12, 0, 0), 200, 0, false));

            var (reply, info) = new Hvm100Translator().TranslateFileComplete(path, false);

            Assert.Equal(ServiceResponse.Success, reply.Response);
            HvmRecord rec = Assert.Single(info.RecordList).HvmRec;
            Assert.Equal(200, rec.HVMSampleData.Count);
            // Eight bytes a sample without peaks: sample 151 lies in the data section, not wrapped back to sample 31.
            Assert.Equal(15.00f, rec.HVMSampleData[150].RmsX, 4);
            Assert.Equal(15.03f, rec.HVMSampleData[150].RmsSum, 4);
        }

        [Fact]
        public void TranslateFileComplete_EarlierRecordWithInvalidDate_ReportsInvalidData()
        {
            var start = new DateTime(2024, 5, 10, 12, 0, 0);
            byte[] bad = Record(1, start, 4, 150);
            // Month 0x13 is no month: the summary section of the first record cannot be read.
            bad[56 + 1920 + (int)Marshal.OffsetOf<Summary_t>(nameof(Summary_t.Month))] = 0x13;
            // Wrapped at interval 100 of a 4 s run: the time history index lies past the data read.
            byte[] wrapped = Record(3, start.AddMinutes(20), 4, 150);
            // TimeHistoryIndex 100 together with one wrap makes the third record unreadable, while
            // the second record still yields its 3 samples.
            BitConverter.GetBytes((short)100).CopyTo(wrapped, 56 + 1920 + (int)Marshal.OffsetOf<Summary_t>(nameof(Summary_t.TimeHistoryIndex)));
            BitConverter.GetBytes((ushort)1).CopyTo(wrapped, 56 + 1920 + (int)Marshal.OffsetOf<Summary_t>(nameof(Summary_t.NumberofWraps)));
            string path = Path.Combine(dir, "baddate.bin");
            using (var file = new FileStream(path, FileMode.Create))
            {
                file.Write(bad);
                file.Write(Record(2, start.AddMinutes(10), 3, 300));
                file.Write(wrapped);
            }
            // Console.Out is process-wide. The test captures it to check the printed causes and
            // restores it in finally so later tests print normally.
            TextWriter console = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            try
            {
                var (reply, info) = new Hvm100Translator().TranslateFileComplete(path, false);

                Assert.Equal(ServiceResponse.InvalidFileData, reply.Response);
                Assert.Equal(3, info.RecordList.Count);
                Assert.Empty(info.RecordList[0].HvmRec.HVMSampleData);
                Assert.Equal(3, info.RecordList[1].HvmRec.HVMSampleData.Count);
                // Both failures keep their cause.
                Assert.Contains("summary section", output.ToString());
                Assert.Contains("data section", output.ToString());
            }
            finally
            {
                Console.SetOut(console);
            }
        }

        [Fact]
        public void TranslateFileComplete_MissingFile_ReportsFileNotFound()
        {
            var (reply, info) = new Hvm100Translator().TranslateFileComplete(Path.Combine(dir, "none.bin"), true);

            Assert.Equal(ServiceResponse.FileNotFound, reply.Response);
            Assert.Contains("does not exist", reply.Message);
            // No translation info is returned at all when the file is missing.
            Assert.Null(info);
        }

        [Fact]
        public void TranslateFileComplete_NoRecordStart_ReportsInvalidData()
        {
            string path = Path.Combine(dir, "zeros.bin");
            // One record length of zero bytes, counted as one bad record and giving no records.
            File.WriteAllBytes(path, new byte[RecordLength]);

            var (reply, info) = new Hvm100Translator().TranslateFileComplete(path, false);

            Assert.Equal(ServiceResponse.InvalidFileData, reply.Response);
            Assert.Equal(1, info.BadRecordCount);
            Assert.Empty(info.RecordList);
        }

        [Fact]
        public void Units_LabelFollowsIntegration_AndValuesConvertBothWays()
        {
            var rec = new HvmRecord { SelectedUnits = HvmUnits.hvUnitsCMPSS };
            // The asserted labels change with the integration argument, and the overload without
            // one keeps the acceleration unit.
            Assert.Equal("cm/s", HvmTranslatorBase.ProcessUnits(HvmUnits.hvUnitsCMPSS, IntMethod.hvInt1Sec));
            Assert.Equal("ft", HvmTranslatorBase.ProcessUnits(HvmUnits.hvUnitsFPSS, IntMethod.hvInt8Hr));
            Assert.Equal("cm/s²", HvmTranslatorBase.ProcessUnits(HvmUnits.hvUnitsCMPSS));
            // 2.5 m/s² becomes 250 cm/s², and FromSpecifiedUnitsToMpS2 turns it back.
            Assert.Equal(250f, Probe.ToUnits(2.5f, rec), 3);
            Assert.Equal(2.5, 250.0.FromSpecifiedUnitsToMpS2(HvmUnits.hvUnitsCMPSS, ReferenceLevel.dB_MPOWER1, IntMethod.None), 6);

            rec.SelectedUnits = HvmUnits.dB_ISO2631;
            Assert.Equal("dB", HvmTranslatorBase.ProcessUnits(HvmUnits.dB_ISO2631, IntMethod.hvInt1Sec));
            // In dB re 1 µm/s², 1 m/s² is 20 log10(1 / 1e-6) = 120 dB.
            Assert.Equal(120f, Probe.ToUnits(1f, rec), 3);
            // Zero has no logarithm, so the result is pinned to MinLevel.
            Assert.Equal(HvmRecord.MinLevel, Probe.ToUnits(0f, rec));
            Assert.Equal(1.0, 120.0.FromSpecifiedUnitsToMpS2(HvmUnits.dB_ISO2631, ReferenceLevel.dB_MPOWER1, IntMethod.None), 6);

            var stamp = new DateTime(2024, 5, 10, 12, 0, 1);
            // A value at MaxLevel passes through unchanged, and its tick count is recorded once in
            // rec.Overloads as the overload time.
            Assert.Equal(HvmRecord.MaxLevel, Probe.ToUnits(HvmRecord.MaxLevel, rec, stamp.Ticks));
            Assert.Equal(stamp, Assert.Single(rec.Overloads));
        }

        [Fact]
        public void HandArm_A8AndExposure_InDbUnits()
        {
            // 140 dB re 1 µm/s² is 10 m/s²; two hours of it give A(8) = 5 m/s².
            var rec = new HvmRecord
            {
                SelectedUnits = HvmUnits.dB_ISO2631,
                dBReference = ReferenceLevel.dB_MPOWER1,
                Integration = IntMethod.hvIntOff,
                ExposureReference = ExposureRef.hvsEnglandWales,
                RunTimeSeconds = 7200,
                OvAeqX = 140f,
                OvAeqY = 140f,
                OvAeqZ = 140f,
                OvAeqSum = 140f
            };

            Assert.True(new Probe().HandArm(rec));

            // A(8) is 10 × sqrt(2 h / 8 h) = 5 m/s², which is about 134 dB here because results
            // are given in the selected dB units.
            Assert.Equal(20 * Math.Log10(5 / 1e-6), rec.A8X, 2);
            // Over 1 h the 2 h run scales by sqrt(2), giving about 14.14 m/s².
            Assert.Equal(20 * Math.Log10(Math.Sqrt(2) * 10 / 1e-6), rec.A1Sum, 2);
            Assert.Equal(0.5f, rec.A8ExpZ, 3);
            // 400 matches (10 / 2.5)² × 2 / 8 × 100.
            Assert.Equal(400f, rec.PE_Sum, 1);
        }

        /// <summary>
        /// register goes to byte 2235 and start is written in BCD into the summary. runSeconds
        /// intervals of 8 values, or 4 when storePeak is false, are written from offset 56.
        /// </summary>
        private static byte[] Record(byte register, DateTime start, short runSeconds, short aeqX, bool storePeak = true)
        {
            var setup = new Setup_t
            {
                startOfRecord = 52,
                averaging = (byte)IntervalTimeEnum._1sec,
                storepeak = (byte)(storePeak ? StorePeakEn.True : 0),
                sumX = 100,
                sumY = 100,
                sumZ = 100,
                sensitivityMantX = 1000,
                sensitivityMantY = 1000,
                sensitivityMantZ = 1000
            };
            var summary = new Summary_t
            {
                Year = Bcd(start.Year % 100),
                Month = Bcd(start.Month),
                Day = Bcd(start.Day),
                Hour = Bcd(start.Hour),
                Minute = Bcd(start.Minute),
                Second = Bcd(start.Second),
                AeqXaxis = aeqX,
                RunSeconds = runSeconds,
                reserved = new byte[196]
            };
            var record = new byte[RecordLength];
            ToBytes(setup).CopyTo(record, 0);
            int values = storePeak ? 8 : 4;
            for (int i = 0; i < runSeconds; i++)
            {
                // Each interval: RMS (and peak) of X, Y, Z and sum in hundredths of m/s², from Aeq upwards.
                for (int v = 0; v < values; v++)
                {
                    // Value v of interval i is aeqX + 10 i + v hundredths. For example, aeqX 150,
                    // i 2, v 1 gives 171, read as 1.71.
                    BitConverter.GetBytes((short)(aeqX + 10 * i + v)).CopyTo(record, 56 + (i * values + v) * 2);
                }
            }
            ToBytes(summary).CopyTo(record, 56 + 1920);
            record[2235] = register;
            return record;
        }

        /// <summary>
        /// Packs two decimal digits into one byte, for example 24 into 0x24 (36). It is meant for
        /// values 0 to 99, hence the % 100 on the year.
        /// </summary>
        private static byte Bcd(int value)
        {
            return (byte)(value / 10 * 16 + value % 10);
        }

        /// <summary>
        /// The reverse of LDConvert.ByteArrayToStruct: it marshals the struct into a pinned buffer
        /// of its marshalled size. The last argument is false because the buffer holds no earlier
        /// structure to free.
        /// </summary>
        private static byte[] ToBytes<T>(T value) where T : struct
        {
            var bytes = new byte[Marshal.SizeOf<T>()];
            GCHandle handle = GCHandle.Alloc(bytes, GCHandleType.Pinned);
            try
            {
                Marshal.StructureToPtr(value, handle.AddrOfPinnedObject(), false);
            }
            finally
            {
                handle.Free();
            }
            return bytes;
        }

        /// <summary>
        /// Subclass used only to call the translator's protected conversion and hand-arm methods
        /// from the tests.
        /// </summary>
        private sealed class Probe : Hvm100Translator
        {
            public static float ToUnits(float value, HvmRecord rec, long ticks = 0)
            {
                return ConvertUnitsFromMps2(value, rec, ticks);
            }

            public bool HandArm(HvmRecord rec)
            {
                return GetA8ForHandArm(rec);
            }
        }
    }
}
