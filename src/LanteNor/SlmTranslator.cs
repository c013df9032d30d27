/*
 * Translates a binary measurement file into RecordInfo objects. The file's three-int header is
 * checked, then a record count and a table of record lengths are read. A file with several records
 * is first split into one single-record file per record. For every record, ParseRecord reads a
 * data file header and walks the tagged blocks that follow, handing each to a ProcessBlock method
 * that fills rec.SlmRec and logging it in the record's manifest. DataRecords, ActualEndPos, the
 * Got flags, PropsOnly and the hint list are shared instance state, so ValidateFileHeader,
 * GetDataRecordCount and GetDataRecords must run in that order on one stream, and one file is
 * handled at a time.
 */
using BrireTo.SelmeVex.LDCommon.Legacy;
using BrireTo.SelmeVex.LDCommon.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using BrireTo.SelmeVex.LDCommon.Helpers;
using BrireTo.SelmeVex.LDCommon.Core;
using BrireTo.SelmeVex.LDCommon.MetaData;
using Newtonsoft.Json.Linq;
using BrireTo.SelmeVex.LDCommon.Exceptions;
using System.Globalization;
using System.IO;
using System.Text;
using System.Runtime.InteropServices;
using MetaData = BrireTo.SelmeVex.LDCommon.MetaData;

namespace BrireTo.SelmeVex.LanteNor
{
    public partial class SlmTranslator
    {
        /// <summary>
        /// Records of the file being worked on. TranslateFileComplete and TranslateFile each assign
        /// a fresh DataFileInfo before reading, so a reference obtained earlier keeps the previous
        /// file's list and does not see new records.
        /// </summary>
        public DataFileInfo DataRecords
        {
            get { return _dataRecords; }
            set { _dataRecords = value; }
        }
        public string MachineName { get; set; }

        /// <summary>
        /// Length of the open stream, set by ValidateFileHeader. GetDataRecords clips record
        /// lengths and positions against it, so it must be set for the same stream before the
        /// record table is read.
        /// </summary>
        public long ActualEndPos { get; set; }

        /// <summary>
        /// Largest record length seen by GetDataRecords. It only grows and is not reset between
        /// files, so on a reused instance it is the largest length over every file read so far.
        /// </summary>
        public long MaxRecordLength { get; set; }

        /// <summary>
        /// Set from the propsOnly argument for each record. When true, ParseRecord ends its block
        /// walk as soon as the measurement, user, system and event-trigger blocks have all been
        /// decoded, leaving later blocks unread.
        /// </summary>
        public bool PropsOnly { get; set; }
        /// <summary>
        /// These flags say which key blocks ParseRecord has decoded in the current record. They are
        /// cleared at the start of each record and drive three things: the props-only early stop,
        /// the one-time building of the tag order table, and the raising of parse errors to a
        /// critical result.
        /// </summary>
        public bool GotMeasProps { get; set; }
        public bool GotUserProps { get; set; }
        public bool GotSysProps { get; set; }
        public bool GotOverallProps { get; set; }
        public bool GotSessionLog { get; set; }
        public bool GotEventTriggerProps { get; set; }
        public MetaData.GeneralMetaBlock GeneralBlock { get; set; }
        public MetaData.EditBandMetaBlock EditBandBlock { get; set; }
        public MetaData.ChartMetaBlock ChartBlock { get; set; }
        public MetaData.SoundRecordMetaBlock SoundRecordBlock { get; set; }
        public MetaData.ManifestMetaBlock ManifestBlock { get; set; }

        /// <summary>
        /// Distance from the end of the file to a trailer of two ints: a marker, then the
        /// manifest's offset from the end. GetManifestBlock reads the trailer here, and
        /// ParseRecord's block walk stops before it.
        /// </summary>
        private readonly int _manifestTokenOffset = -8;
        /// <summary>
        /// Largest chunk, in bytes, that ExtractDataRecords allocates per read while copying a
        /// record. A 160,000,000-byte record is copied as 75,000,000, 75,000,000 and 10,000,000
        /// bytes.
        /// </summary>
        private readonly int _maxBufferSize = 75000000;
        private readonly int IntSize = sizeof(int);
        private readonly int FloatSize = sizeof(float);
        /// <summary>
        /// Hint lines already appended for the current record by AppendIfUnique. The list is
        /// cleared per record in ParseRecord, so the same hint can appear once in each record but
        /// never twice within one.
        /// </summary>
        private List<string> blkHdrFailureMsgList = new List<string>();

        private DataFileInfo _dataRecords;

        /// <summary>
        /// Starts with an empty record list, all block flags false and no record length seen;
        /// MachineName comes from the environment.
        /// </summary>
        public SlmTranslator()
        {
            DataRecords = new DataFileInfo();
            MachineName = Environment.MachineName;
            PropsOnly = false;
            GotMeasProps = false;
            GotUserProps = false;
            GotSysProps = false;
            GotOverallProps = false;
            GotSessionLog = false;
            GotEventTriggerProps = false;

            MaxRecordLength = 0;
        }


        /// <summary>
        /// Same translation as TranslateFileComplete, but with propsOnly true, so each record's
        /// block walk stops once the setup and trigger blocks are read.
        /// </summary>
        public Tuple<ServiceReply, DataFileInfo> TranslateFileExtractProperties(string fileName)
        {
            return TranslateFileComplete(fileName, true);
        }

        public Tuple<ServiceReply, DataFileInfo> TranslateFileComplete(string fileName)
        {
            return TranslateFileComplete(fileName, false);
        }

        /// <summary>
        /// Opens the file with up to 21 attempts, 500 ms apart, checks the header and reads the
        /// record table. A file with more than one record is split by ExtractDataRecords into
        /// sibling files, and every resulting file is translated by TranslateFile. Records from
        /// files that translated with success, truncation or parse errors are merged into one
        /// DataFileInfo. For a single file the reply is the child reply; for several it is
        /// Multiple, with all child messages joined.
        /// </summary>
        public Tuple<ServiceReply, DataFileInfo> TranslateFileComplete(string fileName, bool propsOnly)
        {
            ServiceReply reply = new ServiceReply(ServiceResponse.NA, string.Empty);

            var dataFiles = new DataFileInfo();
            if (!File.Exists(fileName))
            {
                reply.Response = ServiceResponse.FileNotFound;
                reply.Message = string.Format("Error: Input file [{0}] does not exist", fileName);
                return new Tuple<ServiceReply, DataFileInfo>(reply, dataFiles);
            }

            // The do-while runs once, then once more for each decrement that stays at or above
            // zero: 20 down to 0 gives 21 attempts, so a locked file is retried for about 10.5
            // seconds before giving up.
            int iAttempts = 20;
            bool bHeaderGood = false;
            int nRecCount = 0;
            bool bFileOpenSuccess = false;
            IList<string> fileList = new List<string>();

            int nRetryDelayMilliSec = 500;
            do
            {
                try
                {
                    // FileShare.Read lets others read, but the ReadWrite request fails while
                    // another process holds the file for writing. That failure throws before
                    // bFileOpenSuccess is set, which is how the catch tells a busy file from bad
                    // content.
                    using (FileStream fs = new FileStream(fileName, FileMode.Open, FileAccess.ReadWrite, FileShare.Read))
                    {
                        bFileOpenSuccess = true; // if there is no exception in opening the file then this should be TRUE!
                        bHeaderGood = ValidateFileHeader(fs);
                        if (bHeaderGood)
                        {
                            // Reset so records from an earlier call do not mix with this file's
                            // table. GetDataRecordCount must follow ValidateFileHeader directly,
                            // since it reads the int at the position the header read left behind.
                            DataRecords = new DataFileInfo();
                            nRecCount = GetDataRecordCount(fs);
                            GetDataRecords(fs, nRecCount);

                            // The split decision uses the count stored in the file, while
                            // ExtractDataRecords walks the records actually listed. That list can
                            // be shorter, because zero or negative lengths are dropped and the
                            // table read can stop at the end of the file.
                            if (nRecCount > 1)
                            {
                                fileList = ExtractDataRecords(fs, fileName);
                            }
                            else
                            {
                                fileList.Add(fileName);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // The file opened, so its records could not be read or split: report it, a retry would not help
                    if (bFileOpenSuccess)
                    {
                        reply.Response = ServiceResponse.InvalidData;
                        reply.Message = "Translate file: [" + fileName + "]: Fail - " + ex.Message;
                        return new Tuple<ServiceReply, DataFileInfo>(reply, dataFiles);
                    }
                    Thread.Sleep(nRetryDelayMilliSec); // milliseconds
                }

                // Any successful open ends the retry loop, whether or not the header was valid;
                // only open failures are retried.
                if (bFileOpenSuccess)
                {
                    break;
                }


            } while (--iAttempts >= 0);

            if (bFileOpenSuccess && bHeaderGood)
            {
                foreach (var f in fileList)
                {
                    // TranslateFile reopens and re-reads each file, so for a single-record file
                    // the header and record table are read twice.
                    Tuple<ServiceReply, DataFileInfo> tuple = TranslateFile(f, propsOnly);
                    if (fileList.Count == 1)
                    {
                        reply.Response = tuple.Item1.Response;
                        reply.Message = tuple.Item1.Message;
                    }
                    else
                    {
                        reply.Message += tuple.Item1.Message + Environment.NewLine;
                    }

                    // Only these three outcomes contribute records. A file that failed, for
                    // example with InvalidData or ObsoleteFirmware, adds nothing, even though
                    // TranslateFile returns whatever it had parsed.
                    if ((tuple.Item1.Response == ServiceResponse.Success) ||
                        (tuple.Item1.Response == ServiceResponse.Truncated) ||
                        (tuple.Item1.Response == ServiceResponse.ParseError))
                    {
                        foreach (RecordInfo recInfo in tuple.Item2.RecordList)
                        {
                            dataFiles.RecordList.Add(recInfo);
                        }
                    }
                }

                if (fileList.Count > 1)
                {
                    reply.Response = ServiceResponse.Multiple;
                }
            }
            else
            {
                // A successful open with a bad header means the content is not in this format; an
                // open that never succeeded after every retry is reported as a file-access problem
                // instead.
                reply.Response = bFileOpenSuccess ? ServiceResponse.BadLdBin : ServiceResponse.OpenFileException;
                reply.Message = bFileOpenSuccess ? ("Error: Bad file format: [" + fileName + "] is not a valid ldbin file.") :
                                                                            ("Error: Unable to open file: [" + fileName + "]. File may be in use by another process.");
            }

            return new Tuple<ServiceReply, DataFileInfo>(reply, dataFiles);
        }

        /// <summary>
        /// Writes each listed record to its own file beside the source and returns the paths
        /// written. Each new file starts with five ints: the three header values ValidateFileHeader
        /// checks, a record count of 1, and the record's length. GetDataRecordCount and
        /// GetDataRecords therefore read it as a one-record file. The record's bytes are then
        /// copied from rec.StartPos, and an existing file of that name is overwritten.
        /// </summary>
        private IList<string> ExtractDataRecords(FileStream fs, string fileName)
        {
            IList<string> fList = new List<string>();
            foreach (var rec in DataRecords.RecordList)
            {
                string dirPath = Path.GetDirectoryName(fileName);
                string fileNameSansExt = Path.GetFileNameWithoutExtension(fileName);
                string fileNameExt = Path.GetExtension(fileName);

                // Named records use their name as the suffix and unnamed ones their one-based
                // index: an unnamed record at index 2 of run.ldbin becomes run_3.ldbin in the same
                // directory.
                string recName = rec.Name != string.Empty ? rec.Name : (rec.Index + 1).ToString();
                string newFileName = string.Format("{0}{1}{2}_{3}{4}", dirPath, Path.DirectorySeparatorChar, fileNameSansExt, recName, fileNameExt);
                FileInfo fi = new FileInfo(newFileName);
                using (var writer = new BinaryWriter(fi.Open(FileMode.Create, FileAccess.ReadWrite, FileShare.Read)))
                {
                    writer.Write(19524);
                    writer.Write(4344142);
                    writer.Write(1);
                    writer.Write(1);
                    writer.Write(rec.Length);

                    fs.Position = rec.StartPos;
                    int nBytesToCopy = rec.Length;
                    int nTotalBytesCopied = 0;
                    try
                    {
                        // Copies in chunks no larger than _maxBufferSize until the record's length
                        // has been counted as copied; nTotalBytesCopied grows by what each Read
                        // returned.
                        while ((nTotalBytesCopied < rec.Length) && (nTotalBytesCopied < fs.Length))
                        {
                            nBytesToCopy = rec.Length - nTotalBytesCopied;
                            nBytesToCopy = nBytesToCopy > _maxBufferSize ? _maxBufferSize : nBytesToCopy;
                            byte[] buffer = new byte[nBytesToCopy];
                            int nBytesRead = fs.Read(buffer, 0, nBytesToCopy);
                            writer.Write(buffer);
                            nTotalBytesCopied += nBytesRead;
                        }
                    }
                    catch (Exception)
                    {
                        // Any failure while copying, such as being unable to allocate a chunk,
                        // creates an empty marker file with _TOO_LARGE before the extension, for
                        // example run_3_TOO_LARGE.ldbin. The record is left out of the returned
                        // list, so it is never translated.
                        newFileName = newFileName.Insert(newFileName.Length - fileNameExt.Length, "_TOO_LARGE");
                        fi = new FileInfo(newFileName);
                        using (var writer2 = new BinaryWriter(fi.Open(FileMode.Create, FileAccess.ReadWrite, FileShare.Read)))
                        {
                        }

                        continue;

                    }

                    fList.Add(fi.FullName);
                }
            }
            return fList;
        }

        /// <summary>
        /// Translates one file whose records are read in place. It re-validates the header and
        /// reads the record table. For each record it loads or prepares the manifest, parses the
        /// blocks, and appends meta blocks when none were stored. The reply reflects the last
        /// record's ParseResult, and exceptions are mapped to specific responses. The returned
        /// DataFileInfo is DataRecords as it stands, even after a failure.
        /// </summary>
        private Tuple<ServiceReply, DataFileInfo> TranslateFile(string fileName, bool propsOnly)
        {
            Tuple<ServiceReply, DataFileInfo> tuple = null;

            ServiceReply reply = new ServiceReply();
            ParseResult opResult = ParseResult.NoResult;

            bool bIsTruncated = false;

            // Cleared so records of the previous file in TranslateFileComplete's list do not carry
            // over.
            DataRecords = new DataFileInfo();

            try
            {
                using (FileStream fs = new FileStream(fileName, FileMode.Open, FileAccess.ReadWrite, FileShare.Read))
                {

                    // When the header does not match, no branch below runs and the reply keeps
                    // whatever ServiceReply's parameterless constructor set.
                    if (ValidateFileHeader(fs))
                    {
                        // Reads the count and the record table in one step. The return value says
                        // whether the table or the positions had to be clipped to the end of the
                        // file.
                        bIsTruncated = GetDataRecords(fs);
                        foreach (var rec in DataRecords.RecordList)
                        {
                            // Item2 true means no valid manifest was found in the file, so a new
                            // one is being built. Only in that case is the sidecar .meta file read
                            // and, after parsing, the meta blocks appended.
                            var tuple1 = GetManifestBlock(fs, rec);
                            rec.SlmRec.MetaRec.ManifestBlock = tuple1.Item1;
                            if (tuple1.Item2)
                            {
                                // We only need to read the old meta (.meta) file if the ldbin file itself does not have an embdded general info block.
                                GeneralInfo generalInfo = ReadMetaData(rec.SlmRec, fileName, true);
                                if (generalInfo != null)
                                {
                                    rec.SlmRec.MetaRec.GeneralBlock = new MetaData.GeneralMetaBlock() { GeneralInfo = generalInfo };
                                }
                            }

                            // opResult is overwritten for each record, so the reply below reflects
                            // only the last one parsed. A BadFileHeader stops the loop and matches
                            // none of the branches below, and an empty record list leaves
                            // NoResult; in both cases the reply is not filled in.
                            opResult = ParseRecord(fs, rec, propsOnly);
                            if (ParseResult.BadFileHeader == opResult)
                            {
                                break;
                            }

                            if (tuple1.Item2)
                            {
                                // AppendMetaBlocks is handed the open stream, which this method
                                // opened with write access.
                                rec.SlmRec.MetaRec.AppendMetaBlocks(fs);
                            }

                            // Cleared after parsing and any appended meta blocks, so the record
                            // starts out unmodified for whatever edits it later.
                            rec.SlmRec.MetaRec.IsModified = false;
                        }

                        // Truncation is reported only when parsing itself succeeded; a truncated
                        // file with parse errors reports ParseError.
                        if (ParseResult.Success == opResult)
                        {
                            reply.Response = ServiceResponse.Success;
                            reply.Message = string.Format("Translate file: [{0}]: Success.", fileName);

                            if (bIsTruncated)
                            {
                                reply.Response = ServiceResponse.Truncated;
                                reply.Message = string.Format("Translate file: [{0}]: Success but file is truncated.", fileName);
                            }
                        }
                        else if (ParseResult.ParseError == opResult)
                        {
                            reply.Response = ServiceResponse.ParseError;
                            reply.Message = string.Format("Translate file: [{0}]: Success with parse errors.", fileName);
                        }
                        else if (ParseResult.CriticalError == opResult)
                        {
                            reply.Response = ServiceResponse.InvalidData;
                            reply.Message = string.Format("Translate file: [{0}]: Fail - error(s) in critical section(s).", fileName);
                        }
                    }
                }
            }
            catch (OutOfMemoryException)
            {
                reply.Response = ServiceResponse.OutOfMemoryException;
                reply.Message = "Translate file: [" + fileName + "]: Fail - 'Out of Memory' exception.";
            }
            catch (LDRecordSizeException lrs)
            {
                reply.Response = ServiceResponse.BadLdBin;
                reply.Message = "Translate file: [" + fileName + "]: Fail - " + lrs.Message + ".";
            }
            catch (LDObsoleteFirmwareException lof)
            {
                // ParseRecord throws this when the data file header's version is below 2.2 and its
                // IDtag is not the exempt value; the remaining records of the file are not parsed.
                reply.Response = ServiceResponse.ObsoleteFirmware;
                reply.Message = "Translate file: [" + fileName + "]: Fail - " + lof.Message + ".";
            }
            catch (Exception ex)
            {
                // Any other failure, for example int.Parse of a serial number that is not a plain
                // integer, is reported as invalid data together with its message.
                reply.Response = ServiceResponse.InvalidData;
                reply.Message = "Translate file: [" + fileName + "]: Fail - Unknown exception." + Environment.NewLine + "Exception message: " + ex.Message + ".";
            }
            finally
            {
                // Runs after every path, including exceptions, so the caller always gets a reply
                // plus whatever records were parsed before the failure.
                tuple = new Tuple<ServiceReply, DataFileInfo>(reply, DataRecords);
            }

            return tuple;
        }

        /// <summary>
        /// Looks for a manifest stored at the end of the file. The last eight bytes hold a marker
        /// and then an offset measured from the end. When the marker matches, the stream moves to
        /// that offset, and the block there must pass ValidateManifestHeader before its JSON body
        /// is deserialized. Item2 is true when no stored manifest was used, which tells
        /// TranslateFile to build one. Any exception is swallowed, and the values reached so far
        /// are returned.
        /// </summary>
        private Tuple<ManifestMetaBlock, bool> GetManifestBlock(FileStream fs, RecordInfo rec)
        {
            ManifestMetaBlock mmb = new ManifestMetaBlock();
            bool bCreateManifest = true;
            try
            {
                BlockHeader_t bh = new BlockHeader_t();
                int nHdrSiz = Marshal.SizeOf(bh);
                byte[] data = new byte[IntSize];

                fs.Seek(_manifestTokenOffset, SeekOrigin.End);
                fs.Read(data, 0, IntSize);
                int nMarker = BitConverter.ToInt32(data, 0);
                if (MetaRecord.ManifestMarker == nMarker)
                {
                    fs.Read(data, 0, IntSize);
                    int nManifestOffset = BitConverter.ToInt32(data, 0);
                    // The offset is applied from the end, so a stored value of -500 puts the
                    // manifest's header 500 bytes before the end of the file.
                    fs.Seek(nManifestOffset, SeekOrigin.End);

                    if (ValidateManifestHeader(fs, ref bh, nHdrSiz))
                    {
                        // bh.length covers the header and the body, so the body is the rest: a
                        // length of 700 with a header of H bytes leaves 700 minus H bytes of JSON
                        // text.
                        int nBytesRead = (int)bh.length - nHdrSiz;
                        data = new byte[nBytesRead];
                        fs.Read(data, 0, nBytesRead);
                        string jsonStr = LDConvert.ByteArrayToString(data);

                        mmb = JsonConvert.DeserializeObject<ManifestMetaBlock>(jsonStr);
                        bCreateManifest = false;
                    }
                }

                // Both positions are set to the record's end whether the manifest was read or is
                // new, replacing any values stored in the JSON.
                mmb.EndOfMeterDataPos = rec.EndPos;
                mmb.NextMetaBlockPos = rec.EndPos;
            }
            catch (Exception)
            {
            }
            return new Tuple<ManifestMetaBlock, bool>(mmb, bCreateManifest);
        }


        /// <summary>
        /// Accepts only a header that passes every ReadBlockHeader check with ManifestBlock as the
        /// last tag, which allows only the manifest tag, and whose this_prev field repeats the
        /// trailer's marker.
        /// </summary>
        private bool ValidateManifestHeader(FileStream fs, ref BlockHeader_t bh, int siz)
        {
            bool bRet = ReadBlockHeader(fs, ref bh, siz, BlockTag.ManifestBlock_Tag);
            bRet = bRet ? MetaRecord.ManifestMarker == bh.this_prev : bRet;
            return bRet;
        }

        /// <summary>
        /// Reads one int at the current position. It holds the record count only when the stream
        /// sits just after the 12-byte file header, as ValidateFileHeader leaves it.
        /// </summary>
        private int GetDataRecordCount(FileStream fs)
        {
            byte[] data = new byte[IntSize];
            fs.Read(data, 0, IntSize);
            int nRecCount = BitConverter.ToInt32(data, 0);
            return nRecCount;
        }

        private bool GetDataRecords(FileStream fs)
        {
            int nRecCount = GetDataRecordCount(fs);
            return GetDataRecords(fs, nRecCount);
        }

        /// <summary>
        /// Reads recCount record lengths, then gives each kept record consecutive StartPos and
        /// EndPos values after the table. Records with zero or negative length are dropped but
        /// still use up an index, so Index keeps its slot in the table. A length that would run
        /// past ActualEndPos is clipped: in a 1000-byte file with lengths 600 and 500, the second
        /// becomes 1000 minus 600 minus 24 = 376, data starts at 24, and the records span 24 to 624
        /// and 624 to 1000. Returns true when anything was clipped.
        /// </summary>
        private bool GetDataRecords(FileStream fs, int recCount)
        {
            byte[] data = new byte[IntSize];

            long nDataLength = 0;
            bool bTruncatedRecord = false;
            // Stops early once the table position plus the lengths kept so far reaches the end of
            // the file, so table entries after that are not read.
            for (int idx = 0; (idx < recCount) && ((fs.Position + nDataLength) < ActualEndPos); idx++)
            {
                RecordInfo recInfo = new RecordInfo();
                recInfo.Index = idx;
                fs.Read(data, 0, IntSize);
                recInfo.Length = BitConverter.ToInt32(data, 0);

                if (recInfo.Length > 0)
                {
                    // fs.Position here is still inside the table, so the check estimates where
                    // this record would end from the current table position plus the data lengths
                    // gathered so far.
                    if ((fs.Position + nDataLength + recInfo.Length) > ActualEndPos)
                    {
                        recInfo.Length = (int)(ActualEndPos - nDataLength - fs.Position);
                        bTruncatedRecord = true;
                    }
                    DataRecords.RecordList.Add(recInfo);
                    nDataLength += recInfo.Length;
                    MaxRecordLength = (recInfo.Length > MaxRecordLength ? recInfo.Length : MaxRecordLength);
                }
            }

            // The record data is taken to start right after the last length read.
            DataRecords.DataStart = fs.Position;

            foreach (var rec in DataRecords.RecordList)
            {
                rec.StartPos = fs.Position;

                // A record reaching past the end is ended at ActualEndPos and the loop stops
                // there, so any later records get no positions.
                if ((rec.StartPos + rec.Length) <= ActualEndPos)
                {
                    fs.Position += rec.Length;
                    rec.EndPos = fs.Position;
                }
                else
                {
                    fs.Position = ActualEndPos;
                    rec.EndPos = fs.Position;
                    bTruncatedRecord = true;
                    break;
                }
            }

            return bTruncatedRecord;
        }

        /// <summary>
        /// Rewinds, reads three ints and compares them with fixed values. It also sets ActualEndPos
        /// to the stream length for the reads that follow, and leaves the stream 12 bytes in, at
        /// the record count. A file shorter than 12 bytes leaves zeros in the unread part of the
        /// buffer, which fail the comparison, so the file is rejected without throwing.
        /// </summary>
        private bool ValidateFileHeader(FileStream fs)
        {
            bool bRet = true;

            ActualEndPos = fs.Length;

            fs.Seek(0, SeekOrigin.Begin);
            byte[] data = new byte[IntSize * 3];
            int nBytesRead = fs.Read(data, 0, data.Length);

            int nOffset = 0;
            int token = BitConverter.ToInt32(data, nOffset);
            nOffset += IntSize;
            int idVal = BitConverter.ToInt32(data, nOffset);
            nOffset += IntSize;
            int verVal = BitConverter.ToInt32(data, nOffset);
            nOffset += IntSize;

            if ((token != 19524) ||
                (idVal != 4344142) ||
                (verVal != 1))
            {
                bRet = false;
            }

            return bRet;
        }


        /// <summary>
        /// Reads a sidecar JSON file with the same base name and a .meta extension. It copies
        /// model, serial number, firmware version and four text fields into rec, and returns those
        /// four text fields as a GeneralInfo. A missing file returns null. A failure while parsing
        /// is swallowed: fields already copied stay, and null is returned. When deleteMetaFile is
        /// set the sidecar is removed after reading; a failed delete is ignored and the result is
        /// still returned.
        /// </summary>
        private GeneralInfo ReadMetaData(SlmRecord rec, string filename, bool deleteMetaFile = false)
        {
            GeneralInfo genInfo = null;

            string metaFilename = Path.Combine(Path.GetDirectoryName(filename), Path.GetFileNameWithoutExtension(filename) + ".meta");
            try
            {
                if (File.Exists(metaFilename))
                {
                    JObject o = JObject.Parse(File.ReadAllText(metaFilename));
                    rec.Model = (string)o?["Model"];
                    rec.SerialNumber = (int)o?["SerialNumber"];

                    float fwVer = 0.0f;
                    // Parsed with the current culture; a value that does not parse leaves
                    // rec.FWVersion unchanged.
                    if (float.TryParse((string)o?["FirmwareVersion"], out fwVer))
                    {
                        rec.FWVersion = fwVer;
                    }

                    rec.User = (string)o?["User"];
                    rec.Location = (string)o?["Location"];
                    rec.JobDescription = (string)o?["JobDescription"];
                    rec.Note = (string)o?["Note"];

                    genInfo = new GeneralInfo()
                    {
                        User = rec.User,
                        Location = rec.Location,
                        JobDescription = rec.JobDescription,
                        Note = rec.Note
                    };

                    if (deleteMetaFile)
                    {
                        try
                        {
                            File.Delete(metaFilename);
                        }
                        catch (Exception)
                        {

                        }
                    }
                }
            }
            catch (Exception)
            {

            }

            return genInfo;
        }

        /// <summary>
        /// Resets the per-record state, meaning the key-block flags and the list of hint lines,
        /// before parsing, so nothing from the previous record leaks into this one.
        /// </summary>
        private ParseResult ParseRecord(FileStream fs, RecordInfo rec, bool propsOnly)
        {
            PropsOnly = propsOnly;
            GotMeasProps = false;
            GotUserProps = false;
            GotSysProps = false;
            GotOverallProps = false;
            GotSessionLog = false;
            GotEventTriggerProps = false;
            blkHdrFailureMsgList.Clear();

            return ParseRecord(fs, rec);
        }

        /// <summary>
        /// Decodes one record. It reads the data file header, checks firmware and copies identity
        /// fields, then walks blocks until the end of the meter data or until told to stop. Each
        /// valid header's tag selects a ProcessBlock method, the block is logged in the manifest,
        /// and the stream is set to the block's end. An invalid header starts a byte-by-byte search
        /// for the next valid one and builds a hint about sections that may be missing. Hints are
        /// appended to rec.SlmRec.Note.
        /// </summary>
        private ParseResult ParseRecord(FileStream fs, RecordInfo rec)
        {
            ParseResult parseResult = ParseResult.NoResult;

            DataFileHeader_t dfh = new DataFileHeader_t();
            BlockHeader_t bh = new BlockHeader_t();
            BlockInfo bi = new BlockInfo();
            AudioBlockInfo abi = new AudioBlockInfo();

            string sParseErrs = string.Empty;

            bool bAudioBlockFirstRecord = false;
            
            // Maps each expected tag to its place in the file and a section name. It is filled
            // once the setup blocks are read and is used to word the missing-data hints.
            Dictionary<BlockTag, Tuple<int, string>> TagOrderDict = new Dictionary<BlockTag, Tuple<int, string>>();

            fs.Position = rec.StartPos;
            if (!ReadDataFileHeader(fs, rec.StartPos, ref dfh))
            {
                return ParseResult.BadFileHeader;
            }

            // Builds a number from the version text: the first run of digits, a point, then all
            // later digit runs joined. "3.1.2" becomes 3.12 and "2.103" stays 2.103; text starting
            // with a non-digit, such as "V2.1", gives an empty first piece and so 0.21.
            string[] parsedVersionNbrs = Regex.Split(dfh.version, @"[^\d]");
            
            StringBuilder sBuilder = new StringBuilder();
            bool bFirst = true;
            foreach (var s in parsedVersionNbrs)
            {
                sBuilder.Append(s);
                if (bFirst)
                {
                    bFirst = false;
                    sBuilder.Append(".");
                }
            }

            float dParsed = 0;
            // Invariant culture, so the point is read as the decimal separator on every system;
            // text that does not parse leaves 0.
            float.TryParse(sBuilder.ToString(), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out dParsed);

            // Only headers whose IDtag differs from this value are version-checked; for those, any
            // version below 2.2 ends translation of the file.
            if ((dfh.IDtag != 0x38333143) && (dParsed < 2.2))
            {
                throw new LDObsoleteFirmwareException("Firmware is obsolete. Unable to translate.");
            }

            rec.SlmRec.FWVersion = dParsed;
            rec.SlmRec.FirmwareRev = dfh.version;
            // int.Parse throws on a serial that is not a plain integer, and TranslateFile reports
            // that as invalid data. The string form is zero-padded to seven digits: 1234 gives
            // 0001234.
            rec.SlmRec.SerialNumberStr = string.Format("{0:0000000}", int.Parse(dfh.serialnum));
            rec.SlmRec.SerialNumber = int.Parse(dfh.serialnum);
            
            rec.SlmRec.StartTime = dfh.began;
            rec.SlmRec.EndTime = dfh.ended;
            rec.SlmRec.RunTime = dfh.runtime;
            rec.SlmRec.DataFileName = dfh.name;
            rec.SlmRec.Model = dfh.model;
            rec.SlmRec.PurOptions = dfh.options;

            rec.SlmRec.MeterType = GetMeterType(dfh.model);

            bool bContinue = true;
            long lCurrPos = fs.Position;
            long lSummaryBufferEndPos = 0;
            long lEventRecordOffset = 0;
            int nHdrSiz = Marshal.SizeOf(bh);
            BlockTag failedTag = default(BlockTag);

            bi.lastType = default(BlockTag);
            bi.type = default(BlockTag);
            bi.len = 0;
            bi.dataLen = 0;
            bi.numRecords = 0;
            bi.ver = 0;
            bi.start = 0;
            bi.dataStart = 0;
            bi.boundary = 0;

            // Each audio block could have a different audio 'token' to indicate the format of the audio stored in the block
            abi.firstRec = true;
            abi.audioRecord = 0;

            // The walk may continue past the record's end into blocks appended after the meter
            // data, but stops before the eight-byte trailer. With a record ending at 9000 in a
            // 12000-byte file the walk runs to 11992; when the record reaches the file's end, it
            // runs to the record end.
            long lEOMDataPos = Math.Max(rec.EndPos, fs.Length + _manifestTokenOffset);
            while ((lCurrPos < lEOMDataPos) && bContinue)
            {
                // Reads a header at the current position with no previous tag, so any tag in range
                // is accepted; the stream always advances by the header size, valid or not.
                if (ReadBlockHeader(fs, ref bh, nHdrSiz))
                {
                    bi.dataStart = fs.Position;
                    bi.start = bi.dataStart - nHdrSiz;

                    bi.lastType = bi.type;
                    bi.type = (BlockTag)bh.tag;
                    bi.len = (int)bh.length;
                    bi.dataLen = bi.len - nHdrSiz;
                    bi.numRecords = (int)bh.records;
                    bi.ver = (int)bh.ver;

                    // Capped at the record end: a block at 8900 with length 300, in a record
                    // ending at 9000, gets a boundary of 9000, not 9200.
                    bi.boundary = (bi.start + bi.len) <= rec.EndPos ? (bi.start + bi.len) : rec.EndPos;

                    // A header whose length is no larger than the header itself has no payload.
                    // The stream is already past it, so nothing is decoded.
                    if (bi.len > nHdrSiz)
                    {
                        // Tags not listed here are not decoded, and the seek after the switch
                        // moves past their payload. Each handled case also logs the block in the
                        // manifest.
                        switch (bi.type)
                        {
                            case BlockTag.SystemSettings_Tag:
                                ProcessBlockSystem(fs, rec, bi);
                                GotSysProps = true;
                                AddManifestMetaBlock(fs, rec, bi);
                                break;

                            case BlockTag.UserPreferences_Tag:
                                ProcessBlockPreference(fs, rec, bi);
                                GotUserProps = true;
                                AddManifestMetaBlock(fs, rec, bi);
                                break;

                            case BlockTag.MeasControls_Tag:
                                ProcessBlockControls(fs, rec, bi);
                                GotMeasProps = true;
                                AddManifestMetaBlock(fs, rec, bi);
                                break;

                            case BlockTag.CalToneData_Tag:
                                ProcessBlockCal(fs, rec, bi);
                                AddManifestMetaBlock(fs, rec, bi);
                                break;

                            case BlockTag.OverallData_Tag:
                                ProcessBlockOverall(fs, rec, bi);
                                GotOverallProps = true;
                                AddManifestMetaBlock(fs, rec, bi);
                                break;

                            case BlockTag.DoseInfoData_Tag:                     // TWA_Tag
                                ProcessBlockDose(fs, rec, bi);
                                AddManifestMetaBlock(fs, rec, bi);
                                break;

                            case BlockTag.LnTableData_Tag:
                                ProcessBlockLnTable(fs, rec, bi);
                                AddManifestMetaBlock(fs, rec, bi);
                                break;

                            case BlockTag.SessionData_Tag:
                                ProcessBlockSession(fs, rec, bi);
                                GotSessionLog = true;
                                AddManifestMetaBlock(fs, rec, bi);
                                break;

                            case BlockTag.VoiceData_Tag:
                                ProcessBlockVoice(fs, rec, bi);
                                AddManifestMetaBlock(fs, rec, bi);
                                break;

                            case BlockTag.AudioData_Tag:
                                // Marked valid before each audio block; ProcessBlockAudio clears
                                // it when this block's format clashes with earlier audio blocks of
                                // the record.
                                abi.valid = true;
                                ProcessBlockAudio(fs, rec, bi, ref abi);
                                abi.audioRecord++;
                                AddManifestMetaBlock(fs, rec, bi);
                                break;

                            case BlockTag.EventData_Tag:
                                ProcessBlockEvents(fs, rec, bi);
                                AddManifestMetaBlock(fs, rec, bi);
                                break;

                            case BlockTag.TimeHistoryBlock_Tag:
                                ProcessBlockTimeHistory(fs, rec, bi);
                                AddManifestMetaBlock(fs, rec, bi);
                                break;

                            case BlockTag.ObByTimeBlock_Tag:
                            case BlockTag.StatisticsHistory_Tag:
                                ProcessBlockIntervals(fs, rec, bi);
                                AddManifestMetaBlock(fs, rec, bi);
                                break;

                            case BlockTag.EventRecordBlock_Tag:
                                ProcessBlockEventRecord(fs, rec, bi);
                                AddManifestMetaBlock(fs, rec, bi);
                                break;

                            case BlockTag.EventTimeHistory_Tag:
                                // The offset passed in is the running total of the lengths of
                                // earlier event time-history blocks: the first block gets 0, and a
                                // second one after a 400-byte block gets 400.
                                ProcessBlockEventTimeHistory(fs, rec, bi, lEventRecordOffset);
                                lEventRecordOffset += bi.len;
                                AddManifestMetaBlock(fs, rec, bi);
                                break;

                            case BlockTag.OverLoadData_Tag:
                                ProcessBlockOverload(fs, rec, bi);
                                AddManifestMetaBlock(fs, rec, bi);
                                break;

                            case BlockTag.DailyNoise_Tag:
                                ProcessBlockDailyNoise(fs, rec, bi);
                                AddManifestMetaBlock(fs, rec, bi);
                                break;

                            case BlockTag.GPS_Tag:
                                ProcessBlockGPS(fs, rec, bi);
                                AddManifestMetaBlock(fs, rec, bi);
                                break;

                            case BlockTag.SpectrumLevel_Tag:
                                ProcessBlockSpectralLn(fs, rec, bi);
                                AddManifestMetaBlock(fs, rec, bi);
                                break;

                            case BlockTag.NoiseFloorDetect_Tag:
                                ProcessBlockNoiseFloor(fs, rec, bi);
                                AddManifestMetaBlock(fs, rec, bi);
                                break;

                            case BlockTag.SV104Data_Tag:
                                ProcessBlockWeather(fs, rec, bi);
                                AddManifestMetaBlock(fs, rec, bi);
                                break;

                            case BlockTag.CalHistory_Tag:
                                ProcessBlockCalHistory(fs, rec, bi);
                                AddManifestMetaBlock(fs, rec, bi);
                                break;

                            case BlockTag.CalCheckHistory_Tag:
                                ProcessBlockCalCheckHistory(fs, rec, bi);
                                AddManifestMetaBlock(fs, rec, bi);
                                break;

                            case BlockTag.EnvProObInfo_Tag:
                                ProcessBlockEnvPreampInfo(fs, rec, bi);
                                AddManifestMetaBlock(fs, rec, bi);
                                break;

                            case BlockTag.EnvProObData_Tag:
                                ProcessBlockEnvPreampData(fs, rec, bi);
                                AddManifestMetaBlock(fs, rec, bi);
                                break;

                            case BlockTag.Rt60_AverageT2_Tag:
                                ProcessBlockRaT2(fs, rec, bi);
                                AddManifestMetaBlock(fs, rec, bi);
                                break;

                            case BlockTag.Rt60_RecordT2_Tag:
                                ProcessBlockRaRt60Record(fs, rec, bi);
                                AddManifestMetaBlock(fs, rec, bi);
                                break;

                            case BlockTag.Rt60_ABtSpectraLevel_Tag:
                                ProcessBlockRaAbtsLevel(fs, rec, bi);
                                AddManifestMetaBlock(fs, rec, bi);
                                break;

                            case BlockTag.FftOverallData_Tag:
                                ProcessBlockFftOverallData(fs, rec, bi);
                                AddManifestMetaBlock(fs, rec, bi);
                                break;

                            case BlockTag.FftMeasurementHistoryData_Tag:
                                ProcessBlockFftMeasurementHistoryData(fs, rec, bi);
                                AddManifestMetaBlock(fs, rec, bi);
                                break;

                            case BlockTag.SystemMetricsData_Tag:
                                ProcessBlockSystemMetricsData(fs, rec, bi);
                                AddManifestMetaBlock(fs, rec, bi);
                                break;

                            case BlockTag.EventTriggerConfigData_Tag:
                                ProcessBlockEventTriggers(fs, rec, bi);
                                GotEventTriggerProps = true;
                                AddManifestMetaBlock(fs, rec, bi);
                                break;

                            case BlockTag.PtbInfoData_Tag:
                                ProcessBlockPTBInfo(fs, rec, bi);
                                AddManifestMetaBlock(fs, rec, bi);
                                break;

                            case BlockTag.GeneralMetaBlock_Tag:
                            case BlockTag.EditBandsMetaBlock_Tag:
                            case BlockTag.ChartMetaBlock_Tag:
                            case BlockTag.SoundRecordsMetaBlock_Tag:
                                ProcessMetaBlock(fs, rec, bi);
                                AddManifestMetaBlock(fs, rec, bi);
                                break;
                        }

                        // A refused audio block is not skipped by its length. The search starts
                        // one byte after this block's header start and looks for the next header
                        // that may follow the tag seen before the audio block. When one is found,
                        // the stream backs up by one header so the loop reads it normally.
                        if (((BlockTag.AudioData_Tag == bi.type) && !abi.valid))
                        {
                            if (FindNextValidBlockHeader(fs, rec.EndPos, ref bh, bi.lastType, out _))
                            {
                                fs.Seek(-nHdrSiz, SeekOrigin.Current);
                            }
                            lCurrPos = fs.Position;
                            continue;
                        }

                        // The stream is set to the block's end however much the decoder read. For
                        // a block starting at 1000 with length 256, a decoder that stopped at 1200
                        // is moved on to 1256, and one that read past 1256 is moved back.
                        lSummaryBufferEndPos = lCurrPos + bi.len;
                        if (lSummaryBufferEndPos != fs.Position)
                        {
                            fs.Seek(lSummaryBufferEndPos, SeekOrigin.Begin);
                        }

                        lCurrPos = fs.Position;
                    }
                    else
                    {
                        lCurrPos = fs.Position;
                    }

                    // The tag order depends on settings found in the system, user and measurement
                    // blocks, so the table is built once all three are in. Before that the table
                    // is empty, and a failure yields at most the general sentence.
                    if (GotMeasProps && GotSysProps && GotUserProps && !bAudioBlockFirstRecord)
                    {
                        InitializeTagOrderDictionary(TagOrderDict, rec.SlmRec, dfh);
                        bAudioBlockFirstRecord = true;
                    }

                    // A previous header failure is reported once a valid header follows. The
                    // report uses the tag seen before the failure and the tag now read, and marks
                    // the record as having parse errors.
                    if (failedTag != default(BlockTag))
                    {
                        sParseErrs = AnalyzeBlockHeaderFailure(TagOrderDict, failedTag, sParseErrs, bi.type);
                        failedTag = default(BlockTag);
                        parseResult = !string.IsNullOrEmpty(sParseErrs) ? ParseResult.ParseError : parseResult;
                    }
                }
                else
                {
                    // Remembers the last good tag as the place where data went missing, then scans
                    // forward, up to the record end, for a header that may follow it.
                    failedTag = bi.lastType;

                    if (FindNextValidBlockHeader(fs, rec.EndPos, ref bh, bi.lastType, out _))
                    {
                        fs.Seek(-nHdrSiz, SeekOrigin.Current);
                        lCurrPos = fs.Position;
                    }
                    else if ((bi.lastType == BlockTag.AudioData_Tag) ||
                             (bi.lastType == BlockTag.VoiceData_Tag))
                    {
                        // After audio or voice data, a failed scan is not treated as an error; the
                        // walk goes on from where the scan stopped.
                        lCurrPos = fs.Position;
                    }
                    else
                    {
                        // No valid header remains, so the walk ends and the hint is built with no
                        // following tag.
                        bContinue = false;
                        sParseErrs = AnalyzeBlockHeaderFailure(TagOrderDict, failedTag, sParseErrs);
                        parseResult = !string.IsNullOrEmpty(sParseErrs) ? ParseResult.ParseError : parseResult;
                    }
                }

                // In props-only mode the walk ends once these four blocks are decoded, so later
                // data blocks are never read.
                if (PropsOnly && GotMeasProps && GotUserProps && GotSysProps && GotEventTriggerProps)
                {
                    bContinue = false;
                }
            }

            if (ParseResult.ParseError == parseResult)
            {
                // If there were no serious errors then let this continue on "in spite of parse erros"
                // If there were serious errors then lower the boom
                if (!GotUserProps || !GotSysProps || !GotOverallProps || !GotSessionLog)
                {
                    parseResult = ParseResult.CriticalError;
                }
                // Count shortfalls are only looked for once a header failure has already been
                // seen.
                string sMsg = CheckOtherParseErrorConditions(rec.SlmRec, dfh);
                sParseErrs += sMsg;
            }
            else
            {
                // Any result other than ParseError, including NoResult, becomes Success, so a
                // record with no header failures counts as a success even if key blocks were
                // absent.
                parseResult = ParseResult.Success;
            }

            // Hints go into the note, after a blank line when the note already holds text, for
            // example text read from a general meta block.
            if (!string.IsNullOrEmpty(sParseErrs))
            {
                if (string.IsNullOrEmpty(rec.SlmRec.Note))
                {
                    rec.SlmRec.Note = sParseErrs;
                }
                else
                {
                    rec.SlmRec.Note += Environment.NewLine + Environment.NewLine + sParseErrs;
                }

            }

            return parseResult;
        }

        /// <summary>
        /// Slides a header-sized window forward one byte at a time: each step backs up one byte
        /// less than a header and reads a full header. From a position P just after a rejected
        /// header that started at P−H, the tries start at P−H+1, P−H+2 and so on. It stops at the
        /// first header that ReadBlockHeader accepts for lastTag, leaving the stream just after it,
        /// or once the position reaches endPos. currPos returns the final position.
        /// </summary>
        private bool FindNextValidBlockHeader(FileStream fs, long endPos, ref BlockHeader_t bh, BlockTag lastTag, out long currPos)
        {
            bool bRes = false;
            int nHdrSiz = Marshal.SizeOf(bh);
            currPos = fs.Position;
            while ((currPos < endPos) && !bRes)
            {
                fs.Seek(1 - nHdrSiz, SeekOrigin.Current);
                bRes = ReadBlockHeader(fs, ref bh, nHdrSiz, lastTag);
                currPos = fs.Position;
            }
            return bRes;
        }

        /// <summary>
        /// Turns a header failure into a sentence naming the sections that may be missing, using
        /// the order numbers and names in dict. prevHdr is the last good tag before the failure.
        /// Unless prevHdr is the last entry and no next tag was passed, the next section is taken
        /// as the entry ordered right after prevHdr. A failure after the chart meta block returns
        /// an empty string, dropping earlier hints. A lookup of a tag not in dict throws, and the
        /// catch returns the message as far as it got.
        /// </summary>
        private string AnalyzeBlockHeaderFailure(Dictionary<BlockTag, Tuple<int, string>> dict, BlockTag prevHdr, string msg, BlockTag nextHdr = default(BlockTag))
        {
            string sTmpMsg = string.Empty;
            try
            {
                if (BlockTag.ChartMetaBlock_Tag != prevHdr)
                {
                    // The general sentence opens the message the first time; later hints are added
                    // after it.
                    msg = string.IsNullOrEmpty(msg) ? "The downloaded file contained one or more bad blocks of data." : msg;

                    if ((nextHdr == default(BlockTag)) && (dict[prevHdr].Item1 == dict.Count))
                    {
                        nextHdr = prevHdr;
                    }
                    else
                    {
                        // Finds the entry whose order is one more than prevHdr's; when there is
                        // none, FirstOrDefault yields the default tag.
                        nextHdr = dict.FirstOrDefault(x => x.Value.Item1 == (dict[prevHdr].Item1 + 1)).Key;
                    }

                    if (nextHdr == default(BlockTag))
                    {
                        // When the failed section is the session log, the default tag's entry is
                        // compared by name with the voice and audio entries to word a session-log
                        // hint; any of these lookups that misses throws into the catch.
                        if (dict[prevHdr].Item2 == dict[BlockTag.SessionData_Tag].Item2)
                        {
                            if (dict[nextHdr].Item2 == dict[BlockTag.VoiceData_Tag].Item2 ||
                                dict[nextHdr].Item2 == dict[BlockTag.AudioData_Tag].Item2)
                            {
                                sTmpMsg = Environment.NewLine + string.Format("There may be missing {0} data in the Session Log tab.", dict[nextHdr].Item2);
                                msg = AppendIfUnique(msg, sTmpMsg);
                                return msg;
                            }
                        }

                        sTmpMsg = Environment.NewLine + string.Format("There may be missing data in the {0} section.", dict[prevHdr].Item2);
                        msg = AppendIfUnique(msg, sTmpMsg);
                    }
                    else if (prevHdr == nextHdr)
                    {
                        sTmpMsg = Environment.NewLine + string.Format("There may be missing data in the {0} section.", dict[prevHdr].Item2);
                        msg = AppendIfUnique(msg, sTmpMsg);
                    }
                    else
                    {
                        var ndxPrev = dict[prevHdr].Item1;
                        var ndxNext = dict[nextHdr].Item1;
                        // Adjacent sections are named as a pair; with a gap, every section
                        // strictly between them is listed, so orders 5 and 8 would list sections 6
                        // and 7.
                        if ((ndxNext - ndxPrev) == 1)
                        {
                            sTmpMsg = Environment.NewLine + string.Format("There may be missing data in the {0} or {1} sections.", dict[prevHdr].Item2, dict[nextHdr].Item2);
                            msg = AppendIfUnique(msg, sTmpMsg);
                        }
                        else
                        {
                            sTmpMsg = Environment.NewLine + "There may be missing data in the ";
                            for (var idx = ndxPrev + 1; idx < ndxNext; ++idx)
                            {
                                var tagKey = dict.FirstOrDefault(x => x.Value.Item1 == idx).Key;
                                sTmpMsg += string.Format("{0}, ", dict[tagKey].Item2);
                            }

                            // Removes the trailing comma and space left by the loop before closing
                            // the sentence.
                            sTmpMsg = sTmpMsg.TrimEnd(new char[] { ',', ' ' });
                            sTmpMsg += " sections.";
                            msg = AppendIfUnique(msg, sTmpMsg);
                        }
                    }
                }
                else
                {
                    msg = string.Empty;
                }
            }
            catch (Exception)
            {
            }

            return msg;
        }

        /// <summary>
        /// Adds tmpMsg only if the same text, ignoring case, was not already added for this record,
        /// so repeated failures in one section give one hint.
        /// </summary>
        private string AppendIfUnique(string msg, string tmpMsg)
        {
            if (!blkHdrFailureMsgList.Exists(x => string.Equals(x, tmpMsg, StringComparison.OrdinalIgnoreCase)))
            {
                blkHdrFailureMsgList.Add(tmpMsg);
                msg += tmpMsg;
            }

            return msg;
        }

        /// <summary>
        /// Compares what was decoded with the counts in the data file header and adds a line for
        /// each shortfall. A header announcing 3 voice records when 2 were decoded adds the voice
        /// line. Counts above the header's are not reported.
        /// </summary>
        private string CheckOtherParseErrorConditions(SlmRecord rec, DataFileHeader_t dfh)
        {
            var sMsg = string.Empty;
            if (rec.SessionLog.VoiceData.Count < dfh.numvoice)
            {
                sMsg += Environment.NewLine + "Voice records may be missing.";
            }

            if (rec.SessionLog.AudioData.Count < dfh.numaudio)
            {
                sMsg += Environment.NewLine + "Audio records may be missing.";
            }

            if (rec.THMngr.NumTHRecords < dfh.numtimehist)
            {
                sMsg += Environment.NewLine + "Time Histories may be missing.";
            }

            if (rec.Events.Count < dfh.numexcd)
            {
                sMsg += Environment.NewLine + "Events may be missing.";
            }

            if (rec.MeasCounts < dfh.nummsmt)
            {
                sMsg += Environment.NewLine + "Measurements may be missing.";
            }

            return sMsg;
        }

        // NOTE:
        // This method should ONLY be called AFTER a successful read of the HARDWARE, USER, AND MEASUREMENT SETUP parameters!!!!
        // NOTE: nonsense input data may 'force' this method to crash!
        private void InitializeTagOrderDictionary(Dictionary<BlockTag, Tuple<int, string>> dict, SlmRecord rec, DataFileHeader_t dfh)
        {
            // Numbers the expected blocks from 1 in file order and gives each a section name for
            // messages. Optional blocks are listed only when the purchased options, the user's
            // option mask and the matching measurement enable all allow them, or, for voice and
            // audio, when the header announces some. Without the events option the session log
            // gets number 20; with it, 21. Dictionary.Add throws on a repeated tag, so this must
            // run once per dictionary, which ParseRecord's guard ensures.
            int nOrder = 1;

            // Each bit mask here is applied in the same way to the purchased options and to the
            // user option mask.
            bool isEventOption = (rec.PurOptions & 16u) > 0 &&
                            (rec.UserProperties.OptionsMask.data & 16u) > 0 &&
                            (rec.MeasProperties.ExceedanceHistoryEnable.data > 0);
            bool isTimeHistoryOption = (rec.PurOptions & 16416u) > 0 &&
                              (rec.UserProperties.OptionsMask.data & 16416u) > 0 &&
                              (rec.MeasProperties.TimeHistoryEnable.data > 0);
            bool isMeasHistoryOption = (rec.PurOptions & (uint)PurItems.Maximums) > 0 && (rec.UserProperties.OptionsMask.data & (uint)THistOptionsMask.SpectraHist) > 0 && rec.MeasProperties.MeasurementHistoryEnable.data > 0;
            bool isEventTimeHistoryOption = (rec.PurOptions & 16u) > 0 &&
                                (rec.UserProperties.OptionsMask.data & 16u) > 0 &&
                                (rec.MeasProperties.ExceedanceTimeHistoryEnable.data > 0);


            dict.Add(BlockTag.SystemSettings_Tag, new Tuple<int, string>(nOrder++, "Summary"));
            dict.Add(BlockTag.MeasControls_Tag, new Tuple<int, string>(nOrder++, "Summary"));
            dict.Add(BlockTag.UserPreferences_Tag, new Tuple<int, string>(nOrder++, "Summary"));
            dict.Add(BlockTag.CalToneData_Tag, new Tuple<int, string>(nOrder++, "Calibration"));
            dict.Add(BlockTag.OverallData_Tag, new Tuple<int, string>(nOrder++, "Summary"));
            dict.Add(BlockTag.OverLoadData_Tag, new Tuple<int, string>(nOrder++, "Summary"));
            dict.Add(BlockTag.GPS_Tag, new Tuple<int, string>(nOrder++, "GPS"));
            dict.Add(BlockTag.NoiseFloorDetect_Tag, new Tuple<int, string>(nOrder++, "Noise Floors"));
            dict.Add(BlockTag.CalHistory_Tag, new Tuple<int, string>(nOrder++, "Calibration History"));
            dict.Add(BlockTag.InternalData_Tag, new Tuple<int, string>(nOrder++, "Summary"));

            dict.Add(BlockTag.DoseInfoData_Tag, new Tuple<int, string>(nOrder++, "Dosimetry"));            // TWA_Tag
            dict.Add(BlockTag.LnTableData_Tag, new Tuple<int, string>(nOrder++, "LN Table"));

            if (isEventOption)
            {
                // EventData and EventRecordBlock share the Events name, and several blocks share
                // Summary, so hints name the section rather than the block.
                dict.Add(BlockTag.EventData_Tag, new Tuple<int, string>(nOrder++, "Events"));
            }

            dict.Add(BlockTag.ProfileData_Tag, new Tuple<int, string>(nOrder++, "Summary"));
            dict.Add(BlockTag.DailyNoise_Tag, new Tuple<int, string>(nOrder++, "Daily Noise"));
            dict.Add(BlockTag.SV104Data_Tag, new Tuple<int, string>(nOrder++, "Weather"));
            dict.Add(BlockTag.CalCheckHistory_Tag, new Tuple<int, string>(nOrder++, "Calibration Check"));
            dict.Add(BlockTag.EnvProObInfo_Tag, new Tuple<int, string>(nOrder++, "Preamplifier"));
            dict.Add(BlockTag.EnvProObData_Tag, new Tuple<int, string>(nOrder++, "SummaryPreamplifier"));

            dict.Add(BlockTag.SpectrumLevel_Tag, new Tuple<int, string>(nOrder++, "Spectral LN"));
            dict.Add(BlockTag.SessionData_Tag, new Tuple<int, string>(nOrder++, "Session Log"));

            if (dfh.numvoice > 0)
            {
                dict.Add(BlockTag.VoiceData_Tag, new Tuple<int, string>(nOrder++, "Voice Record"));
            }

            if (isTimeHistoryOption)
            {
                dict.Add(BlockTag.TimeHistoryBlock_Tag, new Tuple<int, string>(nOrder++, "Time History"));
            }

            if (isEventOption)
            {
                dict.Add(BlockTag.EventRecordBlock_Tag, new Tuple<int, string>(nOrder++, "Events"));
            }
            if (isMeasHistoryOption)
            {
                dict.Add(BlockTag.StatisticsHistory_Tag, new Tuple<int, string>(nOrder++, "Measurement History"));
            }
            if (isEventTimeHistoryOption)
            {
                dict.Add(BlockTag.EventTimeHistory_Tag, new Tuple<int, string>(nOrder++, "Events Time History"));
            }

            if (dfh.numaudio > 0)
            {
                dict.Add(BlockTag.AudioData_Tag, new Tuple<int, string>(nOrder++, "Sound Record"));
            }

            dict.Add(BlockTag.GeneralMetaBlock_Tag, new Tuple<int, string>(nOrder++, "General Information"));
            dict.Add(BlockTag.EditBandsMetaBlock_Tag, new Tuple<int, string>(nOrder++, "Edit Bands"));
            dict.Add(BlockTag.ChartMetaBlock_Tag, new Tuple<int, string>(nOrder++, "Chart Information"));
            dict.Add(BlockTag.SoundRecordsMetaBlock_Tag, new Tuple<int, string>(nOrder++, "Sound Records"));
        }

        /// <summary>
        /// The record begins with an int giving the header's size. At most the struct's marshaled
        /// size is read from the record start, and any extra header bytes are skipped so the stream
        /// ends at the first block. With a size of 600 and a 512-byte struct, 512 bytes are read
        /// and 88 skipped. A negative size, or a conversion that throws, returns false.
        /// </summary>
        private bool ReadDataFileHeader(FileStream fs, long startPos, ref DataFileHeader_t dfh)
        {
            bool bGoodHeader = false;

            // We must NEVER READ more bytes than actual size of struct - it could mess up the rest of the parse operations!!!!
            byte[] data = new byte[IntSize];
            fs.Position = startPos;
            fs.Read(data, 0, IntSize);

            int headerSize = BitConverter.ToInt32(data, 0);
            int readSize = Math.Min(headerSize, Marshal.SizeOf(dfh));
            if (readSize < 0)
            {
                return false;
            }

            data = new byte[readSize];

            fs.Position = startPos;
            fs.Read(data, 0, readSize);
            if (headerSize > readSize)          // Put the stream back to the proper place
            {
                fs.Seek(headerSize - readSize, SeekOrigin.Current);
            }

            try
            {
                dfh = LDConvert.ByteArrayToStruct<DataFileHeader_t>(data, 0);
                bGoodHeader = true;
            }
            catch (Exception)
            {
                bGoodHeader = false;
            }

            return bGoodHeader;
        }

        /// <summary>
        /// Always consumes bhSize bytes, valid or not, and FindNextValidBlockHeader's one-byte
        /// stepping relies on that. The header is accepted only if the tag, length, record count
        /// and version checks all pass; they are evaluated in that order and stop at the first
        /// failure.
        /// </summary>
        private bool ReadBlockHeader(FileStream fs, ref BlockHeader_t bh, int bhSize, BlockTag lastTag = default(BlockTag))
        {
            byte[] data = new byte[bhSize];
            fs.Read(data, 0, bhSize);
            bh = LDConvert.ByteArrayToStruct<BlockHeader_t>(data, 0);
            return ValidTag(((BlockTag)bh.tag), lastTag) && ValidLength(fs, bh) && ValidRecords(bh) && ValidVersion(bh.ver);
        }

        /// <summary>
        /// The previous tag narrows what may follow. After voice or audio, only voice or audio;
        /// after an event time history, only that or voice or audio; after the manifest, only the
        /// manifest. Otherwise any tag from 0 up to the manifest tag's value is allowed.
        /// </summary>
        private bool ValidTag(BlockTag tag, BlockTag lastTag)
        {

            bool bRes = false;
            switch (lastTag)
            {
                case BlockTag.VoiceData_Tag:
                case BlockTag.AudioData_Tag:
                    bRes = (BlockTag.AudioData_Tag == tag || BlockTag.VoiceData_Tag == tag);
                    break;

                case BlockTag.EventTimeHistory_Tag:
                    bRes = (BlockTag.EventTimeHistory_Tag == tag ||
                            BlockTag.AudioData_Tag == tag ||
                            BlockTag.VoiceData_Tag == tag);
                    break;

                case BlockTag.ManifestBlock_Tag:
                    bRes = (BlockTag.ManifestBlock_Tag == tag);
                    break;

                default:
                    bRes = ((int)tag >= 0 && (int)tag <= (int)BlockTag.ManifestBlock_Tag);
                    break;
            }

            return bRes;
        }

        /// <summary>
        /// Called with the stream just past the header, so position plus length minus header size
        /// is the block's end: a header at 100 with length 300 ends at 400, which must not pass the
        /// end of the file. The length, read as int, must be positive, and this_prev, read as int,
        /// must not be negative.
        /// </summary>
        private bool ValidLength(FileStream fs, BlockHeader_t bh)
        {
            int len = Marshal.SizeOf(bh);
            long lValid = fs.Position + bh.length - len;
            if ((int)bh.this_prev < 0)
            {
                return false;
            }

            return ((int)bh.length > 0) && (lValid <= fs.Length);
        }

        /// <summary>
        /// Requires at least one record, and fewer records than the block has bytes.
        /// </summary>
        private bool ValidRecords(BlockHeader_t bh)
        {
            bool bRet = (bh.records > 0 && bh.records < bh.length);
            return bRet;
        }

        /// <summary>
        /// The version must be from 1 up to one less than SlmConstants.MaxStructVersion.
        /// </summary>
        private bool ValidVersion(UInt32 ver)
        {
            bool bRet = ver > 0 && ver < SlmConstants.MaxStructVersion;
            return bRet;
        }

        /// <summary>
        /// Reads the settings struct from the payload, taking no more than the struct's marshaled
        /// size. Any larger payload is skipped past, so the stream ends at the block's end. With a
        /// 1200-byte payload and a 1000-byte struct, 1000 bytes are read and 200 skipped. The
        /// payload length is kept as SysPropsStructSize. Many of the single-struct blocks below
        /// read the same way.
        /// </summary>
        private void ProcessBlockSystem(FileStream fs, RecordInfo rec, BlockInfo bi)
        {
            SystemSettings_t system = new SystemSettings_t();
            int readSize = Math.Min(Marshal.SizeOf(system), bi.dataLen);
            byte[] data = new byte[readSize];
            fs.Read(data, 0, readSize);
            if (bi.dataLen > readSize)          // Put the stream back to the proper place
            {
                fs.Seek(bi.dataLen - readSize, SeekOrigin.Current);
            }

            system = LDConvert.ByteArrayToStruct<SystemSettings_t>(data, 0);
            rec.SlmRec.SysProperties = system;
            rec.SlmRec.SysPropsStructSize = bi.dataLen;
        }

        /// <summary>
        /// Reads the user preferences with the same read-then-skip rule, then copies display
        /// settings and the four full- and third-octave reference spectra, with their names, into
        /// the record. The loops require the record's spectrum arrays to hold at least the bin
        /// counts.
        /// </summary>
        private void ProcessBlockPreference(FileStream fs, RecordInfo rec, BlockInfo bi)
        {
            UserPreferences_t user = new UserPreferences_t();
            int readSize = Math.Min(Marshal.SizeOf(user), bi.dataLen);
            byte[] data = new byte[readSize];
            fs.Read(data, 0, readSize);
            if (bi.dataLen > readSize)          // Put the stream back to the proper place
            {
                fs.Seek(bi.dataLen - readSize, SeekOrigin.Current);
            }

            user = LDConvert.ByteArrayToStruct<UserPreferences_t>(data, 0);
            rec.SlmRec.UserProperties = user;
            rec.SlmRec.UserPropsStructSize = bi.dataLen;

            rec.SlmRec.DateFormat = user.DateFormat.data;
            rec.SlmRec.DecimalFormat = user.DecimalFormat.data;
            rec.SlmRec.Language = user.Language.data;
            rec.SlmRec.TaktMetricEnable = user.TaktMetricEnable.data;
            rec.SlmRec.GPSControl = user.GPSMode.data;
            rec.SlmRec.Units = (UnitConversion)user.Units.data;
            rec.SlmRec.RICorrection = (RandomCorrection)user.RICorrection.data;

            for (int idx = 0; idx < SlmConstants.FullOctaveBins; ++idx)
            {
                rec.SlmRec.FullOctaveReferenceSpectra1[idx] = user.FullOctaveReferenceSpectra1.data[idx];
                rec.SlmRec.FullOctaveReferenceSpectra2[idx] = user.FullOctaveReferenceSpectra2.data[idx];
                rec.SlmRec.FullOctaveReferenceSpectra3[idx] = user.FullOctaveReferenceSpectra3.data[idx];
                rec.SlmRec.FullOctaveReferenceSpectra4[idx] = user.FullOctaveReferenceSpectra4.data[idx];
            }

            for (int idx = 0; idx < SlmConstants.ThirdOctaveBins; ++idx)
            {
                rec.SlmRec.ThirdOctaveReferenceSpectra1[idx] = user.ThirdOctaveReferenceSpectra1.data[idx];
                rec.SlmRec.ThirdOctaveReferenceSpectra2[idx] = user.ThirdOctaveReferenceSpectra2.data[idx];
                rec.SlmRec.ThirdOctaveReferenceSpectra3[idx] = user.ThirdOctaveReferenceSpectra3.data[idx];
                rec.SlmRec.ThirdOctaveReferenceSpectra4[idx] = user.ThirdOctaveReferenceSpectra4.data[idx];
            }

            rec.SlmRec.FullOctaveReferenceSpectra1Name = user.FullOctaveReferenceSpectra1Name.data;
            rec.SlmRec.FullOctaveReferenceSpectra2Name = user.FullOctaveReferenceSpectra2Name.data;
            rec.SlmRec.FullOctaveReferenceSpectra3Name = user.FullOctaveReferenceSpectra3Name.data;
            rec.SlmRec.FullOctaveReferenceSpectra4Name = user.FullOctaveReferenceSpectra4Name.data;

            rec.SlmRec.ThirdOctaveReferenceSpectra1Name = user.ThirdOctaveReferenceSpectra1Name.data;
            rec.SlmRec.ThirdOctaveReferenceSpectra2Name = user.ThirdOctaveReferenceSpectra2Name.data;
            rec.SlmRec.ThirdOctaveReferenceSpectra3Name = user.ThirdOctaveReferenceSpectra3Name.data;
            rec.SlmRec.ThirdOctaveReferenceSpectra4Name = user.ThirdOctaveReferenceSpectra4Name.data;
        }

        /// <summary>
        /// The payload is the controls struct followed by the setup name; the last 16 bytes are
        /// kept out of the struct read. With a 2016-byte payload and a 1900-byte struct, 1900 bytes
        /// are read, 100 skipped, then the name. The struct's fields are then spread across the
        /// record: weightings, detector, dose channels, trigger levels, markers, time-history flags
        /// and spectra settings, plus, for known instrument modes, the RT60, FFT and heater
        /// settings.
        /// </summary>
        private void ProcessBlockControls(FileStream fs, RecordInfo rec, BlockInfo bi)
        {
            MeasControls_t controls = new MeasControls_t();
            int len = Marshal.SizeOf(controls);
            int blockLen = bi.dataLen - 16;             // bi.datalen includes the summary size header and padding bytes
            int readSize = Math.Min(len, blockLen);
            byte[] data = new byte[readSize];
            fs.Read(data, 0, readSize);
            
            if (blockLen > len)         // Put the stream back to the proper place
            {
                fs.Seek(blockLen - len, SeekOrigin.Current);
            }

            byte[] setupName = new byte[SlmConstants.Sz16];
            fs.Read(setupName, 0, setupName.Length);
            // The last byte is forced to zero, so the name always ends within the buffer.
            setupName[SlmConstants.Sz16 - 1] = 0;
            rec.SlmRec.SetupName = LDConvert.ByteArrayToString(setupName);

            controls = LDConvert.ByteArrayToStruct<MeasControls_t>(data, 0);
            rec.SlmRec.MeasProperties = controls;
            rec.SlmRec.MeasPropsStructSize = bi.dataLen - 16;

            rec.SlmRec.MeasurementPeriod = controls.IntervalTime.data;

            rec.SlmRec.SlmGain = controls.SlmGain.data;
            rec.SlmRec.AudioCompression = controls.AudioCompression.data;

            // Only the low byte of each stored value is used as the index.
            rec.SlmRec.RmsWeightIndex = (WeightingNdx)(byte)controls.SlmFrequencyWeighting.data;
            rec.SlmRec.PeakWeightIndex = (WeightingNdx)(byte)controls.SlmPeakFrequencyWeighting.data;
            rec.SlmRec.DetectorIndex = (DetectorNdx)(byte)controls.SlmDetector.data;
            rec.SlmRec.FrequencyWeighting = rec.SlmRec.GetRmsWeightId((WeightingNdx)(byte)controls.SlmFrequencyWeighting.data);
            rec.SlmRec.PeakWeighting = rec.SlmRec.GetPeakWeightId((WeightingNdx)(byte)controls.SlmPeakFrequencyWeighting.data);
            rec.SlmRec.Detector = rec.SlmRec.GetDetectorId((DetectorNdx)(byte)controls.SlmDetector.data);
            rec.SlmRec.OverallTitle = controls.OverallTitle.data;

            for (int idx = 0; idx < SlmConstants.DoseChannels; ++idx)
            {
                rec.SlmRec.Dose[idx].doseName = controls.DoseName[idx].data;
                rec.SlmRec.Dose[idx].threshEnable = controls.DoseThresholdEnable[idx].data != 0;
                rec.SlmRec.Dose[idx].exchRate = (byte)controls.DoseExRate[idx].data;
                rec.SlmRec.Dose[idx].threshold = controls.DoseThreshold[idx].data;
                rec.SlmRec.Dose[idx].critLevel = controls.DoseCriterionLevel[idx].data;
                rec.SlmRec.Dose[idx].critDuration = controls.DoseCriterionTime[idx].data;
            }

            rec.SlmRec.SplTrig1 = controls.EventLevel[(int)EventControl.SplTrig1].data;
            rec.SlmRec.SplTrig2 = controls.EventLevel[(int)EventControl.SplTrig2].data;
            rec.SlmRec.PeakTrig1 = controls.EventLevel[(int)EventControl.PeakTrig1].data;
            rec.SlmRec.PeakTrig2 = controls.EventLevel[(int)EventControl.PeakTrig2].data;
            rec.SlmRec.PeakTrig3 = controls.EventLevel[(int)EventControl.PeakTrig3].data;

            for (int idx = 0; idx < SlmConstants.NumMarkers; ++idx)
            {
                rec.SlmRec.MarkerNames[idx] = controls.MarkerNames[idx].data;
            }

            rec.SlmRec.ObaBandWidth = (ObaBandwidth)controls.ObaBandwidth.data;
            rec.SlmRec.SamplePeriod = (TimeHistoryPeriod)controls.TimeHistoryPeriod.data;
            rec.SlmRec.THMngr.THFlags1 = controls.TimeHistoryOptions1.data;
            rec.SlmRec.THMngr.THFlags2 = controls.TimeHistoryOptions2.data;
            rec.SlmRec.THMngr.THFlags3 = controls.TimeHistoryOptions3.data;

            // Time-history value counts are set only when the option bit is purchased and time
            // history is enabled. Otherwise all counts are zero, which makes
            // ProcessBlockTimeHistory skip its block.
            if (((rec.SlmRec.PurOptions & (uint)PurItems.ObaByTime) != 0) && controls.TimeHistoryEnable.data > 0)
            {
                rec.SlmRec.THMngr.SetNumVals();
            }
            else
            {
                rec.SlmRec.THMngr.NumOba11Vals = 0;
                rec.SlmRec.THMngr.NumOba13Vals = 0;
                rec.SlmRec.THMngr.NumFloatVals = 0;
            }

            rec.SlmRec.Integration = (IntegrationMethod)controls.IntegrationInput.data;

            SpectraInfo_t spectraInfo = rec.SlmRec.FullOctaveSpectra;
            spectraInfo.range = controls.ObaRange.data;
            spectraInfo.bandWidth = 0;
            // Values 1 and 3 turn on the full-octave spectrum, and 2 and 3 turn on the
            // third-octave spectrum below, so 3 turns on both.
            if ((controls.ObaBandwidth.data == 1) || (controls.ObaBandwidth.data == 3))
            {
                spectraInfo.bandWidth = 1;
            }
            spectraInfo.type = SlmConstants.FullOctave;
            rec.SlmRec.FullOctaveSpectra = spectraInfo;

            spectraInfo = rec.SlmRec.ThirdOctaveSpectra;
            spectraInfo.range = controls.ObaRange.data;
            spectraInfo.bandWidth = 0;
            if ((controls.ObaBandwidth.data == 2) || (controls.ObaBandwidth.data == 3))
            {
                spectraInfo.bandWidth = 1;
            }
            spectraInfo.type = SlmConstants.ThirdOctave;
            rec.SlmRec.ThirdOctaveSpectra = spectraInfo;

            for (int idx = 0; idx < SlmConstants.NumLns; ++idx)
            {
                rec.SlmRec.LnValues[idx] = controls.Percentiles.data[idx];
            }

            rec.SlmRec.DayTime = controls.DayTime.data;
            rec.SlmRec.EveningTime = controls.EveningTime.data;
            rec.SlmRec.NightTime = controls.NightTime.data;
            rec.SlmRec.EveningPenalty = controls.EveningPenalty.data;
            rec.SlmRec.NightPenalty = controls.NightPenalty.data;

            rec.SlmRec.MeasSnapShotEnable = controls.SaveMsmtAudioSnapshot.data != 0;
            rec.SlmRec.MeasSnapShotPeriod = controls.MsmtAudioSnapshotPeriod.data;
            rec.SlmRec.EnableExceedAudioSnapshot = controls.SaveExcdAudioSnapshot.data != 0;
            rec.SlmRec.ExcSnapShotPeriod = controls.ExcdAudioSnapshotPeriod.data;
            rec.SlmRec.SnapShotPreTrig = controls.ExcdAudioSnapshotPreTriggerPeriod.data;

            rec.SlmRec.ExcdTHSpectra = controls.ExceedanceSpectralTimeHistoryEnable.data;
            rec.SlmRec.ExcdTHPeriod = (TimeHistoryPeriod)controls.ExceedanceTimeHistoryPeriod.data;
            rec.SlmRec.MeasSpectralLn = controls.SpectralLnMode.data;
            rec.SlmRec.ExcdTHCount = controls.EventTHCount.data;
            rec.SlmRec.ExcdTHPreCount = controls.EventTHPreCount.data;
            rec.SlmRec.ObaWeightIndex = (WeightingNdx)(byte)controls.ObaWeighting.data;

            rec.SlmRec.WindScale = controls.WindScale.data;
            rec.SlmRec.WindUnits = controls.WindUnits.data;
            rec.SlmRec.WindDirection = (WindDirection)controls.WindDirection.data;
            rec.SlmRec.WindThreshold = controls.WindThreshold.data;
            rec.SlmRec.WindExcdLevel = controls.WindExcdLevel.data;
            rec.SlmRec.WindHysteresis = controls.WindHysteresis.data;
            rec.SlmRec.WindPause = controls.WindPause.data;
            rec.SlmRec.ADC1Scale = controls.ADC1Scale.data;
            rec.SlmRec.ADC1Offset = controls.ADC1Offset.data;
            rec.SlmRec.ADC1Units = controls.ADC1Units.data;
            rec.SlmRec.ADC1Description = controls.ADC1Description.data;
            rec.SlmRec.ADC2Scale = controls.ADC2Scale.data;
            rec.SlmRec.ADC2Offset = controls.ADC2Offset.data;
            rec.SlmRec.ADC2Units = controls.ADC2Units.data;
            rec.SlmRec.ADC2Description = controls.ADC2Description.data;

            rec.SlmRec.WeatherOption = (WeatherEnable)controls.EnableWeather.data;
            rec.SlmRec.ObaMaxSpectra = controls.ObaMaxSpectrumMode.data;

            rec.SlmRec.Mode = (InstrumentMode)controls.InstrumentMode.data;
            // Modes outside the range from Slm to NaViewMode are replaced by Slm and leave the
            // RT60, FFT, run timer, measurement count and heater fields as they were.
            if ((rec.SlmRec.Mode >= InstrumentMode.Slm) && (rec.SlmRec.Mode <= InstrumentMode.NaViewMode))
            {
                rec.SlmRec.ExitTime = controls.ExitTime.data;
                rec.SlmRec.LoBand = (Frequency)controls.LowestFrequency.data;
                rec.SlmRec.HiBand = (Frequency)controls.HighestFrequency.data;
                rec.SlmRec.Rt60NoiseType = (Rt60NoiseType)controls.RT60_NoiseType.data;
                rec.SlmRec.Rt60Attenuation = controls.RT60_NoiseAttenuation.data;
                rec.SlmRec.Rt60TriggerMethod = (Rt60Method)controls.RT60_Method.data;
                rec.SlmRec.Rt60TriggerSource = (Frequency)controls.RT60_TriggerSource.data;
                rec.SlmRec.Rt60TriggerLevel = controls.RT60_TriggerLevel.data;
                rec.SlmRec.Rt60Bandwidth = (Rt60Bandwidth)controls.RT60_Bandwidth.data;
                rec.SlmRec.Rt60BuildTime = controls.RT60_BuildTime.data;
                rec.SlmRec.Rt60RunTime = (Rt60RunTime)controls.RT60_RunTime.data;
                rec.SlmRec.Rt60RunCount = controls.RT60_RunCount.data;
                rec.SlmRec.Rt60SamplePeriod = (Rt60SamplePeriod)controls.RT60_ByTimeSamplePeriod.data;
                rec.SlmRec.Rt60SaveAverage = controls.RT60_SaveAverageTimeSeries.data;
                rec.SlmRec.Rt60SaveAll = controls.RT60_SaveAllTimeSeries.data;

                rec.SlmRec.FftWindow = (FftWindow)controls.FFT_WindowType.data;
                rec.SlmRec.FftFreqSpan = (FftFrequencySpan)controls.FFT_FreqSpan.data;
                rec.SlmRec.FftLines = (FftLines)controls.FFT_NumLines.data;
                rec.SlmRec.FftRunMode = (FftRunMode)controls.FFT_RunMode.data;

                rec.SlmRec.FftTonality = (FftTonalityStandard)controls.Tonality_1996_2.data;
                rec.SlmRec.ToneSeekDelta = (FftToneSeekDelta)controls.ToneSeekDelta.data;
                rec.SlmRec.RegressionRange = (FftRegressionRange)controls.RegressionSpan.data;

                rec.SlmRec.RunTimer = controls.RunTimer.data;
                rec.SlmRec.MeasHistEnabled = controls.MeasurementHistoryEnable.data;
                rec.SlmRec.MeasCounts = controls.MeasurementCounter.data;

                rec.SlmRec.ObaRange = (ObaRange)controls.ObaRange.data;

                rec.SlmRec.VaisalaHeaterState = (HeaterState)controls.VaisalaHeaterState.data;
                rec.SlmRec.VaisalaHeaterEnaTime = controls.VaisalaHeaterEnaTime.data;
                rec.SlmRec.VaisalaHeaterDisTime = controls.VaisalaHeaterDisTime.data;
            }
            else
            {
                rec.SlmRec.Mode = InstrumentMode.Slm;
            }
        }

        private void ProcessBlockCal(FileStream fs, RecordInfo rec, BlockInfo bi)
        {
            CalHistory_t calHist = new CalHistory_t();
            int readSize = Math.Min(Marshal.SizeOf(calHist), bi.dataLen);
            byte[] data = new byte[readSize];
            fs.Read(data, 0, readSize);
            if (bi.dataLen > readSize)          // Put the stream back to the proper place
            {
                fs.Seek(bi.dataLen - readSize, SeekOrigin.Current);
            }

            calHist = LDConvert.ByteArrayToStruct<CalHistory_t>(data, 0);
            rec.SlmRec.OldCalData = calHist;
        }

        /// <summary>
        /// Decodes the overall statistics. The RMS weighting selects which of the a, c and z
        /// detector sets supplies the levels, the peak weighting which set supplies the peak, and
        /// the detector which time weighting supplies min and max; unknown values fall back to a
        /// and fast. Spectra are loaded when their option bits are set, then Leq, peak, min, max,
        /// LAeq and LCeq are converted to decibels. Last, the block's final float is read as LTm5.
        /// </summary>
        private void ProcessBlockOverall(FileStream fs, RecordInfo rec, BlockInfo bi)
        {
            slm2 stat = new slm2();
            int readSize = Math.Min(Marshal.SizeOf(stat), bi.dataLen);
            byte[] data = new byte[readSize];
            fs.Read(data, 0, readSize);
            if (bi.dataLen > readSize)          // Put the stream back to the proper place
            {
                fs.Seek(bi.dataLen - readSize, SeekOrigin.Current);
            }

            stat = LDConvert.ByteArrayToStruct<slm2>(data, 0);
            rec.SlmRec.AnyData = stat;

            DetectorTs_t dets = new DetectorTs_t();
            int readPos = 0;
            switch (rec.SlmRec.FrequencyWeighting)
            {
                case RmsWeightId.MeasurementItemRms_WD_A:
                    dets = stat.a;
                    break;

                case RmsWeightId.MeasurementItemRms_WD_C:
                    dets = stat.c;
                    break;

                case RmsWeightId.MeasurementItemRms_WD_Z:
                    dets = stat.z;
                    break;

                default:
                    dets = stat.a;
                    break;
            }

            // For peaks the Z & A weighted peaks are always there
            var peakDets = new DetectorTs_t();
            switch (rec.SlmRec.PeakWeighting)
            {
                case PeakWeightId.MeasurementItemSEA_WD_A:
                    peakDets = stat.a;
                    break;

                case PeakWeightId.MeasurementItemSEA_WD_C:
                    peakDets = stat.c;
                    break;

                case PeakWeightId.MeasurementItemSEA_WD_Z:
                    peakDets = stat.z;
                    break;

                default:
                    peakDets = stat.a;
                    break;
            }

            LevelTs_t level = new LevelTs_t();
            // For multiple detetors up thru V2.xx, the only differentiation was the detector one was viewing
            // At V3, integration and detector are a bit more complicated and the overall data uses an offset method byte array
            switch (rec.SlmRec.Detector)
            {
                case DetectorId.MeasurementItemSEA_Impulse:
                    level = dets.impulse;
                    break;

                case DetectorId.MeasurementItemSEA_Fast:
                    level = dets.fast;
                    break;

                case DetectorId.MeasurementItemSEA_Slow:
                    level = dets.slow;
                    break;

                default:
                    level = dets.fast;
                    break;
            }

            readPos = 0;
            Detector_t det = new Detector_t();
            // The full-octave spectrum is stored on the third-octave index grid. The nth octave
            // detector goes to index SecondSpectrum plus n times SkipThreeSpectra, until the index
            // reaches the third-octave bin count.
            if ((rec.SlmRec.PurOptions & (byte)PurItems.ObaByRecord) > 0)
            {
                int srcIdx = (int)SpectrumBandData.SecondSpectrum;
                readPos = (int)SpectrumBandData.SkipThreeSpectra;
                for (int dox = 0; srcIdx < SlmConstants.ThirdOctaveBins; dox++)
                {
                    det = stat.octave[dox];
                    SpectraInfo_t spectra = rec.SlmRec.FullOctaveSpectra;
                    LoadSpectraData(ref spectra, rec.SlmRec.Detector, srcIdx, det, rec.SlmRec.Integration);
                    rec.SlmRec.FullOctaveSpectra = spectra;
                    srcIdx += readPos;
                }
            }

            // The third-octave spectrum takes one detector per index, stepping by
            // IncrementBySpectra from FirstSpectrum, and is gated by the TaktMax option bit.
            if ((rec.SlmRec.PurOptions & (int)PurItems.TaktMax) > 0)
            {
                int srcIdx = (int)SpectrumBandData.FirstSpectrum;
                readPos = (int)SpectrumBandData.IncrementBySpectra;
                for (int dox = 0; srcIdx < SlmConstants.ThirdOctaveBins; dox++)
                {
                    det = stat.third[dox];
                    SpectraInfo_t spectra = rec.SlmRec.ThirdOctaveSpectra;
                    LoadSpectraData(ref spectra, rec.SlmRec.Detector, srcIdx, det, rec.SlmRec.Integration);
                    rec.SlmRec.ThirdOctaveSpectra = spectra;
                    srcIdx += readPos;
                }
            }


            rec.SlmRec.StartTime = stat.starttime;
            rec.SlmRec.EndTime = stat.endtime;
            // The count is divided by ten: 36000 gives a run time of 3600.
            rec.SlmRec.RunTime = stat.count / 10f;
            rec.SlmRec.PauseTime = stat.pausetime;
            rec.SlmRec.PreampName = " ";

            rec.SlmRec.Peak = SlmConvert.VsqTodB(peakDets.peak.max);          // Not dependent on detector

            // With RMS integration, Leq comes from the linear level of the chosen weighting;
            // otherwise it comes from the chosen detector's level.
            if (rec.SlmRec.Integration == IntegrationMethod.Rms)
            {
                rec.SlmRec.Leq = SlmConvert.VsqTodB(dets.linear.level);
            }
            else
            {
                rec.SlmRec.Leq = SlmConvert.VsqTodB(level.level);
            }

            rec.SlmRec.Min = SlmConvert.VsqTodB(level.min);
            rec.SlmRec.Max = SlmConvert.VsqTodB(level.max);
            rec.SlmRec.MaxTime = level.tmax;
            rec.SlmRec.MinTime = level.tmin;
            rec.SlmRec.PeakMaxTime = peakDets.peak.tmax;

            rec.SlmRec.SEA = SlmConvert.VsqTodB(peakDets.peak.level);
            if (rec.SlmRec.Integration == IntegrationMethod.Rms)
            {
                rec.SlmRec.LAeq = SlmConvert.VsqTodB(stat.a.linear.level);
                rec.SlmRec.LCeq = SlmConvert.VsqTodB(stat.c.linear.level);
            }
            else
            {
                // For other integration methods LAeq and LCeq follow the detector, and an unknown
                // detector gives the invalid marker value instead of falling back to fast.
                switch (rec.SlmRec.Detector)
                {
                    case DetectorId.MeasurementItemSEA_Impulse:
                        rec.SlmRec.LAeq = SlmConvert.VsqTodB(stat.a.impulse.level);
                        rec.SlmRec.LCeq = SlmConvert.VsqTodB(stat.c.impulse.level);
                        break;

                    case DetectorId.MeasurementItemSEA_Fast:
                        rec.SlmRec.LAeq = SlmConvert.VsqTodB(stat.a.fast.level);
                        rec.SlmRec.LCeq = SlmConvert.VsqTodB(stat.c.fast.level);
                        break;

                    case DetectorId.MeasurementItemSEA_Slow:
                        rec.SlmRec.LAeq = SlmConvert.VsqTodB(stat.a.slow.level);
                        rec.SlmRec.LCeq = SlmConvert.VsqTodB(stat.c.slow.level);
                        break;

                    default:
                        rec.SlmRec.LAeq = SlmConstants.InvalidVal;
                        rec.SlmRec.LCeq = SlmConstants.InvalidVal;
                        break;
                }
            }

            // The value sits in the block's last four bytes; after reading it the stream is
            // exactly at the block's end.
            fs.Seek(bi.start + bi.len - sizeof(Single), SeekOrigin.Begin);
            byte[] sData = new byte[FloatSize];
            fs.Read(sData, 0, FloatSize);
            Single value = BitConverter.ToSingle(sData, 0);
            rec.SlmRec.LTm5 = SlmConvert.VsqTodB(value);

            rec.SlmRec.LwIeq = SlmConvert.VsqTodB(dets.impulse.level);
            rec.SlmRec.Lweq = SlmConvert.VsqTodB(dets.linear.level);
        }

        /// <summary>
        /// Reads one Twa_t per dose channel from consecutive slots of the payload and keeps each
        /// channel's level in decibels; payload beyond the channels is skipped.
        /// </summary>
        private void ProcessBlockDose(FileStream fs, RecordInfo rec, BlockInfo bi)
        {
            Twa_t[] twa = new Twa_t[SlmConstants.DoseChannels];
            int twaRecLen = Marshal.SizeOf(twa[0]);
            int twaTotalBytes = twaRecLen * SlmConstants.DoseChannels;
            int readSize = Math.Min(twaTotalBytes, bi.dataLen);
            byte[] data = new byte[readSize];
            fs.Read(data, 0, readSize);
            if (bi.dataLen > twaTotalBytes)     // Put the stream back to the proper place
            {
                fs.Seek(bi.dataLen - twaTotalBytes, SeekOrigin.Current);
            }

            for (int idx = 0; idx < SlmConstants.DoseChannels; ++idx)
            {
                twa[idx] = LDConvert.ByteArrayToStruct<Twa_t>(data, idx * twaRecLen);
                rec.SlmRec.TWA[idx] = SlmConvert.VsqTodB(twa[idx].level);
            }
        }

        /// <summary>
        /// The first int of the payload is the sample count. Slot 0 of the table is set to zero and
        /// slots 1 onward take the ints at the same positions, so the int at offset 0 serves only
        /// as the count.
        /// </summary>
        private void ProcessBlockLnTable(FileStream fs, RecordInfo rec, BlockInfo bi)
        {
            int toRead = IntSize * SlmConstants.NumStatBins;
            int readSize = Math.Min(toRead, bi.dataLen);
            byte[] data = new byte[readSize];
            fs.Read(data, 0, readSize);
            if (bi.dataLen > readSize)      // Put the stream back to the proper place
            {
                fs.Seek(bi.dataLen - readSize, SeekOrigin.Current);
            }

            SlmLnInfo_t lnInfo = rec.SlmRec.LnInfo;
            lnInfo.samples = BitConverter.ToInt32(data, 0);
            lnInfo.lnTable[0] = 0;
            for (int idx = 1; idx < SlmConstants.NumStatBins; ++idx)
            {
                lnInfo.lnTable[idx] = BitConverter.ToInt32(data, idx * IntSize);
            }

            lnInfo.baseDB = 0;
            lnInfo.status = 1;
            rec.SlmRec.LnInfo = lnInfo;
        }

        /// <summary>
        /// Splits the payload evenly over the header's record count; each record is read up to the
        /// struct size and the rest of its share skipped. With 1000 bytes and 4 records each record
        /// gets 250 bytes, and a 200-byte struct leaves 50 skipped per record. ValidRecords
        /// guarantees at least one record, so the first division is by a positive count.
        /// </summary>
        private void ProcessBlockSession(FileStream fs, RecordInfo rec, BlockInfo bi)
        {
            SessionLog_t sesLog = new SessionLog_t();
            int structSize = Marshal.SizeOf(sesLog);
            int bytesPerRec = bi.dataLen / bi.numRecords;
            int readSize = Math.Min(structSize, bytesPerRec);
            byte[] data = new byte[readSize];
            int maxRec = bi.dataLen / bytesPerRec;
            for (int idx = 0; idx < maxRec; ++idx)
            {
                fs.Read(data, 0, readSize);
                sesLog = LDConvert.ByteArrayToStruct<SessionLog_t>(data, 0);
                if (bytesPerRec > readSize)
                {
                    fs.Seek(bytesPerRec - readSize, SeekOrigin.Current);
                }

                rec.SlmRec.SessionLog.AddRunRecord(sesLog);
            }
        }


        /// <summary>
        /// Turns a voice block into an in-memory WAV file from a 16-bit sample rate followed by
        /// numRecords 16-bit mono samples. The buffer holds the sample bytes plus a 44-byte WAV
        /// header, so 8000 samples need 16044 bytes. When the payload exceeds the samples plus 44
        /// bytes, the difference is skipped before the samples are copied, so they are taken from
        /// further into the payload.
        /// </summary>
        private void ProcessBlockVoice(FileStream fs, RecordInfo rec, BlockInfo bi)
        {
            int dataSize = bi.numRecords * 2;
            BinaryReader reader = new BinaryReader(fs);
            SoundRecord sndRec = new SoundRecord
            {
                SampleRate = reader.ReadInt16(),
                Channels = 1,
                DataOffset = 0,
                Gain = 5.0f,
                Id = -1,
                NumBitsPerSample = 16,
                NumSamples = bi.numRecords,
                PreRecord = 0,
                Type = (int)BlockTag.VoiceData_Tag
            };

            // NOTE: The Duration of each voice record is calculated when the Session Log is instantiated and
            //       the sample rate has been read in from the Preferences  and the
            //       file size is read in from the open/create event.
            sndRec.DataSize = 2 * (sndRec.NumSamples + sndRec.PreRecord);
            int bsize = sndRec.DataSize + 44;
            if ((dataSize + 44) < bi.dataLen)
            {
                fs.Seek(bi.dataLen - (dataSize + 44), SeekOrigin.Current);
            }

            byte[] bData = new byte[bsize];
            // The MemoryStream writes into bData itself, so the header and samples end up in the
            // array kept on the record.
            BinaryWriter writer = new BinaryWriter(new MemoryStream(bData, 0, bsize, true, true));
            WaveAudio.WriteHeader(writer, sndRec.SampleRate, sndRec.Channels, sndRec.NumBitsPerSample, sndRec.DataSize);
            WaveAudio.PipeData(reader, writer, sndRec.NumSamples);

            sndRec.Data = bData;

            sndRec.Format = AudioFormat.Wav;

            rec.SlmRec.SessionLog.VoiceData.Add(sndRec);
        }

        /// <summary>
        /// Decodes one audio block; the first four bytes, lowercased, choose the path. "oggs" keeps
        /// the payload as Ogg Vorbis, "riff" keeps a stored WAV file as is, and anything else is a
        /// raw block with a five-int header whose samples are wrapped in a new WAV. abi carries the
        /// format and token of the record's first audio block. An Ogg block is refused when that
        /// run is WAV with the RIFF token, a RIFF block when it is Ogg Vorbis, and a raw block
        /// unless it is WAV with no token; an Ogg block after raw blocks switches the run to Ogg
        /// Vorbis. A refused block sets abi.valid false and leaves the stream at the payload start.
        /// </summary>
        protected static void ProcessBlockAudio(Stream fs, RecordInfo rec, BlockInfo bi, ref AudioBlockInfo abi)
        {
            // Based on an input check, exit method if unable to utilize the input stream.
            if (!fs.CanRead || !fs.CanSeek)
                throw new ArgumentException("The stream must be readable and seekable.", "fs");

            // Create a new Sound Record and get ready to read in the audio data
            SoundRecord record = new SoundRecord();
            BinaryReader reader = new BinaryReader(fs);

            // Check if the audio format is OGG
            // NOTE: The first record of the audio block sets the format and token of the block; any following record
            //       of a different type invalidates the block.
            long startPosition = fs.Position;
            byte[] bytes = reader.ReadBytes(4);
            // Only peeks at the tag: the stream goes back, so each path reads from the payload
            // start.
            fs.Seek(-4, SeekOrigin.Current);

            string token = Encoding.ASCII.GetString(bytes).ToLower();

            if (("oggs" == token))
            {
                // Process the AUDIO BLOCK first time
                if (abi.firstRec)
                {
                    abi.firstRec = false;
                    abi.format = AudioFormat.OggVorbis;
                    abi.token = token;
                }

                // If the audio format was not set previously, then we need to set it to OggVorbis
                if ((AudioFormat.OggVorbis != abi.format) && String.IsNullOrEmpty(abi.token))
                {
                    abi.format = AudioFormat.OggVorbis;
                    abi.token = token;
                }

                // If the OGG audio record is not the same token as the first OGG record, then this record is bogus and Audio Block is invalid for recovering OGG any further
                if ((AudioFormat.OggVorbis != abi.format) && (token != abi.token))
                {
                    abi.valid = false;
                    return;
                }

                // Audio block record is still valid and hopefully 'pure' audio data.  Read whatever is there for a valid ogg audio file.
                record.Format = AudioFormat.OggVorbis;
                record.Data = reader.ReadBytes(bi.dataLen);
            }
            else
            {
                record.Format = AudioFormat.Wav;
                if ("riff" == token)
                {
                    // Process the AUDIO BLOCK first time
                    if (abi.firstRec)
                    {
                        abi.firstRec = false;
                        abi.format = AudioFormat.Wav;
                        abi.token = token;
                    }

                    // If the audio format was OGG previously, then we need to set it to Wav
                    if ((AudioFormat.Wav != abi.format) && String.IsNullOrEmpty(abi.token))
                    {
                        abi.format = AudioFormat.Wav;
                        abi.token = token;
                    }

                    // If the Wav audio record is not the same token as the first wav record, then this record is bogus and Audio Block is invalid for recovering Wav any further
                    if ((AudioFormat.Wav != abi.format) && (token != abi.token))
                    {
                        abi.valid = false;
                        return;
                    }

                    // Audio block record is still valid and hopefully 'pure' audio data.  Read whatever is there for a valid wav audio file.

                    Int32 sampleRate;
                    Int32 channels;
                    Int32 numSamples;
                    Int32 numBitsPerSample;

                    WaveAudio.ReadHeader(reader, out sampleRate, out channels, out numBitsPerSample, out numSamples);

                    // ReadHeader's last value is used as the data size in bytes, and samples are
                    // bytes times eight over bits per sample: 32000 bytes at 16 bits give 16000
                    // samples.
                    record.NumSamples = (numSamples / numBitsPerSample) * 8;
                    record.Type = (int)BlockTag.AudioData_Tag;
                    record.SampleRate = sampleRate;
                    record.NumBitsPerSample = numBitsPerSample;
                    record.Channels = channels;
                    record.DataSize = numSamples;

                    record.Id = 0;
                    record.Gain = 1.0f;

                    // Back to the payload start, so the copy includes the 44-byte WAV header along
                    // with the data.
                    fs.Seek(startPosition, SeekOrigin.Begin);

                    var ms = new MemoryStream();
                    fs.CopyBytesTo(ms, numSamples + 44);
                    record.Data = ms.ToArray();
                }
                else
                {
                    // Process the AUDIO BLOCK first time
                    if (abi.firstRec)
                    {
                        abi.firstRec = false;
                        abi.format = AudioFormat.Wav;
                        abi.token = string.Empty;
                    }

                    // If the audio format was OGG or Wav previously, then this record is invalid
                    if ((AudioFormat.Wav != abi.format) || !String.IsNullOrEmpty(abi.token))
                    {
                        abi.valid = false;
                        return;
                    }

                    // Audio block record is still valid and hopefully 'pure' audio data.  Read whatever is there for a valid ldbin/anl audio file.
                    record.PreRecord = reader.ReadInt32();
                    record.NumSamples = reader.ReadInt32();
                    record.Type = reader.ReadInt32();
                    record.SampleRate = reader.ReadInt32();
                    record.Gain = reader.ReadInt32();

                    // Any negative field means this is not a raw audio header. The stream backs up
                    // over the 20 bytes read and the block is refused.
                    if ((record.PreRecord < 0) || (record.NumSamples < 0) || (record.Type < 0) || (record.SampleRate < 0) || (record.Gain < 0.0f))
                    {
                        int headerSiz = 20;          // sizeof int x 5 - basic audio block header
                        fs.Seek(-headerSiz, SeekOrigin.Current);
                        abi.valid = false;
                        return;
                    }

                    int preRecSiz = 2 * record.PreRecord;
                    int realDataSize = 2 * record.NumSamples;
                    record.DataSize = preRecSiz + realDataSize;

                    int totalBytes = record.DataSize + 44;

                    // Padding in front of the samples is skipped when the samples plus 44 bytes
                    // fill less than the payload.
                    if (totalBytes < bi.dataLen)
                    {
                        fs.Seek(bi.dataLen - (totalBytes), SeekOrigin.Current);
                    }

                    // The block stores the post-trigger samples first and the pre-record samples
                    // after them, and the two reads put the pre-record part first in the buffer.
                    // With 100 pre-record samples and 1000 samples, 2000 bytes go to offset 200
                    // and then 200 bytes to offset 0.
                    byte[] data = new byte[record.DataSize];
                    fs.Read(data, preRecSiz, realDataSize);
                    fs.Read(data, 0, preRecSiz);

                    // Channels and bits per sample are not set on this path, so the WAV uses the
                    // values a new SoundRecord holds.
                    MemoryStream ms = WaveAudio.Create(record.SampleRate, record.Channels, record.NumSamples, record.NumBitsPerSample, data);

                    record.Data = ms.ToArray();
                }
            }

            rec.SlmRec.SessionLog.AudioData.Add(record);
        }

        /// <summary>
        /// Reads NumEventCounters counters from consecutive slots; slots 0 and 1 are the two level
        /// triggers and slots 2 to 4 the three peak triggers.
        /// </summary>
        private void ProcessBlockEvents(FileStream fs, RecordInfo rec, BlockInfo bi)
        {
            EventCounter_t[] counter = new EventCounter_t[SlmConstants.NumEventCounters];
            int oneLen = Marshal.SizeOf(counter[0]);
            int totLen = oneLen * SlmConstants.NumEventCounters;
            int readSize = Math.Min(totLen, bi.dataLen);
            byte[] data = new byte[readSize];
            fs.Read(data, 0, readSize);
            if (bi.dataLen > readSize)      // Put the stream back to the proper place
            {
                fs.Seek(bi.dataLen - readSize, SeekOrigin.Current);
            }

            for (int idx = 0; idx < SlmConstants.NumEventCounters; ++idx)
            {
                counter[idx] = LDConvert.ByteArrayToStruct<EventCounter_t>(data, idx * oneLen);
            }

            rec.SlmRec.Trig1Count = counter[0].count;
            rec.SlmRec.Trig1Duration = counter[0].elapsed_time;
            rec.SlmRec.Trig2Count = counter[1].count;
            rec.SlmRec.Trig2Duration = counter[1].elapsed_time;
            rec.SlmRec.Peak1Count = counter[2].count;
            rec.SlmRec.Peak1Duration = counter[2].elapsed_time;
            rec.SlmRec.Peak2Count = counter[3].count;
            rec.SlmRec.Peak2Duration = counter[3].elapsed_time;
            rec.SlmRec.Peak3Count = counter[4].count;
            rec.SlmRec.Peak3Duration = counter[4].elapsed_time;
        }

        /// <summary>
        /// Each time-history record is a TimeHistory_t, whose level field holds the first value,
        /// followed by the remaining values as floats; the values per record come from the counts
        /// set in ProcessBlockControls. With 2 float values and a 24-byte TimeHistory_t, each
        /// record takes 28 bytes and a 2800-byte payload holds 100 records. Records with the high
        /// flag bit are session markers: their values are skipped and their time stamps adjusted.
        /// Other records decode each selected item.
        /// </summary>
        private void ProcessBlockTimeHistory(FileStream fs, RecordInfo rec, BlockInfo bi)
        {
            int siz = rec.SlmRec.THMngr.NumFloatVals +
                      rec.SlmRec.THMngr.NumOba11Vals * SlmConstants.FullOctaveBins +
                      rec.SlmRec.THMngr.NumOba13Vals * SlmConstants.ThirdOctaveBins;

            if (siz > 0)
            {
                // NOTE!  'TimeHistory_t' contains a Single.  Reduce the size of loaded data since it is read in one at a time,
                //        below in 'for' section 'floatValues' size
                int floatValueLen = siz - 1;
                floatValueLen *= FloatSize;
                TimeHistory_t tHistData = new TimeHistory_t();
                int tHistRecLen = Marshal.SizeOf(tHistData);
                int readLen = Math.Min(tHistRecLen, bi.dataLen);
                byte[] data = new byte[readLen];
                int maxRecs = bi.dataLen / (tHistRecLen + floatValueLen);
                int readstream = 0;

                // The count of records that fit in the payload; it is reduced to the number
                // decoded when the 32-bit cap applies.
                rec.SlmRec.THMngr.NumTHRecords = maxRecs;
                rec.SlmRec.THMngr.RecLen = tHistRecLen;
                rec.SlmRec.THMngr.THStructVer = bi.ver;
                rec.SlmRec.THMngr.THDataOffset = fs.Position;

                // In a 32-bit process at most the fixed record cap from SlmConstants is decoded;
                // the rest are skipped below and the time history is marked truncated.
                int validRecs = Environment.Is64BitProcess ? maxRecs : SlmConstants.MaxExcelRows;

                long lLastTimeStamp = 0;
                for (int idx = 0; (idx < maxRecs) && (idx < validRecs); ++idx)
                {
                    TimeHistoryRecord timeHistRec = new TimeHistoryRecord();
                    fs.Read(data, 0, readLen);
                    tHistData = LDConvert.ByteArrayToStruct<TimeHistory_t>(data, 0);

                    timeHistRec.Flag = tHistData.flag;
                    timeHistRec.TimeStamp = tHistData.timestamp;

                    // Session log time histories always have the high bit (end of session) set in the flag - others will not
                    bool bSessionLog = (tHistData.flag & 0x80000000) > 0;
                    if (bSessionLog)
                    {
                        timeHistRec.Action = tHistData.action;
                        timeHistRec.RecordNum = tHistData.record;

                        // siz is at least one here, so this always skips siz minus one floats, the
                        // values after the one held in the header.
                        readstream = siz * FloatSize;
                        if (readstream > 1)
                        {
                            readstream -= FloatSize;
                        }

                        fs.Seek(readstream, SeekOrigin.Current);
                        // A marker with action bit 2, and every ordinary record, sets the
                        // reference time. A marker with bit 1 whose time stamp is not after the
                        // reference is moved one step past it, so 998 after a reference of 1000
                        // becomes 1001.
                        if (((ushort)timeHistRec.Action & 2) > 0)
                        {
                            lLastTimeStamp = timeHistRec.TimeStamp;
                        }
                        else if ((((ushort)timeHistRec.Action & 1) > 0) && (lLastTimeStamp >= timeHistRec.TimeStamp))
                        {
                            do
                            {
                                timeHistRec.TimeStamp++;
                            } while (lLastTimeStamp >= timeHistRec.TimeStamp);
                        }
                    }
                    else
                    {
                        // Reset time stamps to 'normalize' them and force events to display
                        lLastTimeStamp = timeHistRec.TimeStamp;
                        // The arrays are sized from the manager's counts, which match the items
                        // the loop below fills.
                        timeHistRec.AllocArrays(rec.SlmRec.THMngr.NumFloatVals, rec.SlmRec.THMngr.NumOba11Vals, rec.SlmRec.THMngr.NumOba13Vals);
                        timeHistRec.Duration = tHistData.duration;
                        timeHistRec.RecordNum = idx;

                        int nNumTH = rec.SlmRec.THMngr.NumTimeHistoryItems();
                        int nOba11Idx = 0;
                        int nOba13Idx = 0;
                        int nFltArrIdx = 0;
                        THOptionType eType;
                        Single use;
                        byte[] readData = new byte[FloatSize];

                        for (int idxItem = 0; idxItem < nNumTH; ++idxItem)
                        {
                            // Selection indexes are one-based, hence idxItem plus one.
                            eType = TimeHistoryOptions.GetTHOptionType(TimeHistoryOptions.GetSelectionIndex(rec.SlmRec, idxItem + 1));
                            switch (eType)
                            {
                                case THOptionType.REALTIME_FLOAT:
                                    // The first value of a record comes from the header's level
                                    // field; every later value is read from the stream.
                                    if (0 == idxItem)
                                    {
                                        use = tHistData.level;
                                    }
                                    else
                                    {
                                        fs.Read(readData, 0, FloatSize);
                                        use = BitConverter.ToSingle(readData, 0);
                                    }
                                    // Real-time and octave-band values are stored in decibels,
                                    // while FFT and unknown item types below are kept as read.
                                    timeHistRec.THFloatVals[nFltArrIdx++] = SlmConvert.VsqTodB(use);

                                    break;

                                case THOptionType.ONE_SEC_OBA:
                                    for (int idxOba = 0; idxOba < SlmConstants.FullOctaveBins; ++idxOba)
                                    {
                                        if ((0 == idxItem) && (0 == idxOba))
                                        {
                                            use = tHistData.level;
                                        }
                                        else
                                        {
                                            fs.Read(readData, 0, FloatSize);
                                            use = BitConverter.ToSingle(readData, 0);
                                        }
                                        timeHistRec.THFullOctaveOba[nOba11Idx, idxOba] = SlmConvert.VsqTodB(use);
                                    }
                                    nOba11Idx++;
                                    break;

                                case THOptionType.ONE_THIRD_SEC_OBA:
                                    for (int idxOba = 0; idxOba < SlmConstants.ThirdOctaveBins; ++idxOba)
                                    {
                                        if ((0 == idxItem) && (0 == idxOba))
                                        {
                                            use = tHistData.level;
                                        }
                                        else
                                        {
                                            fs.Read(readData, 0, FloatSize);
                                            use = BitConverter.ToSingle(readData, 0);
                                        }
                                        timeHistRec.THThirdOctaveOba[nOba13Idx, idxOba] = SlmConvert.VsqTodB(use);
                                    }
                                    nOba13Idx++;
                                    break;

                                case THOptionType.FFT_FLOAT:        // Reserved for future use
                                default:
                                    if (0 == idxItem)
                                    {
                                        use = tHistData.level;
                                    }
                                    else
                                    {
                                        fs.Read(readData, 0, FloatSize);
                                        use = BitConverter.ToSingle(readData, 0);
                                    }
                                    timeHistRec.THFloatVals[nFltArrIdx++] = use;
                                    break;
                            }
                        }
                    }
                    rec.SlmRec.THMngr.THRecs.Add(timeHistRec);
                }

                if (validRecs < maxRecs)
                {
                    rec.SlmRec.TimeHistoryTruncated = true;
                    rec.SlmRec.THMngr.NumTHRecords = rec.SlmRec.THMngr.THRecs.Count;
                    // Skips the undecoded records, so the stream ends where the block's records
                    // end.
                    readstream = (maxRecs - validRecs) * (tHistRecLen + floatValueLen);
                    fs.Seek(readstream, SeekOrigin.Current);
                }
            }
        }

        /// <summary>
        /// Spreads one interval record into the full overall layout. Timing fields are copied, and
        /// the peak goes to the weighting chosen by PeakWeighting. The level goes to the weighting
        /// chosen by the RMS weighting, through ExtractDetectorTs, and each band is expanded by
        /// ExtractDetector when the bandwidth includes it. Unknown weightings fall back to a.
        /// </summary>
        private void ExpandSimple(RecordInfo rec, ref slm2 allData, SlmLevels_t lev, Level_t[] lev11, Level_t[] lev13)
        {
            if (null == allData.octave)
            {
                allData.octave = new Detector_t[SlmConstants.FullOctaveBins];
            }

            if (null == allData.third)
            {
                allData.third = new Detector_t[SlmConstants.ThirdOctaveBins];
            }

            allData.flags = lev.flags;
            allData.runtime = lev.runtime;
            allData.pausetime = lev.pausetime;
            allData.count = lev.count;
            allData.starttime = lev.starttime;
            allData.endtime = lev.endtime;

            // NOTE: This switch is NOT the same model as the ExtractDetectorTs() & ExtractDetector()
            //       which depends on the 'Integration' setting whereas this 'Simple' only takes
            //       into consideration the detector setting.
            switch (rec.SlmRec.PeakWeighting)
            {
                case PeakWeightId.MeasurementItemSEA_WD_A:
                    allData.a.peak = lev.MHpeak;
                    break;

                case PeakWeightId.MeasurementItemSEA_WD_C:
                    allData.c.peak = lev.MHpeak;
                    break;

                case PeakWeightId.MeasurementItemSEA_WD_Z:
                    allData.z.peak = lev.MHpeak;
                    break;

                default:
                    allData.a.peak = lev.MHpeak;
                    break;
            }

            DetectorTs_t dets = new DetectorTs_t();
            switch (rec.SlmRec.FrequencyWeighting)
            {
                case RmsWeightId.MeasurementItemRms_WD_A:
                    dets = allData.a;
                    ExtractDetectorTs(rec, lev, ref dets);
                    allData.a = dets;
                    break;

                case RmsWeightId.MeasurementItemRms_WD_C:
                    dets = allData.c;
                    ExtractDetectorTs(rec, lev, ref dets);
                    allData.c = dets;
                    break;

                case RmsWeightId.MeasurementItemRms_WD_Z:
                    dets = allData.z;
                    ExtractDetectorTs(rec, lev, ref dets);
                    allData.z = dets;
                    break;

                default:
                    dets = allData.a;
                    ExtractDetectorTs(rec, lev, ref dets);
                    allData.a = dets;
                    break;
            }

            Detector_t det = new Detector_t();
            Level_t level = new Level_t();
            if (rec.SlmRec.ObaBandWidth == ObaBandwidth.OCTAVE || rec.SlmRec.ObaBandWidth == ObaBandwidth.BOTH)
            {
               for (int idx = 0; idx < SlmConstants.FullOctaveBins; ++idx)
                {
                    level = lev11[idx];
                    det = allData.octave[idx];
                    ExtractDetector(rec, level, ref det);
                    allData.octave[idx] = det;
                }
            }
            if (rec.SlmRec.ObaBandWidth == ObaBandwidth.THIRD || rec.SlmRec.ObaBandWidth == ObaBandwidth.BOTH)
            {
                for (int idx = 0; idx < SlmConstants.ThirdOctaveBins; ++idx)
                {
                    level = lev13[idx];
                    det = allData.third[idx];
                    ExtractDetector(rec, level, ref det);
                    allData.third[idx] = det;
                }
            }
        }

        /// <summary>
        /// With RMS integration, only max, min and their times go into the chosen detector, and the
        /// whole level becomes the linear entry. Otherwise the whole level replaces the chosen
        /// detector. Unknown detectors use fast.
        /// </summary>
        private static void ExtractDetectorTs(RecordInfo rec, SlmLevels_t lev, ref DetectorTs_t Dets)
        {
            if (rec.SlmRec.Integration == IntegrationMethod.Rms)
            {
                switch (rec.SlmRec.Detector)
                {
                    case DetectorId.MeasurementItemSEA_Impulse:
                        Dets.impulse.max = lev.MHslm.max;
                       Dets.impulse.min = lev.MHslm.min;
                        Dets.impulse.tmax = lev.MHslm.tmax;
                        Dets.impulse.tmin = lev.MHslm.tmin;
                        break;

                    case DetectorId.MeasurementItemSEA_Fast:
                        Dets.fast.max = lev.MHslm.max;
                        Dets.fast.min = lev.MHslm.min;
                        Dets.fast.tmax = lev.MHslm.tmax;
                        Dets.fast.tmin = lev.MHslm.tmin;
                        break;

                    case DetectorId.MeasurementItemSEA_Slow:
                        Dets.slow.max = lev.MHslm.max;
                        Dets.slow.min = lev.MHslm.min;
                        Dets.slow.tmax = lev.MHslm.tmax;
                        Dets.slow.tmin = lev.MHslm.tmin;
                        break;

                    default:
                        Dets.fast.max = lev.MHslm.max;
                        Dets.fast.min = lev.MHslm.min;
                        Dets.fast.tmax = lev.MHslm.tmax;
                        Dets.fast.tmin = lev.MHslm.tmin;
                        break;
                }
                Dets.linear = lev.MHslm;
            }
            else
            {
                switch (rec.SlmRec.Detector)
                {
                    case DetectorId.MeasurementItemSEA_Impulse:
                        Dets.impulse = lev.MHslm;
                        break;

                    case DetectorId.MeasurementItemSEA_Fast:
                        Dets.fast = lev.MHslm;
                        break;

                    case DetectorId.MeasurementItemSEA_Slow:
                        Dets.slow = lev.MHslm;
                        break;

                    default:
                        Dets.fast = lev.MHslm;
                        break;
                }
            }
        }

        /// <summary>
        /// Follows the same rules as ExtractDetectorTs for a single band, without the times.
        /// </summary>
        private static void ExtractDetector(RecordInfo rec, Level_t lev, ref Detector_t Det)
        {
            if (rec.SlmRec.Integration == IntegrationMethod.Rms)
            {
                switch (rec.SlmRec.Detector)
                {
                    case DetectorId.MeasurementItemSEA_Impulse:
                        Det.impulse.max = lev.max;
                        Det.impulse.min = lev.min;
                        break;

                    case DetectorId.MeasurementItemSEA_Fast:
                        Det.fast.max = lev.max;
                        Det.fast.min = lev.min;
                        break;

                    case DetectorId.MeasurementItemSEA_Slow:
                        Det.slow.max = lev.max;
                        Det.slow.min = lev.min;
                        break;

                    default:
                        Det.fast.max = lev.max;
                        Det.fast.min = lev.min;
                        break;
                }
                Det.linear = lev;
            }
            else
            {
                switch (rec.SlmRec.Detector)
                {
                    case DetectorId.MeasurementItemSEA_Impulse:
                        Det.impulse = lev;
                        break;

                    case DetectorId.MeasurementItemSEA_Fast:
                        Det.fast = lev;
                        break;

                    case DetectorId.MeasurementItemSEA_Slow:
                        Det.slow = lev;
                        break;

                    default:
                        Det.fast = lev;
                        break;
                }
            }
        }

        /// <summary>
        /// Reads event records, each an equal share of the payload. When spectral options are on,
        /// each record ends with Leq and Lmax floats per band, 8 bytes per band, so a 10-band
        /// spectrum would add 80 bytes. The struct part is read up to the struct size, its
        /// remainder skipped, and then the spectra read. Block versions above 3 also carry
        /// microsecond times, the trigger, per-weighting levels and wind data.
        /// </summary>
        private void ProcessBlockEventRecord(FileStream fs, RecordInfo rec, BlockInfo bi)
        {
            EventRecord_t eRec = new EventRecord_t();
            int eSiz = Marshal.SizeOf(eRec);
            int extraPerRec = 0;
            if ((rec.SlmRec.PurOptions & (int)PurItems.ObaByRecord) > 0)
            {
                if (rec.SlmRec.ObaBandWidth == ObaBandwidth.OCTAVE || rec.SlmRec.ObaBandWidth == ObaBandwidth.BOTH)
                {
                    extraPerRec += FloatSize * 2 * SlmConstants.FullOctaveBins;
                }
            }
            if ((rec.SlmRec.PurOptions & (int)PurItems.TaktMax) > 0)
            {
                if (rec.SlmRec.ObaBandWidth == ObaBandwidth.THIRD || rec.SlmRec.ObaBandWidth == ObaBandwidth.BOTH)
                {
                    extraPerRec += FloatSize * 2 * SlmConstants.ThirdOctaveBins;
                }
            }
            int bytesPerRec = bi.dataLen / bi.numRecords;
            int baseRecSize = bytesPerRec - extraPerRec;
            int readSize = Math.Min(eSiz, baseRecSize);
            byte[] data = new byte[readSize];
            int maxRec = bi.dataLen / bytesPerRec;
            EventInfo eInfo = null;

            for (int idx = 0; idx < maxRec; ++idx)
            {
                eInfo = new EventInfo();
                fs.Read(data, 0, readSize);
                eRec = LDConvert.ByteArrayToStruct<EventRecord_t>(data, 0);
                if (baseRecSize > readSize)
                {
                    fs.Seek(baseRecSize - readSize, SeekOrigin.Current);
                }

                eInfo.Id = idx;
                eInfo.THIndex = eRec.THrecord;
                eInfo.StartTime = eRec.timestamp;
                eInfo.Duration = eRec.duration;
                eInfo.Leq = SlmConvert.VsqTodB(eRec.level);
                eInfo.MaxSPL = SlmConvert.VsqTodB(eRec.max);
                eInfo.PeakMax = SlmConvert.VsqTodB(eRec.pkmax);
                eInfo.MaxSPLTime = eRec.tmax;
                eInfo.NumTHSamples = eRec.ExTHcount;
                eInfo.NumPreTrigTHSamples = eRec.ExTHpretrigger;
                eInfo.NumPostTrigTHSamples = eRec.ExTHposttrigger;
                eInfo.TrigLevel = SlmConvert.VsqTodB(eRec.triglevel);
                // Both time-history overload flags are true for any non-zero flag value, not just
                // the overload bits.
                eInfo.ObaOverLoad = (eRec.flag & (uint)EventFlag.OBA_OVERSTEPPED) != 0;
                eInfo.OverLoad = (eRec.flag & (uint)EventFlag.OVERSTEPPED) != 0;
                eInfo.THOverLoad = eRec.flag != 0;
                eInfo.ObaTHOverLoad = eRec.flag != 0;
                eInfo.SRNumber = eRec.NumSR;
                eInfo.ExcTHIndex = eRec.CurrExTHlocation;

                try
                {
                    eInfo.EventRecordVersion = bi.ver;

                    // Versions up to 3 leave these extended fields unset; errors while copying
                    // them are ignored, so the event is still added.
                    if (bi.ver > 3)
                    {
                        eInfo.StartTimeMicro = eRec.timestamp_usec;
                        eInfo.MaxSPLTimeMicro = eRec.tmax_usec;
                        eInfo.EventTriggerInfo = eRec.trigger;
                        eInfo.TriggerSource = eRec.trigger.source_id;
                        eInfo.TriggerLevel = eRec.trigger.level;
                        eInfo.EventLevelInfo = eRec.levels;
                        eInfo.LAeq = SlmConvert.VsqTodB(eRec.levels.a_leq);
                        eInfo.LAmax = SlmConvert.VsqTodB(eRec.levels.a_lmax);
                        eInfo.LApeak = SlmConvert.VsqTodB(eRec.levels.a_lpeak);
                        eInfo.LCeq = SlmConvert.VsqTodB(eRec.levels.c_leq);
                        eInfo.LCmax = SlmConvert.VsqTodB(eRec.levels.c_lmax);
                        eInfo.LCpeak = SlmConvert.VsqTodB(eRec.levels.c_lpeak);
                        eInfo.LZeq = SlmConvert.VsqTodB(eRec.levels.z_leq);
                        eInfo.LZmax = SlmConvert.VsqTodB(eRec.levels.z_lmax);
                        eInfo.LZpeak = SlmConvert.VsqTodB(eRec.levels.z_lpeak);
                        eInfo.EventWeatherInfo = eRec.weather;
                        eInfo.LMaxWindSpeed = eRec.weather.lmax_wind_speed;
                        eInfo.LMaxWindDir = eRec.weather.lmax_wind_dir;
                        eInfo.MaxWindSpeed = eRec.weather.max_wind_speed;
                        eInfo.MaxWindDir = eRec.weather.max_wind_dir;
                    }
                }
                catch (Exception)
                {
                }
                byte[] eData = new byte[FloatSize];
                Single eVal = 0;

                if ((rec.SlmRec.PurOptions & (int)PurItems.ObaByRecord) > 0)
                {
                    if (rec.SlmRec.ObaBandWidth == ObaBandwidth.OCTAVE || rec.SlmRec.ObaBandWidth == ObaBandwidth.BOTH)
                    {
                        eInfo.FullOctaveLeq = new Single[SlmConstants.FullOctaveBins];
                        eInfo.FullOctaveLMax = new Single[SlmConstants.FullOctaveBins];
                        for (int xdx = 0; xdx < SlmConstants.FullOctaveBins; ++xdx)
                        {
                            fs.Read(eData, 0, FloatSize);
                            eVal = BitConverter.ToSingle(eData, 0);
                            eInfo.FullOctaveLeq[xdx] = SlmConvert.VsqTodB(eVal);
                        }
                        for (int xdx = 0; xdx < SlmConstants.FullOctaveBins; ++xdx)
                        {
                            fs.Read(eData, 0, FloatSize);
                            eVal = BitConverter.ToSingle(eData, 0);
                            eInfo.FullOctaveLMax[xdx] = SlmConvert.VsqTodB(eVal);
                        }
                    }
                }
                if ((rec.SlmRec.PurOptions & (int)PurItems.TaktMax) > 0)
                {

                    if (rec.SlmRec.ObaBandWidth == ObaBandwidth.THIRD || rec.SlmRec.ObaBandWidth == ObaBandwidth.BOTH)
                    {
                        eInfo.ThirdOctaveLeq = new Single[SlmConstants.ThirdOctaveBins];
                        eInfo.ThirdOctaveLMax = new Single[SlmConstants.ThirdOctaveBins];
                        for (int xdx = 0; xdx < SlmConstants.ThirdOctaveBins; ++xdx)
                        {
                            fs.Read(eData, 0, FloatSize);
                            eVal = BitConverter.ToSingle(eData, 0);
                            eInfo.ThirdOctaveLeq[xdx] = SlmConvert.VsqTodB(eVal);
                        }
                        for (int xdx = 0; xdx < SlmConstants.ThirdOctaveBins; ++xdx)
                        {
                            fs.Read(eData, 0, FloatSize);
                            eVal = BitConverter.ToSingle(eData, 0);
                            eInfo.ThirdOctaveLMax[xdx] = SlmConvert.VsqTodB(eVal);
                        }
                    }
                }
                rec.SlmRec.Events.Add(eInfo);
            }
        }

        /// <summary>
        /// Attaches this block to the first event whose time-history location is within 30 of the
        /// block's running offset, reads that event's samples, and stops. When no event matches,
        /// nothing is read and ParseRecord moves past the block. Each sample is a level, then one
        /// value per spectral band, then, for block versions above 1, wind speed and direction.
        /// With NumSamples of 20, no bands and version 2, 240 bytes are read.
        /// </summary>
        private void ProcessBlockEventTimeHistory(FileStream fs, RecordInfo rec, BlockInfo bi, long ethOffset)
        {
            for (int idx = 0; idx < rec.SlmRec.Events.Count; ++idx)
            {
                EventInfo eInfo = rec.SlmRec.Events[idx];
                if (Math.Abs(eInfo.ExcTHIndex - ethOffset) < 30)
                {
                    eInfo.ETHData.EventTHRecordVersion = bi.ver;
                    // A negative pre-trigger count is treated as zero, so it does not lower the
                    // sample total.
                    if (eInfo.NumPreTrigTHSamples < 0)
                    {
                        eInfo.NumPreTrigTHSamples = 0;
                    }
                    int nSpecTH = rec.SlmRec.ExcdTHSpectra;
                    int nBand = (int)rec.SlmRec.ObaBandWidth;
                    // In RT60 mode spectra are always present, and their band count follows the
                    // RT60 bandwidth.
                    if ((InstrumentMode.Rt60Mode == rec.SlmRec.Mode))
                    {
                        nSpecTH = 1;
                        nBand = (int)rec.SlmRec.Rt60Bandwidth;
                    }

                    byte[] floatData = new byte[FloatSize];
                    Single val = 0;
                    int nSpectraBands = CalcNumSpectra(nSpecTH, nBand);
                    int maxSpecTHRec = (int)(eInfo.NumTHSamples + eInfo.NumPreTrigTHSamples + eInfo.NumPostTrigTHSamples);
                    eInfo.ETHData.SetNumVals(maxSpecTHRec, nSpectraBands);
                    int readSize = eInfo.ETHData.NumSamples;
                    for (int idxTH = 0; idxTH < readSize; ++idxTH)
                    {
                        fs.Read(floatData, 0, FloatSize);
                        val = BitConverter.ToSingle(floatData, 0);
                        eInfo.ETHData.ETHRecs[idxTH].level = SlmConvert.VsqTodB(val);
                        for (int idxBan = 0; idxBan < nSpectraBands; ++idxBan)
                        {
                            fs.Read(floatData, 0, FloatSize);
                            val = BitConverter.ToSingle(floatData, 0);
                            eInfo.ETHData.ETHRecs[idxTH].oba[idxBan] = SlmConvert.VsqTodB(val);
                        }

                        if (bi.ver > 1)
                        {
                            fs.Read(floatData, 0, FloatSize);
                            val = BitConverter.ToSingle(floatData, 0);
                            eInfo.ETHData.ETHRecs[idxTH].wind.max_speed = val;

                            fs.Read(floatData, 0, FloatSize);
                            val = BitConverter.ToSingle(floatData, 0);
                            eInfo.ETHData.ETHRecs[idxTH].wind.direction = val;
                        }
                    }
                    break;
                }
            }
        }

        private void ProcessBlockOverload(FileStream fs, RecordInfo rec, BlockInfo bi)
        {
            Overload_t overload = new Overload_t();
            int readSize = Math.Min(Marshal.SizeOf(overload), bi.dataLen);
            byte[] data = new byte[readSize];
            fs.Read(data, 0, readSize);
            if (bi.dataLen > readSize)      // Put the stream back to the proper place
            {
                fs.Seek(bi.dataLen - readSize, SeekOrigin.Current);
            }

            overload = LDConvert.ByteArrayToStruct<Overload_t>(data, 0);
            rec.SlmRec.OverLoads = overload;

        }

        private void ProcessBlockDailyNoise(FileStream fs, RecordInfo rec, BlockInfo bi)
        {
            DailyNoise_t dailyNoise = new DailyNoise_t();
            int readSize = Math.Min(Marshal.SizeOf(dailyNoise), bi.dataLen);
            byte[] data = new byte[readSize];
            fs.Read(data, 0, readSize);
            if (bi.dataLen > readSize)      // Put the stream back to the proper place
            {
                fs.Seek(bi.dataLen - readSize, SeekOrigin.Current);
            }

            dailyNoise = LDConvert.ByteArrayToStruct<DailyNoise_t>(data, 0);
            rec.SlmRec.DailyNoise = dailyNoise;
        }

        private void ProcessBlockGPS(FileStream fs, RecordInfo rec, BlockInfo bi)
        {
            Gps_t gps = new Gps_t();
            int readSize = Math.Min(Marshal.SizeOf(gps), bi.dataLen);
            byte[] data = new byte[readSize];
            fs.Read(data, 0, readSize);
            if (bi.dataLen > readSize)      // Put the stream back to the proper place
            {
                fs.Seek(bi.dataLen - readSize, SeekOrigin.Current);
            }

            gps = LDConvert.ByteArrayToStruct<Gps_t>(data, 0);
            rec.SlmRec.GPSData = gps;
        }

        /// <summary>
        /// Reads one table of NumStatBins ints per spectral band. The band count is zero when
        /// spectral Ln is off or the bandwidth is zero, and then nothing is read.
        /// </summary>
        private void ProcessBlockSpectralLn(FileStream fs, RecordInfo rec, BlockInfo bi)
        {
            rec.SlmRec.NumOBA = CalcNumSpectra(rec.SlmRec.MeasSpectralLn, (int)rec.SlmRec.ObaBandWidth);
            if (rec.SlmRec.NumOBA > 0)
            {
                rec.SlmRec.SpectralLns = new int[rec.SlmRec.NumOBA, SlmConstants.NumStatBins];
                int siz = FloatSize * SlmConstants.NumStatBins;
                byte[] data = new byte[siz];
                for (int idx = 0; idx < rec.SlmRec.NumOBA; ++idx)
                {
                    fs.Read(data, 0, siz);
                    for (int jdx = 0; jdx < SlmConstants.NumStatBins; ++jdx)
                    {
                        // The buffer is sized with FloatSize and read with an IntSize stride; both
                        // are four bytes.
                        rec.SlmRec.SpectralLns[idx, jdx] = BitConverter.ToInt32(data, jdx * IntSize);
                    }
                }
            }
        }

        private void ProcessBlockWeather(FileStream fs, RecordInfo rec, BlockInfo bi)
        {
            WeatherData_t wx = new WeatherData_t();
            int readSize = Math.Min(Marshal.SizeOf(wx), bi.dataLen);
            byte[] data = new byte[readSize];
            fs.Read(data, 0, readSize);
            if (bi.dataLen > readSize)
            {
                fs.Seek(bi.dataLen - readSize, SeekOrigin.Current);
            }

            wx = LDConvert.ByteArrayToStruct<WeatherData_t>(data, 0);
            rec.SlmRec.Weather = wx;
        }

        /// <summary>
        /// Handles both interval block types. Each record is an SlmLevels_t followed by Level_t
        /// entries for the full- and third-octave bands that the bandwidth includes. Records are
        /// taken in equal shares of the payload for the header's record count, expanded with
        /// ExpandSimple and appended. When the bands take up a whole share nothing is decoded.
        /// </summary>
        private void ProcessBlockIntervals(FileStream fs, RecordInfo rec, BlockInfo bi)
        {
            SlmLevels_t lev = new SlmLevels_t();
            int levSiz = Marshal.SizeOf(lev);
            int bandSiz = Marshal.SizeOf(new Level_t());
            int numOba11 = 0;
            int numOba13 = 0;
            if (rec.SlmRec.ObaBandWidth == ObaBandwidth.OCTAVE || rec.SlmRec.ObaBandWidth == ObaBandwidth.BOTH)
            {
                numOba11 = SlmConstants.FullOctaveBins;
            }
            if (rec.SlmRec.ObaBandWidth == ObaBandwidth.THIRD || rec.SlmRec.ObaBandWidth == ObaBandwidth.BOTH)
            {
                numOba13 = SlmConstants.ThirdOctaveBins;
            }

            // Each record is an SlmLevels_t followed by its 1/1 and 1/3 octave bands
            int bandBytes = (numOba11 + numOba13) * bandSiz;
            int bytesPerRec = bi.dataLen / bi.numRecords;
            int baseRecSize = bytesPerRec - bandBytes;
            if (baseRecSize > 0)
            {
                int readSize = Math.Min(levSiz, baseRecSize);
                byte[] data = new byte[readSize];
                byte[] bandData = new byte[bandBytes];
                for (int idx = 0; idx < bi.numRecords; ++idx)
                {
                    fs.Read(data, 0, readSize);
                    lev = LDConvert.ByteArrayToStruct<SlmLevels_t>(data, 0);
                    if (baseRecSize > readSize)
                    {
                        fs.Seek(baseRecSize - readSize, SeekOrigin.Current);
                    }

                    fs.Read(bandData, 0, bandBytes);
                    Level_t[] lev11 = new Level_t[SlmConstants.FullOctaveBins];
                    Level_t[] lev13 = new Level_t[SlmConstants.ThirdOctaveBins];
                    for (int jdx = 0; jdx < numOba11; ++jdx)
                    {
                        lev11[jdx] = LDConvert.ByteArrayToStruct<Level_t>(bandData, jdx * bandSiz);
                    }
                    for (int jdx = 0; jdx < numOba13; ++jdx)
                    {
                        lev13[jdx] = LDConvert.ByteArrayToStruct<Level_t>(bandData, (numOba11 + jdx) * bandSiz);
                    }

                    slm2 allData = new slm2();
                    ExpandSimple(rec, ref allData, lev, lev11, lev13);
                    rec.SlmRec.Intervals.Add(allData);
                }
            }

            // The stream always ends at the payload end, however many records were decoded.
            fs.Seek(bi.dataStart + bi.dataLen, SeekOrigin.Begin);
        }

        private void ProcessBlockNoiseFloor(FileStream fs, RecordInfo rec, BlockInfo bi)
        {
            NoiseFloor_t floor = new NoiseFloor_t();
            int readSize = Math.Min(Marshal.SizeOf(floor), bi.dataLen);
            byte[] data = new byte[readSize];
            fs.Read(data, 0, readSize);
            if (bi.dataLen > readSize)
            {
                fs.Seek(bi.dataLen - readSize, SeekOrigin.Current);
            }

            floor = LDConvert.ByteArrayToStruct<NoiseFloor_t>(data, 0);
            rec.SlmRec.NoiseFloor = floor;
        }

        /// <summary>
        /// Stores the calibration history and then lets the record derive its calibration data from
        /// it.
        /// </summary>
        private void ProcessBlockCalHistory(FileStream fs, RecordInfo rec, BlockInfo bi)
        {
            CalHistory2_t ch2 = new CalHistory2_t();
            int chSiz = Marshal.SizeOf(ch2);
            int readSize = Math.Min(chSiz, bi.dataLen);

            byte[] data = new byte[readSize];
            fs.Read(data, 0, readSize);
            if (bi.dataLen > readSize)      // Put the stream back to the proper place
            {
                fs.Seek(bi.dataLen - readSize, SeekOrigin.Current);
            }

            ch2 = LDConvert.ByteArrayToStruct<CalHistory2_t>(data, 0);
            rec.SlmRec.CalHistory = ch2;
            rec.SlmRec.InitCalHistoryData();
        }

        /// <summary>
        /// Reads the calibration-check struct, then re-reads the standard levels: CalHists floats
        /// placed right after CalHists CalData2_t entries from the payload start. Afterwards it
        /// puts the stream back where the struct read left it.
        /// </summary>
        private void ProcessBlockCalCheckHistory(FileStream fs, RecordInfo rec, BlockInfo bi)
        {
            CalCheckHistory_t cal = new CalCheckHistory_t();
            int calSiz = Marshal.SizeOf(cal);
            int readSize = Math.Min(calSiz, bi.dataLen);
            byte[] data = new byte[readSize];
            fs.Read(data, 0, readSize);
            if (bi.dataLen > readSize)  // Put the stream back to the proper place
            {
                fs.Seek(bi.dataLen - readSize, SeekOrigin.Current);
            }

            cal = LDConvert.ByteArrayToStruct<CalCheckHistory_t>(data, 0);

            // The standard levels follow the CalData2_t array, whose size is assumed
            // never to change.

            long posnSav = fs.Position;
            long seekPos = bi.dataStart;
            seekPos += ((Marshal.SizeOf(new CalData2_t()) * SlmConstants.CalHists));

            fs.Seek(seekPos, SeekOrigin.Begin);
            byte[] fdata = new byte[FloatSize];
            Single tVal = 0;
            for (int idx = 0; idx < SlmConstants.CalHists; ++idx)
            {
                fs.Read(fdata, 0, FloatSize);
                tVal = BitConverter.ToSingle(fdata, 0);
                cal.standardLevel[idx] = tVal;
            }

            if (posnSav != fs.Position)
            {
                fs.Seek(posnSav, SeekOrigin.Begin);
            }

            rec.SlmRec.CalCheckHistory = cal;

        }

        private void ProcessBlockEnvPreampInfo(FileStream fs, RecordInfo rec, BlockInfo bi)
        {
            EnvPreampInfo_t envInfo = new EnvPreampInfo_t();
            int readSize = Math.Min(Marshal.SizeOf(envInfo), bi.dataLen);
            byte[] data = new byte[readSize];
            fs.Read(data, 0, readSize);
            if (bi.dataLen > readSize)  // Put the stream back to the proper place
            {
                fs.Seek(bi.dataLen - readSize, SeekOrigin.Current);
            }

            envInfo = LDConvert.ByteArrayToStruct<EnvPreampInfo_t>(data, 0);
            rec.SlmRec.EnvPreampInfo = envInfo;
        }

        private void ProcessBlockEnvPreampData(FileStream fs, RecordInfo rec, BlockInfo bi)
        {
            EnvPreampData_t envData = new EnvPreampData_t();
            int readSize = Math.Min(Marshal.SizeOf(envData), bi.dataLen);
            byte[] data = new byte[readSize];
            fs.Read(data, 0, readSize);
            if (bi.dataLen > readSize)  // Put the stream back to the proper place
            {
                fs.Seek(bi.dataLen - readSize, SeekOrigin.Current);
            }

            envData = LDConvert.ByteArrayToStruct<EnvPreampData_t>(data, 0);
            rec.SlmRec.EnvPreampData = envData;
        }

        /// <summary>
        /// Fills the averaged RT60 result: counts and positions, then the band layout from the band
        /// count (third-octave only, octave only, or 0 for any other count), then ThirdOctaveBins
        /// values for each measurement. The Cu values fill both the Cu and Cu30 slots. The Rt60
        /// record is filled on a local and assigned back at the end.
        /// </summary>
        private void ProcessBlockRaT2(FileStream fs, RecordInfo rec, BlockInfo bi)
        {
            Rt60_AverageT2_t averageT2 = new Rt60_AverageT2_t();
            int dataSiz = Marshal.SizeOf(averageT2);
            int blockLen = Math.Min(dataSiz, bi.dataLen);
            byte[] data = new byte[blockLen];
            fs.Read(data, 0, blockLen);
            if (bi.dataLen > blockLen)
            {
                fs.Seek(bi.dataLen - blockLen, SeekOrigin.Current);
            }
            averageT2 = LDConvert.ByteArrayToStruct<Rt60_AverageT2_t>(data, 0);

            rec.SlmRec.P1.Rx.T2.TotalCount = averageT2.com.totalCount;
            rec.SlmRec.P1.Rx.T2.AverageCount = averageT2.com.averageCount;
            rec.SlmRec.P1.Rx.T2.Positions = averageT2.com.positions;
            Rt60Bandwidth eFreqBands = 0;
            if (SlmConstants.ThirdOctaveBins == averageT2.com.numFreqBands)
            {
                eFreqBands = (Rt60Bandwidth)RT60Bandwidth.THIRD_OCTAVE_ONLY;
            }
            else if (SlmConstants.FullOctaveBins == averageT2.com.numFreqBands)
            {
                eFreqBands = (Rt60Bandwidth)RT60Bandwidth.OCTAVE_ONLY;
            }
            rec.SlmRec.P1.Rx.T2.Bandwidth = (int)eFreqBands;
            rec.SlmRec.P1.Rx.T2.SetMaxBins();

            rec.SlmRec.P1.Rx.T2.IncludeInAvg = averageT2.T2.includedInAvg != 0;
            rec.SlmRec.P1.Rx.T2.Position = averageT2.T2.position;
            rec.SlmRec.P1.Rx.T2.SubType = MeasureSubType.MeasurementT2;

            Rt60Record_t rt60 = rec.SlmRec.P1.Rx.T2.Rt60;
            rt60.recType = MeasureSubType.MeasurementT2;

            Array.Copy(averageT2.T2.Leq, rt60.stAvg.stSam.data[(int)Rt60Measurement.Leq].sample, SlmConstants.ThirdOctaveBins);
            Array.Copy(averageT2.T2.Lmax, rt60.stAvg.stSam.data[(int)Rt60Measurement.Lmax].sample, SlmConstants.ThirdOctaveBins);
            Array.Copy(averageT2.T2.Lbk, rt60.stAvg.stSam.data[(int)Rt60Measurement.Lbk].sample, SlmConstants.ThirdOctaveBins);
            Array.Copy(averageT2.T2.EDT, rt60.stAvg.stSam.data[(int)Rt60Measurement.EDT].sample, SlmConstants.ThirdOctaveBins);
            Array.Copy(averageT2.T2.T20, rt60.stAvg.stSam.data[(int)Rt60Measurement.T20].sample, SlmConstants.ThirdOctaveBins);
            Array.Copy(averageT2.T2.T30, rt60.stAvg.stSam.data[(int)Rt60Measurement.T30].sample, SlmConstants.ThirdOctaveBins);
            Array.Copy(averageT2.T2.Cu, rt60.stAvg.stSam.data[(int)Rt60Measurement.Cu].sample, SlmConstants.ThirdOctaveBins);
            Array.Copy(averageT2.T2.Cu, rt60.stAvg.stSam.data[(int)Rt60Measurement.Cu30].sample, SlmConstants.ThirdOctaveBins);
            Array.Copy(averageT2.T2.NL_T20, rt60.stAvg.stSam.data[(int)Rt60Measurement.NL20].sample, SlmConstants.ThirdOctaveBins);
            Array.Copy(averageT2.T2.NL_T30, rt60.stAvg.stSam.data[(int)Rt60Measurement.NL30].sample, SlmConstants.ThirdOctaveBins);
            Array.Copy(averageT2.T2.SD_T20, rt60.stAvg.stSam.data[(int)Rt60Measurement.SD20].sample, SlmConstants.ThirdOctaveBins);
            Array.Copy(averageT2.T2.SD_T30, rt60.stAvg.stSam.data[(int)Rt60Measurement.SD30].sample, SlmConstants.ThirdOctaveBins);
            Array.Copy(averageT2.decaysPerPosition, rt60.stAvg.decaysPerPosition, SlmConstants.MaxDecaysPerPosition);

            rec.SlmRec.P1.Rx.T2.Rt60 = rt60;
        }

        /// <summary>
        /// Reads pairs of an Exceedance_t and an Rt60_SampleT2WithLimits_t, as many whole pairs as
        /// the payload holds. Each pair is added as an event with its single-decay RT60 data and
        /// band limit points. Any trailing bytes are left for ParseRecord to skip.
        /// </summary>
        private void ProcessBlockRaRt60Record(FileStream fs, RecordInfo rec, BlockInfo bi)
        {
            Exceedance_t exceedance = new Exceedance_t();
            int recLen = Marshal.SizeOf(exceedance);
            int blockLen = Math.Min(recLen, bi.dataLen);
            byte[] data = new byte[blockLen];

            Rt60_SampleT2WithLimits_t t = new Rt60_SampleT2WithLimits_t();
            int t2Len = Marshal.SizeOf(t);

            int oneRec = recLen + t2Len;
            int recs = bi.dataLen / oneRec;
            EventInfo eInfo = null;
            for (var idx = 0; idx < recs; ++idx)
            {
                eInfo = new EventInfo();
                fs.Read(data, 0, blockLen);

                exceedance = LDConvert.ByteArrayToStruct<Exceedance_t>(data, 0);
                eInfo.Id = idx;
                eInfo.THIndex = exceedance.THrecord;
                eInfo.StartTime = exceedance.timestamp;
                eInfo.Duration = exceedance.duration;
                eInfo.Leq = SlmConvert.VsqTodB(exceedance.level);
                eInfo.MaxSPL = SlmConvert.VsqTodB(exceedance.max);
                eInfo.PeakMax = SlmConvert.VsqTodB(exceedance.pkmax);
                eInfo.MaxSPLTime = exceedance.tmax;
                eInfo.NumTHSamples = exceedance.ExTHcount;
                eInfo.NumPreTrigTHSamples = exceedance.ExTHpretrigger;
                eInfo.NumPostTrigTHSamples = exceedance.ExTHposttrigger;
                eInfo.TrigLevel = SlmConvert.VsqTodB(exceedance.triglevel);
                eInfo.ObaOverLoad = (exceedance.flag & (uint)EventFlag.OBA_OVERSTEPPED) != 0;
                eInfo.OverLoad = (exceedance.flag & (uint)EventFlag.OVERSTEPPED) != 0;
                eInfo.THOverLoad = exceedance.flag != 0;
                eInfo.ObaTHOverLoad = exceedance.flag != 0;
                eInfo.SRNumber = exceedance.NumSR;
                eInfo.ExcTHIndex = exceedance.CurrExTHlocation;

                byte[] trgData = new byte[t2Len];
                fs.Read(trgData, 0, t2Len);
                t = LDConvert.ByteArrayToStruct<Rt60_SampleT2WithLimits_t>(trgData, 0);

                eInfo.T2.Bandwidth = (int)rec.SlmRec.Rt60Bandwidth;
                eInfo.T2.SetMaxBins();

                eInfo.T2.IncludeInAvg = t.T2.includedInAvg != 0;
                eInfo.T2.Position = t.T2.position;
                eInfo.T2.SubType = MeasureSubType.MeasurementT1;

                Rt60Record_t rt60 = eInfo.T2.Rt60;
                rt60.recType = MeasureSubType.MeasurementT1;

                Array.Copy(t.T2.Leq, rt60.stSpl.stSam.data[(int)Rt60Measurement.Leq].sample, SlmConstants.ThirdOctaveBins);
                Array.Copy(t.T2.Lmax, rt60.stSpl.stSam.data[(int)Rt60Measurement.Lmax].sample, SlmConstants.ThirdOctaveBins);
                Array.Copy(t.T2.Lbk, rt60.stSpl.stSam.data[(int)Rt60Measurement.Lbk].sample, SlmConstants.ThirdOctaveBins);
                Array.Copy(t.T2.EDT, rt60.stSpl.stSam.data[(int)Rt60Measurement.EDT].sample, SlmConstants.ThirdOctaveBins);
                Array.Copy(t.T2.T20, rt60.stSpl.stSam.data[(int)Rt60Measurement.T20].sample, SlmConstants.ThirdOctaveBins);
                Array.Copy(t.T2.T30, rt60.stSpl.stSam.data[(int)Rt60Measurement.T30].sample, SlmConstants.ThirdOctaveBins);
                Array.Copy(t.T2.Cu, rt60.stSpl.stSam.data[(int)Rt60Measurement.Cu].sample, SlmConstants.ThirdOctaveBins);
                Array.Copy(t.T2.Cu, rt60.stSpl.stSam.data[(int)Rt60Measurement.Cu30].sample, SlmConstants.ThirdOctaveBins);
                Array.Copy(t.T2.NL_T20, rt60.stSpl.stSam.data[(int)Rt60Measurement.NL20].sample, SlmConstants.ThirdOctaveBins);
                Array.Copy(t.T2.NL_T30, rt60.stSpl.stSam.data[(int)Rt60Measurement.NL30].sample, SlmConstants.ThirdOctaveBins);
                Array.Copy(t.T2.SD_T20, rt60.stSpl.stSam.data[(int)Rt60Measurement.SD20].sample, SlmConstants.ThirdOctaveBins);
                Array.Copy(t.T2.SD_T30, rt60.stSpl.stSam.data[(int)Rt60Measurement.SD30].sample, SlmConstants.ThirdOctaveBins);

                for (var idxP = 0; idxP < SlmConstants.ThirdOctaveBins; ++idxP)
                {
                    rt60.stSpl.stLim[idxP].startPoint = t.idxPts[idxP].startPoint;
                    rt60.stSpl.stLim[idxP].twentydBPoint = t.idxPts[idxP].twentydBPoint;
                    rt60.stSpl.stLim[idxP].thirtydBPoint = t.idxPts[idxP].thirtydBPoint;
                    rt60.stSpl.stLim[idxP].stopPoint = t.idxPts[idxP].stopPoint;
                }

                eInfo.T2.Rt60 = rt60;
                rec.SlmRec.Events.Add(eInfo);
            }
        }

        /// <summary>
        /// Loads the by-time decay spectra: the band layout from the band count, then, only when
        /// InitByTimeAverage reports the average was set up, up to sampleCount samples per band,
        /// capped at NumRt60TimeSamples, plus the limit points.
        /// </summary>
        private void ProcessBlockRaAbtsLevel(FileStream fs, RecordInfo rec, BlockInfo bi)
        {
            ByTimeSpectraLevel_t byTime = new ByTimeSpectraLevel_t();
            int datLen = Marshal.SizeOf(byTime);
            int readLen = Math.Min(datLen, bi.dataLen);
            byte[] data = new byte[readLen];
            fs.Read(data, 0, readLen);
            if (bi.dataLen > readLen)
            {
                fs.Seek(bi.dataLen - readLen, SeekOrigin.Current);
            }

            byTime = LDConvert.ByteArrayToStruct<ByTimeSpectraLevel_t>(data, 0);
            Rt60Bandwidth eFreqBands = 0;
            if (SlmConstants.ThirdOctaveBins == byTime.numFreqBands)
            {
                eFreqBands = (Rt60Bandwidth)RT60Bandwidth.THIRD_OCTAVE_ONLY;
            }
            else if (SlmConstants.FullOctaveBins == byTime.numFreqBands)
            {
                eFreqBands = (Rt60Bandwidth)RT60Bandwidth.OCTAVE_ONLY;
            }
            rec.SlmRec.P1.Rx.T2.Bandwidth = (int)eFreqBands;
            rec.SlmRec.P1.Rx.T2.SetMaxBins();
            rec.SlmRec.P1.Rx.T2.SampleCount = byTime.sampleCount;
            rec.SlmRec.P1.Rx.T2.InitByTimeAverage();

            if (rec.SlmRec.P1.Rx.T2.ByTimeAverageInitialized)
            {
                Rt60ByTime_t rt60 = rec.SlmRec.P1.Rx.T2.Rt60ByTime;
                int maxBins = rec.SlmRec.P1.Rx.T2.MaxBins;
                for (int idx = 0; idx < maxBins; ++idx)
                {
                    for (int jdx = 0; (jdx < byTime.sampleCount) && (jdx < SlmConstants.NumRt60TimeSamples); ++jdx)
                    {
                        rt60.freq[idx].sample[jdx] = byTime.freq[idx].sample[jdx];
                    }
                    rt60.stLim[idx].startPoint = byTime.idxPts[idx].startPoint;
                    rt60.stLim[idx].twentydBPoint = byTime.idxPts[idx].twentydBPoint;
                    rt60.stLim[idx].thirtydBPoint = byTime.idxPts[idx].thirtydBPoint;
                    rt60.stLim[idx].stopPoint = byTime.idxPts[idx].stopPoint;
                }
            }
        }

        /// <summary>
        /// The payload is an FftInfo_t, then arrSize average levels and arrSize maximum levels as
        /// floats; readSize tracks what was consumed so the rest can be skipped. With arrSize 400
        /// each array takes 1600 bytes. fft is taken again after InitLevelArrays, so the values go
        /// into the arrays that call created.
        /// </summary>
        private void ProcessBlockFftOverallData(FileStream fs, RecordInfo rec, BlockInfo bi)
        {
            FftRecord_t fft = new FftRecord_t();
            int datLen = Marshal.SizeOf(fft.stInfo);
            int readLen = Math.Min(datLen, bi.dataLen);
            int readSize = readLen;     // For error collections
            byte[] data = new byte[readLen];
            fs.Read(data, 0, readLen);

            fft.stInfo = LDConvert.ByteArrayToStruct<FftInfo_t>(data, 0);
            rec.SlmRec.FftOverall.Fft = fft;

            uint arraySize = fft.stInfo.arrSize;
            if (arraySize > 0)
            {
                rec.SlmRec.FftOverall.InitLevelArrays(arraySize);
                fft = rec.SlmRec.FftOverall.Fft;
                datLen = FloatSize * (int)arraySize;
                data = new byte[datLen];
                fs.Read(data, 0, datLen);
                readSize += datLen;
                for (int idx = 0; idx < arraySize; ++idx)
                {
                    fft.stLevels.levelAvg[idx] = BitConverter.ToSingle(data, idx * FloatSize);
                }

                fs.Read(data, 0, datLen);
                readSize += datLen;
                for (int idx = 0; idx < arraySize; ++idx)
                {
                    fft.stLevels.levelMax[idx] = BitConverter.ToSingle(data, idx * FloatSize);
                }
            }

            if (bi.dataLen > readSize)
            {
                fs.Seek(bi.dataLen - readSize, SeekOrigin.Current);
            }

            rec.SlmRec.FftOverall.FrequencySpan = rec.SlmRec.FftFreqSpan;
            rec.SlmRec.FftOverall.NumLines = rec.SlmRec.FftLines;
            rec.SlmRec.FftOverall.Window = rec.SlmRec.FftWindow;
        }

        /// <summary>
        /// Same layout as the overall FFT block, but each block becomes a new MeasureFft appended
        /// to the history.
        /// </summary>
        private void ProcessBlockFftMeasurementHistoryData(FileStream fs, RecordInfo rec, BlockInfo bi)
        {
            FftRecord_t fft = new FftRecord_t();
            int datLen = Marshal.SizeOf(fft.stInfo);
            int readLen = Math.Min(datLen, bi.dataLen);
            int readSize = readLen;
            byte[] data = new byte[readLen];
            fs.Read(data, 0, readLen);

            fft.stInfo = LDConvert.ByteArrayToStruct<FftInfo_t>(data, 0);
            MeasureFft mtFft = new MeasureFft();
            mtFft.Fft = fft;

            uint arraySize = fft.stInfo.arrSize;
            if (arraySize > 0)
            {
                mtFft.InitLevelArrays(arraySize);
                fft = mtFft.Fft;
                datLen = FloatSize * (int)arraySize;
                data = new byte[datLen];
                fs.Read(data, 0, datLen);
                readSize += datLen;
                for (int idx = 0; idx < arraySize; ++idx)
                {
                    fft.stLevels.levelAvg[idx] = BitConverter.ToSingle(data, idx * FloatSize);
                }

                fs.Read(data, 0, datLen);
                readSize += datLen;
                for (int idx = 0; idx < arraySize; ++idx)
                {
                    fft.stLevels.levelMax[idx] = BitConverter.ToSingle(data, idx * FloatSize);
                }
            }

            if (bi.dataLen > readSize)
            {
                fs.Seek(bi.dataLen - readSize, SeekOrigin.Current);
            }

            mtFft.FrequencySpan = rec.SlmRec.FftFreqSpan;
            mtFft.NumLines = rec.SlmRec.FftLines;
            rec.SlmRec.FftHistory.Add(mtFft);
        }

        private void ProcessBlockSystemMetricsData(FileStream fs, RecordInfo rec, BlockInfo bi)
        {
            SystemMetrics_t metrics = new SystemMetrics_t();
            int datLen = Marshal.SizeOf(metrics);
            int readLen = Math.Min(datLen, bi.dataLen);
            byte[] data = new byte[readLen];
            fs.Read(data, 0, readLen);
            if (bi.dataLen > readLen)
            {
                fs.Seek(bi.dataLen - readLen, SeekOrigin.Current);
            }

            metrics = LDConvert.ByteArrayToStruct<SystemMetrics_t>(data, 0);
            rec.SlmRec.SystemMetrics = metrics;
        }

        /// <summary>
        /// Reads the header's count of trigger configurations, each in an equal share of the
        /// payload, skipping any part of a share beyond the struct.
        /// </summary>
        private void ProcessBlockEventTriggers(FileStream fs, RecordInfo rec, BlockInfo bi)
        {
            EventTriggerConfig_t trigger = new EventTriggerConfig_t();
            int datSiz = Marshal.SizeOf(trigger);
            int bytesPerRec = bi.dataLen / bi.numRecords;
            int readLen = Math.Min(datSiz, bytesPerRec);
            byte[] data = new byte[readLen];

            for (int idx = 0; idx < bi.numRecords; ++idx)
            {
                fs.Read(data, 0, readLen);
                trigger = LDConvert.ByteArrayToStruct<EventTriggerConfig_t>(data, 0);
                rec.SlmRec.EventTriggers.Add(trigger);
                if (bytesPerRec > readLen)
                {
                    fs.Seek(bytesPerRec - readLen, SeekOrigin.Current);
                }
            }
        }

        private void ProcessBlockPTBInfo(FileStream fs, RecordInfo rec, BlockInfo bi)
        {
            PTBInfo_t ptbInfo = new PTBInfo_t();
            int datLen = Marshal.SizeOf(ptbInfo);
            int readLen = Math.Min(datLen, bi.dataLen);
            byte[] data = new byte[readLen];
            fs.Read(data, 0, readLen);
            if (bi.dataLen > readLen)
            {
                fs.Seek(bi.dataLen - readLen, SeekOrigin.Current);
            }

            ptbInfo = LDConvert.ByteArrayToStruct<PTBInfo_t>(data, 0);
            rec.SlmRec.PTBInfo = ptbInfo;
        }

        /// <summary>
        /// Treats the whole payload as JSON text and deserializes it by tag. A general block also
        /// copies user, location, job description and note into the record, replacing values read
        /// from a sidecar .meta file.
        /// </summary>
        private void ProcessMetaBlock(FileStream fs, RecordInfo rec, BlockInfo bi)
        {
            byte[] data = new byte[bi.dataLen];
            fs.Read(data, 0, bi.dataLen);
            string jsonStr = LDConvert.ByteArrayToString(data);

            switch (bi.type)
            {
                case BlockTag.GeneralMetaBlock_Tag:
                    rec.SlmRec.MetaRec.GeneralBlock = JsonConvert.DeserializeObject<MetaData.GeneralMetaBlock>(jsonStr);
                    rec.SlmRec.User = rec.SlmRec.MetaRec.GeneralBlock.GeneralInfo.User;
                    rec.SlmRec.Location = rec.SlmRec.MetaRec.GeneralBlock.GeneralInfo.Location;
                    rec.SlmRec.JobDescription = rec.SlmRec.MetaRec.GeneralBlock.GeneralInfo.JobDescription;
                    rec.SlmRec.Note = rec.SlmRec.MetaRec.GeneralBlock.GeneralInfo.Note;
                    break;

                case BlockTag.EditBandsMetaBlock_Tag:
                    rec.SlmRec.MetaRec.EditBandBlock = JsonConvert.DeserializeObject<MetaData.EditBandMetaBlock>(jsonStr);
                    break;

                case BlockTag.ChartMetaBlock_Tag:
                    rec.SlmRec.MetaRec.ChartBlock = JsonConvert.DeserializeObject<MetaData.ChartMetaBlock>(jsonStr);
                    break;

                case BlockTag.SoundRecordsMetaBlock_Tag:
                    rec.SlmRec.MetaRec.SoundRecordBlock = JsonConvert.DeserializeObject<MetaData.SoundRecordMetaBlock>(jsonStr);
                    break;

                case BlockTag.ManifestBlock_Tag:
                    fs.Position = fs.Length;    // forces the AppendMetaBlocks() method to break from the while loop
                    break;
            }
        }

        /// <summary>
        /// Logs a block's header position and full length in the record's manifest. With unique
        /// set, the default, every earlier entry with the same tag is removed first, so a record
        /// with five audio blocks lists only the last one.
        /// </summary>
        private void AddManifestMetaBlock(FileStream fs, RecordInfo rec, BlockInfo bi, bool unique = true)
        {
            MetaBlockInfo mbi = null;
            if (unique)
            {
                IList<MetaBlockInfo> blockInfo = rec.SlmRec.MetaRec.ManifestBlock.BlockList;
                do
                {
                    mbi = blockInfo.FirstOrDefault(x => x.BlockTag == bi.type);
                    if (mbi != null)
                    {
                        blockInfo.Remove(mbi);
                    }
                } while (mbi != null);
            }

            mbi = new MetaBlockInfo()
            {
                BlockTag = bi.type,
                Offset = bi.start,
                Length = bi.len
            };

            rec.SlmRec.MetaRec.ManifestBlock.BlockList.Add(mbi);
        }

        /// <summary>
        /// Min and max always come from the chosen detector, fast when unknown. The overall value
        /// comes from the linear level under RMS integration and from the detector otherwise. All
        /// three are stored in decibels at index nDx.
        /// </summary>
        private void LoadSpectraData(ref SpectraInfo_t Spectra, DetectorId detector, int nDx, Detector_t Det, IntegrationMethod integration)
        {
            Level_t detectorLevel;
            switch (detector)
            {
                case DetectorId.MeasurementItemSEA_Impulse:
                    detectorLevel = Det.impulse;
                    break;

                case DetectorId.MeasurementItemSEA_Fast:
                    detectorLevel = Det.fast;
                    break;

                case DetectorId.MeasurementItemSEA_Slow:
                    detectorLevel = Det.slow;
                    break;

                default:
                    detectorLevel = Det.fast;
                    break;
            }

            Level_t level;
            if (integration == IntegrationMethod.Rms)
            {
                level = Det.linear;
            }
            else
            {
                level = detectorLevel;
            }

            Spectra.minSpectra[nDx] = SlmConvert.VsqTodB(detectorLevel.min);
            Spectra.overallSpectra[nDx] = SlmConvert.VsqTodB(level.level);
            Spectra.maxSpectra[nDx] = SlmConvert.VsqTodB(detectorLevel.max);
        }

        /// <summary>
        /// Returns the band count for a spectral setting: zero unless both arguments are positive,
        /// the full-octave count for octave bandwidth, and the third-octave count for any other
        /// positive value.
        /// </summary>
        private int CalcNumSpectra(int spectra, int bandwidth)
        {
            int res = 0;
            if ((spectra > 0) && (bandwidth > 0))
            {
                res = (bandwidth == (int)FilterBandwidth.OCTAVE) ? SlmConstants.FullOctaveBins : SlmConstants.ThirdOctaveBins;
            }
            return res;
        }

        /// <summary>
        /// Adds up the marshaled sizes of a run of setting wrappers to give a byte offset. Only the
        /// number and types of the entries affect the result, so adding, removing or retyping one
        /// changes it. The marker-name and dose-use arrays both use NumMarkers entries.
        /// </summary>
        private long GetPercentileOffset()
        {
            long pOffset = 0;
            pOffset += Marshal.SizeOf(new set_UnsignedInt());       // rmsWeighting
            pOffset += Marshal.SizeOf(new set_String());            // setupName
            pOffset += Marshal.SizeOf(new set_UnsignedInt());       // interval time
            pOffset += Marshal.SizeOf(new set_UnsignedInt());       // ignorePeaksEnable
            pOffset += Marshal.SizeOf(new set_Enum());              // bandWidth
            pOffset += Marshal.SizeOf(new set_Float());             // gain
            pOffset += Marshal.SizeOf(new set_Enum());              // compression
            pOffset += Marshal.SizeOf(new set_UnsignedInt());       // wind scale
            pOffset += Marshal.SizeOf(new set_UnsignedInt());       // wind units
            pOffset += Marshal.SizeOf(new set_Enum());
            pOffset += Marshal.SizeOf(new set_Enum());
            pOffset += Marshal.SizeOf(new set_UnsignedInt());
            pOffset += Marshal.SizeOf(new set_Enum());
            pOffset += Marshal.SizeOf(new set_UnsignedInt());
            pOffset += Marshal.SizeOf(new set_UnsignedInt());
            pOffset += Marshal.SizeOf(new set_UnsignedInt());
            pOffset += Marshal.SizeOf(new set_UnsignedInt());
            pOffset += Marshal.SizeOf(new set_UnsignedInt());
            pOffset += Marshal.SizeOf(new set_Enum());
            pOffset += Marshal.SizeOf(new set_UnsignedInt());
            pOffset += Marshal.SizeOf(new set_UnsignedInt());
            pOffset += Marshal.SizeOf(new set_Enum());
            pOffset += Marshal.SizeOf(new set_UnsignedInt());
            pOffset += Marshal.SizeOf(new set_UnsignedInt());
            pOffset += Marshal.SizeOf(new set_Enum());
            pOffset += Marshal.SizeOf(new set_Enum());
            pOffset += Marshal.SizeOf(new set_Enum());
            pOffset += Marshal.SizeOf(new set_UnsignedInt());
            pOffset += Marshal.SizeOf(new set_UnsignedInt());
            pOffset += Marshal.SizeOf(new set_Enum());
            pOffset += Marshal.SizeOf(new set_UnsignedInt());
            pOffset += Marshal.SizeOf(new set_Enum());
            pOffset += Marshal.SizeOf(new set_Enum());
            pOffset += Marshal.SizeOf(new set_Enum());
            pOffset += Marshal.SizeOf(new set_Float());
            pOffset += Marshal.SizeOf(new set_Enum());
            pOffset += Marshal.SizeOf(new set_UnsignedInt());
            pOffset += Marshal.SizeOf(new set_Enum());

            set_String[] markerNames = new set_String[SlmConstants.NumMarkers];
            pOffset += Marshal.SizeOf(markerNames[0]) * SlmConstants.NumMarkers;            // pre string for time markers

            set_Enum[] doseUse = new set_Enum[SlmConstants.NumMarkers];
            pOffset += Marshal.SizeOf(doseUse[0]) * SlmConstants.NumMarkers;                // dose use
            pOffset += Marshal.SizeOf(new set_UnsignedInt());
            pOffset += Marshal.SizeOf(new set_UnsignedInt());
            pOffset += Marshal.SizeOf(new set_UnsignedInt());
            pOffset += Marshal.SizeOf(new set_UnsignedInt());
            pOffset += Marshal.SizeOf(new set_UnsignedInt());
            pOffset += Marshal.SizeOf(new set_Float());
            pOffset += Marshal.SizeOf(new set_Float());
            pOffset += Marshal.SizeOf(new set_Enum());
            pOffset += Marshal.SizeOf(new set_UnsignedInt());
            pOffset += Marshal.SizeOf(new set_UnsignedInt());
            pOffset += Marshal.SizeOf(new set_Enum());
            pOffset += Marshal.SizeOf(new set_UnsignedInt());
            pOffset += Marshal.SizeOf(new set_Enum());
            pOffset += Marshal.SizeOf(new set_String());
            pOffset += Marshal.SizeOf(new set_Enum());
            pOffset += Marshal.SizeOf(new set_Enum());
            pOffset += Marshal.SizeOf(new set_Enum());
            pOffset += Marshal.SizeOf(new set_Enum());
            pOffset += Marshal.SizeOf(new set_Enum());
            pOffset += Marshal.SizeOf(new set_Int());

            return pOffset;
        }

        /// <summary>
        /// Matches the model string by prefix, ignoring case. Each more specific prefix is tested
        /// before the shorter one it begins with, so it wins. Unmatched models give the default
        /// MeterType.
        /// </summary>
        private MeterType GetMeterType(string val)
        {
            MeterType meterType = default(MeterType);

            if (val.StartsWith("831C", StringComparison.OrdinalIgnoreCase))
            {
                meterType = MeterType.SoundLevelMeter_XC_Model;
            }
            else if (val.StartsWith("831", StringComparison.OrdinalIgnoreCase)) { meterType = MeterType.SoundLevelMeter_X_Model; }
            else if (val.StartsWith("LxT se", StringComparison.OrdinalIgnoreCase)) { meterType = MeterType.SoundLevelMeter_D_Model; }
            else if (val.StartsWith("LxT", StringComparison.OrdinalIgnoreCase)) { meterType = MeterType.SoundLevelMeter_B_Model; }

            return meterType;
        }
    }
}
