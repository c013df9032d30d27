/*
 * Builds ldbin files byte by byte in a per-test temporary folder, runs SlmTranslator over them,
 * and checks the response code, the returned records and sometimes the bytes left on disk. The
 * helpers nest. Bytes, Ints, Shorts and Floats turn values into raw bytes. Block puts a header in
 * front of a payload. Record puts a data file header in front of a list of blocks. WriteLdbin
 * writes a file header, a length table and the records. xUnit builds a new instance for each test,
 * so the constructor gives each test its own folder and Dispose removes it afterwards.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using BrireTo.SelmeVex.LanteNor;
using BrireTo.SelmeVex.LDCommon.Core;
using BrireTo.SelmeVex.LDCommon.Legacy;
using BrireTo.SelmeVex.LDCommon.Services;
using Xunit;

namespace LanteNor.Tests
{
    public class SlmTranslatorTests : IDisposable
    {
        /// <summary>
        /// Base timestamp shared by headers, session log, time history and events; tests add
        /// offsets to it, for example Start + 3600 * i for the second record of a split file.
        /// </summary>
        private const int Start = 1700000000;
        /// <summary>
        /// Only read back and compared: it is expected in the last 8 bytes of a translated file and
        /// 4 bytes into the manifest block; no helper writes it.
        /// </summary>
        private const int ManifestMarker = 1296454484;
        /// <summary>
        /// Per-instance folder, so split parts and meta files written by one test never meet
        /// another test's files.
        /// </summary>
        private readonly string _dir;

        public SlmTranslatorTests()
        {
            // The "N" format gives 32 hex digits with no hyphens, so each test gets a distinct
            // folder name.
            _dir = Path.Combine(Path.GetTempPath(), "slm_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(_dir);
        }

        public void Dispose()
        {
            // Recursive delete is needed because translations leave split parts and other files in
            // the folder; a non-recursive delete of a non-empty folder throws.
            Directory.Delete(_dir, true);
        }

        [Fact]
        public void TranslatesRecordWithMetaFileAndReadsMetaBackFromManifest()
        {
            float[] thLevels = { 1e5f, 4e5f };
            // Octave band k of entry i is its level times k, so entry 0 holds 1e5, 2e5 … 1.2e6.
            float[][] thOctaves = thLevels.Select(l => Enumerable.Range(1, 12).Select(k => l * k).ToArray()).ToArray();
            // Each time history entry is a TimeHistory_t immediately followed by its 12 octave
            // floats.
            byte[] th = thLevels.SelectMany((l, i) => Bytes(new TimeHistory_t { timestamp = Start + i, record = i, duration = 1, level = l })
                .Concat(Floats(thOctaves[i]))).ToArray();
            var evt = new EventRecord_t { timestamp = Start + 5, duration = 7, level = 3.2e5f, max = 6e6f };
            // The voice payload below is a short sample rate (8000) and then these samples; the
            // block's record count is voice.Length, 4.
            short[] voice = { 100, -200, 300, -400 };
            short[] audio = { 11, 12, 13 };
            // The audio payload starts with five ints: pre-record count 1, audio count 3, the
            // audio tag, rate 16000 and 1. Audio samples follow, then pre-record samples, but the
            // WAV is expected with the pre-record sample first.
            short[] preRecord = { 10 };

            // Header counts are one voice, one audio, two time history and one event record, and
            // they match the blocks built below.
            byte[] record = Record("1234", "2.4", (uint)PurItems.ObaByTime, 1, 1, 2, 1,
                Preamble((int)ObaBandwidth.OCTAVE)
                .Append(Overall(Start, 2.5e6f))
                .Append(Session())
                .Append(Block(BlockTag.TimeHistoryBlock_Tag, 2, th))
                .Append(Block(BlockTag.EventRecordBlock_Tag, 1, Bytes(evt)))
                .Append(Block(BlockTag.VoiceData_Tag, voice.Length, Shorts(new short[] { 8000 }).Concat(Shorts(voice)).ToArray()))
                .Append(Block(BlockTag.AudioData_Tag, 1, Ints(preRecord.Length, audio.Length, (int)BlockTag.AudioData_Tag, 16000, 1)
                    .Concat(Shorts(audio)).Concat(Shorts(preRecord)).ToArray()))
                .ToArray());
            string path = WriteLdbin("job.ldbin", record);
            // Length before translation, so the block appended after the original data can be
            // located below.
            long recordEnd = new FileInfo(path).Length;
            string metaPath = Path.Combine(_dir, "job.meta");
            // The meta file shares the ldbin's base name; its User and Note must land on the
            // record, and the file must be gone afterwards.
            File.WriteAllText(metaPath, "{\"Model\":\"LxT\",\"SerialNumber\":1234,\"FirmwareVersion\":\"2.4\"," +
                "\"User\":\"Ann\",\"Location\":\"Yard\",\"JobDescription\":\"Survey\",\"Note\":\"Windy\"}");

            var result = new SlmTranslator().TranslateFileComplete(path);

            Assert.Equal(ServiceResponse.Success, result.Item1.Response);
            SlmRecord rec = Assert.Single(result.Item2.RecordList).SlmRec;
            Assert.Equal(1234, rec.SerialNumber);
            // The serial string is zero-padded to seven digits: "1234" gives "0001234".
            Assert.Equal("0001234", rec.SerialNumberStr);
            // Leq comes from c.linear.level in Overall: 10*log10(2.5e6) ≈ 63.98 dB. LAeq comes
            // from a.linear (1e6 gives 60 dB), Max and Min from c.fast (80 and 40 dB), and Peak
            // from z.peak.max (100 dB).
            Assert.Equal(Db(2.5e6f), rec.Leq, 1e-4);
            Assert.Equal(Db(1e6f), rec.LAeq, 1e-4);
            Assert.Equal(Db(1e8f), rec.Max, 1e-4);
            Assert.Equal(Db(1e4f), rec.Min, 1e-4);
            Assert.Equal(Db(1e10f), rec.Peak, 1e-4);
            // Actions 1 and 2 are the two entries written by Session().
            Assert.Equal(new[] { 1, 2 }, rec.SessionLog.RunRecords.Select(r => r.action));

            Assert.Equal(2, rec.THMngr.THRecs.Count);
            for (int i = 0; i < 2; ++i)
            {
                TimeHistoryRecord thr = rec.THMngr.THRecs[i];
                Assert.Equal(Start + i, thr.TimeStamp);
                // THFloatVals[0] is the entry's level in dB, for example 1e5 gives 50 dB.
                Assert.Equal(Db(thLevels[i]), thr.THFloatVals[0], 1e-4);
                for (int k = 0; k < 12; ++k)
                {
                    Assert.Equal(Db(thOctaves[i][k]), thr.THFullOctaveOba[0, k], 1e-4);
                }
            }

            EventInfo ev = Assert.Single(rec.Events);
            Assert.Equal(Db(3.2e5f), ev.Leq, 1e-4);
            Assert.Equal(7, ev.Duration);

            AssertWav(Assert.Single(rec.SessionLog.VoiceData).Data, 8000, voice);
            // The pre-record sample leads, so the expected WAV data is 10, 11, 12, 13.
            AssertWav(Assert.Single(rec.SessionLog.AudioData).Data, 16000, preRecord.Concat(audio).ToArray());

            Assert.Equal("Ann", rec.User);
            Assert.Equal("Windy", rec.Note);
            Assert.False(File.Exists(metaPath));

            byte[] file = File.ReadAllBytes(path);
            // The trailing int is a negative offset from the end of the file back to the manifest
            // block.
            int offset = BitConverter.ToInt32(file, file.Length - 4);
            // For example, an offset of -40 puts the manifest 40 bytes before the end of the file.
            int manifestPos = file.Length + offset;
            Assert.Equal(ManifestMarker, BitConverter.ToInt32(file, file.Length - 8));
            // The manifest's first uint is its length, which is -offset - 8, so the manifest runs
            // up to the final 8 bytes (marker and offset). In the example above that is 32.
            Assert.Equal((uint)(-offset - 8), BitConverter.ToUInt32(file, manifestPos));
            Assert.Equal((uint)ManifestMarker, BitConverter.ToUInt32(file, manifestPos + 4));
            Assert.Equal((uint)BlockTag.ManifestBlock_Tag, BitConverter.ToUInt32(file, manifestPos + 8));
            // The first block after the original data is the general meta block; its tag sits at
            // offset 8, the same place as in the manifest header.
            Assert.Equal((uint)BlockTag.GeneralMetaBlock_Tag, BitConverter.ToUInt32(file, (int)recordEnd + 8));

            // The meta file is gone now, so User and Note can only come from the appended meta
            // block.
            var again = new SlmTranslator().TranslateFileComplete(path);

            Assert.Equal(ServiceResponse.Success, again.Item1.Response);
            SlmRecord rec2 = Assert.Single(again.Item2.RecordList).SlmRec;
            Assert.Equal("Ann", rec2.User);
            Assert.Equal("Windy", rec2.Note);
            // The length is unchanged, so a second translation appends nothing more.
            Assert.Equal(file.Length, new FileInfo(path).Length);
        }

        [Fact]
        public void MissingFileIsFileNotFound()
        {
            // Nothing is created at this path, so the reply has no records.
            var result = new SlmTranslator().TranslateFileComplete(Path.Combine(_dir, "none.ldbin"));

            Assert.Equal(ServiceResponse.FileNotFound, result.Item1.Response);
            Assert.Empty(result.Item2.RecordList);
        }

        [Fact]
        public void FileWithoutLdbinHeaderIsBadLdBin()
        {
            string path = Path.Combine(_dir, "bad.ldbin");
            // Six ints whose leading values differ from the header WriteLdbin writes, so the
            // header check fails.
            File.WriteAllBytes(path, Ints(1, 2, 3, 1, 4, 0));

            var result = new SlmTranslator().TranslateFileComplete(path);

            Assert.Equal(ServiceResponse.BadLdBin, result.Item1.Response);
            Assert.Contains("is not a valid ldbin file", result.Item1.Message);
        }

        [Fact]
        public void BrokenBlockHeaderBetweenTwoBlocksIsParseErrorNamedOnceInNote()
        {
            // A header-sized run of 0xFF bytes between valid blocks; the audio block after it must
            // still be parsed.
            byte[] broken = Enumerable.Repeat((byte)0xFF, Marshal.SizeOf<BlockHeader_t>()).ToArray();
            // The voice payload is rate 8000 followed by two samples, matching the record count of
            // 2.
            byte[] record = Record("1234", "2.4", (uint)PurItems.ObaByTime, 1, 1, 0, 0,
                Preamble((int)ObaBandwidth.OCTAVE)
                .Append(Overall(Start, 2.5e6f))
                .Append(Session())
                .Append(Block(BlockTag.VoiceData_Tag, 2, Shorts(8000, 1, 2)))
                .Append(broken)
                .Append(Block(BlockTag.AudioData_Tag, 1, Ints(0, 2, (int)BlockTag.AudioData_Tag, 8000, 1).Concat(Shorts(5, 6)).ToArray()))
                .ToArray());
            string path = WriteLdbin("broken.ldbin", record);

            var result = new SlmTranslator().TranslateFileComplete(path);

            // A bad block yields ParseError but the record is still returned, and the note appears
            // once with the standard bad-block wording.
            Assert.Equal(ServiceResponse.ParseError, result.Item1.Response);
            SlmRecord rec = Assert.Single(result.Item2.RecordList).SlmRec;
            Assert.Single(rec.SessionLog.AudioData);
            Assert.Equal("The downloaded file contained one or more bad blocks of data." + Environment.NewLine +
                "There may be missing data in the Session Log or Voice Record sections.", rec.Note);
        }

        [Fact]
        public void RawAudioRecordAfterWavRecordIsDropped()
        {
            short[] samples = { 7, -8, 9 };
            var wav = new MemoryStream();
            var writer = new BinaryWriter(wav);
            // The first audio block already carries a complete WAV (8000 Hz, mono, 16-bit, 6 data
            // bytes); the header declares two audio records.
            WaveAudio.WriteHeader(writer, 8000, 1, 16, samples.Length * 2);
            writer.Write(Shorts(samples));
            byte[] record = Record("1234", "2.4", 0, 0, 2, 0, 0,
                Preamble((int)ObaBandwidth.OCTAVE)
                .Append(Overall(Start, 2.5e6f))
                .Append(Session())
                .Append(Block(BlockTag.AudioData_Tag, 1, wav.ToArray()))
                .Append(Block(BlockTag.AudioData_Tag, 1, Ints(0, 2, (int)BlockTag.AudioData_Tag, 8000, 1).Concat(Shorts(5, 6)).ToArray()))
                .ToArray());
            string path = WriteLdbin("mixed.ldbin", record);

            var result = new SlmTranslator().TranslateFileComplete(path);

            // Only the WAV-form record survives; the raw block that follows it is not added.
            SoundRecord audio = Assert.Single(Assert.Single(result.Item2.RecordList).SlmRec.SessionLog.AudioData);
            AssertWav(audio.Data, 8000, samples);
        }

        [Fact]
        public void FirmwareBefore22OnModelOtherThan831IsObsolete()
        {
            // Firmware "2.1" on model LxT is enough to get this response; the record needs no
            // overall or session block.
            string path = WriteLdbin("old.ldbin", Record("1234", "2.1", 0, 0, 0, 0, 0, Preamble((int)ObaBandwidth.OCTAVE)));

            var result = new SlmTranslator().TranslateFileComplete(path);

            Assert.Equal(ServiceResponse.ObsoleteFirmware, result.Item1.Response);
        }

        [Fact]
        public void MeasurementHistoryAndNoiseFloorBlocksReachRecord()
        {
            // Each history entry is an SlmLevels_t followed by 48 Level_t values: 12 octave and 36
            // third-octave bands, because the bandwidth is BOTH.
            int levSiz = Marshal.SizeOf<SlmLevels_t>();
            var levels = new SlmLevels_t[2];
            var bands = new Level_t[2][];
            byte[] data = new byte[0];
            for (int i = 0; i < 2; ++i)
            {
                levels[i] = new SlmLevels_t { starttime = Start + 60 * i, endtime = Start + 60 * (i + 1), count = 600 };
                levels[i].MHslm = new LevelTs_t { level = 1e6f * (i + 1), min = 1e4f, max = 1e8f, tmax = Start + 3 };
                levels[i].MHpeak = new LevelTs_t { max = 1e9f * (i + 1) };
                // Band level 100*(k+1)+i differs for every band and interval, so a shifted or
                // swapped band fails the comparison.
                bands[i] = Enumerable.Range(0, 12 + 36).Select(k => new Level_t { level = 100f * (k + 1) + i, min = 1f, max = 1e7f }).ToArray();
                data = data.Concat(Bytes(levels[i])).Concat(bands[i].SelectMany(b => Bytes(b))).ToArray();
            }
            var floor = new NoiseFloor_t { a = 20f, c = 30f, z = 40f };
            byte[] record = Record("1234", "2.4", 0, 0, 0, 0, 0,
                Preamble((int)ObaBandwidth.BOTH)
                .Append(Block(BlockTag.StatisticsHistory_Tag, 2, data))
                .Append(Block(BlockTag.NoiseFloorDetect_Tag, 1, Bytes(floor)))
                .ToArray());
            string path = WriteLdbin("history.ldbin", record);

            var result = new SlmTranslator().TranslateFileComplete(path);

            Assert.Equal(ServiceResponse.Success, result.Item1.Response);
            SlmRecord rec = Assert.Single(result.Item2.RecordList).SlmRec;
            Assert.Equal(2, rec.Intervals.Count);
            for (int i = 0; i < 2; ++i)
            {
                slm2 iv = rec.Intervals[i];
                Assert.Equal(levels[i].starttime, iv.starttime);
                Assert.Equal(levels[i].endtime, iv.endtime);
                Assert.Equal(600u, iv.count);
                // Rms integration of the C-weighted fast detector; Z-weighted peak
                Assert.Equal(levels[i].MHslm, iv.c.linear);
                Assert.Equal(levels[i].MHslm.max, iv.c.fast.max);
                Assert.Equal(levels[i].MHpeak, iv.z.peak);
                // The first 12 bands map to octave and the remaining 36 to third.
                Assert.Equal(bands[i].Take(12), iv.octave.Select(d => d.linear));
                Assert.Equal(bands[i].Skip(12), iv.third.Select(d => d.linear));
            }
            // The noise floor struct passes through to the record unchanged.
            Assert.Equal(floor, rec.NoiseFloor);
        }

        [Fact]
        public void MultiRecordFileIsSplitAndEachRecordKeepsItsValues()
        {
            // Two records with serials 1000 and 1001, start times one hour apart, and C-weighted
            // levels 2e6 and 3e6, so each value can be traced to its part.
            byte[][] records = Enumerable.Range(0, 2).Select(i => Record((1000 + i).ToString(), "2.4", 0, 0, 0, 0, 0,
                Preamble((int)ObaBandwidth.OCTAVE)
                .Append(Overall(Start + 3600 * i, 1e6f * (i + 2)))
                .Append(Session())
                .ToArray())).ToArray();
            string path = WriteLdbin("multi.ldbin", records);

            var result = new SlmTranslator().TranslateFileComplete(path);

            // A file with several records yields Multiple, and the parts are written beside it as
            // name_1, name_2 and so on.
            Assert.Equal(ServiceResponse.Multiple, result.Item1.Response);
            Assert.Equal(2, result.Item2.RecordList.Count);
            for (int i = 0; i < 2; ++i)
            {
                SlmRecord rec = result.Item2.RecordList[i].SlmRec;
                Assert.Equal(1000 + i, rec.SerialNumber);
                Assert.Equal(Start + 3600 * i, rec.StartTime);
                Assert.Equal(Db(1e6f * (i + 2)), rec.Leq, 1e-4);
                Assert.True(File.Exists(Path.Combine(_dir, "multi_" + (i + 1) + ".ldbin")));
            }

            // A folder in the way of a part: the split fails, and the reply says so.
            string blocked = WriteLdbin("blocked.ldbin", records);
            // A folder already holding part 1's name makes writing that part fail; the reply is
            // InvalidData with the part named and no records.
            Directory.CreateDirectory(Path.Combine(_dir, "blocked_1.ldbin"));

            var failed = new SlmTranslator().TranslateFileComplete(blocked);

            Assert.Equal(ServiceResponse.InvalidData, failed.Item1.Response);
            Assert.Contains("blocked_1.ldbin", failed.Item1.Message);
            Assert.Empty(failed.Item2.RecordList);
        }

        [Fact]
        public void SplitPartsWithBadBlocksEachNameTheirErrorsAndAMissingSessionLogIsCritical()
        {
            byte[] broken = Enumerable.Repeat((byte)0xFF, Marshal.SizeOf<BlockHeader_t>()).ToArray();
            // Three records with a bad block in each; only the third lacks the session log block.
            byte[][] records = Enumerable.Range(0, 3).Select(i => Record("1234", "2.4", (uint)PurItems.ObaByTime, 1, 1, 0, 0,
                Preamble((int)ObaBandwidth.OCTAVE)
                .Append(Overall(Start, 2.5e6f))
                .Append(i < 2 ? Session() : new byte[0])
                .Append(Block(BlockTag.VoiceData_Tag, 2, Shorts(8000, 1, 2)))
                .Append(broken)
                .Append(Block(BlockTag.AudioData_Tag, 1, Ints(0, 2, (int)BlockTag.AudioData_Tag, 8000, 1).Concat(Shorts(5, 6)).ToArray()))
                .ToArray())).ToArray();
            string path = WriteLdbin("parts.ldbin", records);

            var result = new SlmTranslator().TranslateFileComplete(path);

            Assert.Equal(ServiceResponse.Multiple, result.Item1.Response);
            // The third part is reported as failing a critical section and is left out, so two
            // records remain.
            Assert.Contains("parts_3.ldbin]: Fail - error(s) in critical section(s).", result.Item1.Message);
            Assert.Equal(2, result.Item2.RecordList.Count);
            foreach (RecordInfo rec in result.Item2.RecordList)
            {
                // Each surviving part carries its own bad-block note.
                Assert.EndsWith("There may be missing data in the Session Log or Voice Record sections.", rec.SlmRec.Note);
            }
        }

        [Fact]
        public void PropertiesOnlyStopsAfterEventTriggersBeforeTimeHistory()
        {
            // Two trigger configs; their levels of 85 and 95 are what the properties pass must
            // return.
            byte[] triggers = Bytes(new EventTriggerConfig_t { enabled = 1, source_id = 3, level = 85f })
                .Concat(Bytes(new EventTriggerConfig_t { enabled = 1, source_id = 4, level = 95f })).ToArray();
            byte[] th = Enumerable.Range(0, 2).SelectMany(i => Bytes(new TimeHistory_t { timestamp = Start + i, level = 1e5f })
                .Concat(Floats(new float[12]))).ToArray();
            // Triggers come before time history, so a properties-only pass that stops after the
            // triggers never reaches the time history, overall or session blocks.
            byte[] record = Record("1234", "2.4", (uint)PurItems.ObaByTime, 0, 0, 2, 0,
                Preamble((int)ObaBandwidth.OCTAVE)
                .Append(Block(BlockTag.EventTriggerConfigData_Tag, 2, triggers))
                .Append(Block(BlockTag.TimeHistoryBlock_Tag, 2, th))
                .Append(Overall(Start, 2.5e6f))
                .Append(Session())
                .ToArray());
            string path = WriteLdbin("props.ldbin", record);
            string copy = Path.Combine(_dir, "copy.ldbin");
            // The full translation reads a copy taken before the properties pass, so both start
            // from the same bytes.
            File.Copy(path, copy);

            var props = new SlmTranslator().TranslateFileExtractProperties(path);

            Assert.Equal(ServiceResponse.Success, props.Item1.Response);
            SlmRecord rec = Assert.Single(props.Item2.RecordList).SlmRec;
            // Timezone, options mask, setup name and weighting are the values set in Preamble;
            // weighting data 1 is expected to read back as C.
            Assert.Equal(2, rec.SysProperties.timeZone);
            Assert.Equal(3u, rec.UserProperties.OptionsMask.data);
            Assert.Equal("Setup1", rec.SetupName);
            Assert.Equal(RmsWeightId.MeasurementItemRms_WD_C, rec.FrequencyWeighting);
            Assert.Equal(new[] { 85f, 95f }, rec.EventTriggers.Select(t => t.level));
            Assert.Empty(rec.THMngr.THRecs);

            var full = new SlmTranslator().TranslateFileComplete(copy);

            Assert.Equal(ServiceResponse.Success, full.Item1.Response);
            Assert.Equal(2, Assert.Single(full.Item2.RecordList).SlmRec.THMngr.THRecs.Count);
        }

        /// <summary>
        /// Converts a mean-square value to decibels: 1e6 gives 60.
        /// </summary>
        private static double Db(float meanSquare)
        {
            return 10 * Math.Log10(meanSquare);
        }

        /// <summary>
        /// Checks the 44-byte WAV header: channel count at 22, sample rate at 24, bits per sample
        /// at 34 and data length at 40, then compares the sample bytes after it.
        /// </summary>
        private static void AssertWav(byte[] wav, int sampleRate, short[] samples)
        {
            Assert.Equal("RIFF", Encoding.ASCII.GetString(wav, 0, 4));
            Assert.Equal("WAVE", Encoding.ASCII.GetString(wav, 8, 4));
            Assert.Equal(1, BitConverter.ToInt16(wav, 22));
            Assert.Equal(sampleRate, BitConverter.ToInt32(wav, 24));
            Assert.Equal(16, BitConverter.ToInt16(wav, 34));
            Assert.Equal(samples.Length * 2, BitConverter.ToInt32(wav, 40));
            Assert.Equal(Shorts(samples), wav.Skip(44).ToArray());
        }

        // System settings, measurement controls (C-weighted fast Rms level, Z-weighted peak, time history of
        // item 1 (the level) and item 33 (the 1/1 octave spectrum), setup name "Setup1") and user preferences.
        private static byte[][] Preamble(int obaBandwidth)
        {
            // Weighting 1, peak weighting 2, detector 1 and Rms integration give the C-weighted
            // fast level and Z-weighted peak the assertions expect.
            var mc = new MeasControls_t();
            mc.SlmFrequencyWeighting.data = 1;
            mc.SlmPeakFrequencyWeighting.data = 2;
            mc.SlmDetector.data = 1;
            mc.IntegrationInput.data = (int)IntegrationMethod.Rms;
            mc.ObaBandwidth.data = obaBandwidth;
            mc.TimeHistoryEnable.data = 1;
            mc.TimeHistoryOptions1.data = 1;
            mc.TimeHistoryOptions2.data = 1;
            // The setup name is a 16-byte zero-padded ASCII field placed directly after
            // MeasControls_t in the same block.
            byte[] setupName = new byte[16];
            Encoding.ASCII.GetBytes("Setup1").CopyTo(setupName, 0);
            var user = new UserPreferences_t();
            user.OptionsMask.data = 3;
            return new[]
            {
                Block(BlockTag.SystemSettings_Tag, 1, Bytes(new SystemSettings_t { timeZone = 2 })),
                Block(BlockTag.MeasControls_Tag, 1, Bytes(mc).Concat(setupName).ToArray()),
                Block(BlockTag.UserPreferences_Tag, 1, Bytes(user))
            };
        }

        private static byte[] Overall(int start, float cLeq)
        {
            // A single 60-second interval with count 600. Only the levels the translator maps into
            // Leq, LAeq, Max, Min and Peak are set.
            var stat = new slm2 { starttime = start, endtime = start + 60, count = 600 };
            stat.a.linear.level = 1e6f;
            // cLeq is the value that becomes the record's Leq.
            stat.c.linear.level = cLeq;
            stat.c.fast.max = 1e8f;
            stat.c.fast.min = 1e4f;
            stat.z.peak.max = 1e10f;
            return Block(BlockTag.OverallData_Tag, 1, Bytes(stat));
        }

        private static byte[] Session()
        {
            // Two entries, 60 seconds apart, with actions 1 and 2.
            return Block(BlockTag.SessionData_Tag, 2, Bytes(new SessionLog_t { timestamp = Start, action = 1 })
                .Concat(Bytes(new SessionLog_t { timestamp = Start + 60, action = 2 })).ToArray());
        }

        /// <summary>
        /// Every record gets model "LxT" and the same begin and end times; only serial, version,
        /// options and the four counts vary.
        /// </summary>
        private static byte[] Record(string serial, string version, uint options, int numVoice, int numAudio, int numTimeHist, int numExcd, byte[][] blocks)
        {
            var dfh = new DataFileHeader_t
            {
                size = Marshal.SizeOf<DataFileHeader_t>(),
                serialnum = serial,
                version = version,
                model = "LxT",
                name = "",
                began = Start,
                ended = Start + 60,
                runtime = 60f,
                options = options,
                numvoice = numVoice,
                numaudio = numAudio,
                numtimehist = numTimeHist,
                numexcd = numExcd
            };
            // The blocks follow the header with no padding, in the order given.
            return Bytes(dfh).Concat(blocks.SelectMany(b => b)).ToArray();
        }

        /// <summary>
        /// Writes four ints (two fixed values, 1 and the record count), then one int length per
        /// record, then the records back to back; the reader splits records using those lengths.
        /// </summary>
        private string WriteLdbin(string name, params byte[][] records)
        {
            string path = Path.Combine(_dir, name);
            using (var writer = new BinaryWriter(File.Create(path)))
            {
                writer.Write(Ints(19524, 4344142, 1, records.Length));
                writer.Write(Ints(records.Select(r => r.Length).ToArray()));
                writer.Write(records.SelectMany(r => r).ToArray());
            }
            return path;
        }

        private static byte[] Block(BlockTag tag, int records, byte[] data)
        {
            // The length counts the header plus the payload, so a 6-byte payload gives header size
            // + 6.
            var bh = new BlockHeader_t
            {
                length = (uint)(Marshal.SizeOf<BlockHeader_t>() + data.Length),
                tag = (uint)tag,
                records = (uint)records,
                ver = 1
            };
            return Bytes(bh).Concat(data).ToArray();
        }

        private static byte[] Bytes<T>(T value) where T : struct
        {
            // The size and layout follow the struct's marshaling attributes, so the fixed-length
            // strings in DataFileHeader_t come out at their declared widths.
            int size = Marshal.SizeOf<T>();
            byte[] data = new byte[size];
            IntPtr ptr = Marshal.AllocHGlobal(size);
            try
            {
                // false is used because the buffer was just allocated and holds no earlier
                // structure to free.
                Marshal.StructureToPtr(value, ptr, false);
                Marshal.Copy(ptr, data, 0, size);
            }
            finally
            {
                // finally frees the unmanaged buffer even if marshaling throws.
                Marshal.FreeHGlobal(ptr);
            }
            return data;
        }

        private static byte[] Ints(params int[] values)
        {
            // BitConverter uses the machine's byte order, 4 bytes per int; Shorts and Floats do
            // the same with 2 and 4 bytes.
            return values.SelectMany(BitConverter.GetBytes).ToArray();
        }

        private static byte[] Shorts(params short[] values)
        {
            return values.SelectMany(BitConverter.GetBytes).ToArray();
        }

        private static byte[] Floats(params float[] values)
        {
            return values.SelectMany(BitConverter.GetBytes).ToArray();
        }
    }
}
