/*
 * Translates a binary measurement file into HvmRecord objects. It scans for record start markers
 * at fixed-length strides, then for each located record decodes a setup block, a raw sample block
 * and a summary block at offsets from the record start. The sample bytes are buffered before the
 * summary is parsed, because their timestamps and circular-buffer start index come from the
 * summary. With autoMerge, each record whose start time equals the previous record's end is folded
 * into the first record of its run and then removed. The result pairs a ServiceReply naming
 * success or the failure class with the collected HvmDataFileInfo.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Text;
using BrireTo.SelmeVex.LDCommon.Core;
using BrireTo.SelmeVex.LDCommon.Legacy;
using BrireTo.SelmeVex.LDCommon.Services;
using BrireTo.SelmeVex.LDCommon.Utilities;
using Newtonsoft.Json;

namespace BrireTo.SelmeVex.LanteNor
{
   /// <summary>
   /// Record geometry values such as RecordLength, SetupSize, MaxDataSectionSize, the section
   /// offsets and FileVersionOffset are used unqualified here and are not declared in this class.
   /// </summary>
   [ExcludeFromCodeCoverage]
   public class Hvm100Translator : HvmTranslatorBase
   {
      #region Private Data

      /// <summary>
      /// Firmware text shared by every record and every later call on this instance. It is filled
      /// only while empty, so the first record that reaches that step sets it for all others.
      /// </summary>
      private string firmwareVersion = string.Empty;

      #endregion

      #region Constructor

      public Hvm100Translator()
      { }

      #endregion

      #region Public Methods and Properties

      /// <summary>
      /// This method translates all records in the file
      /// </summary>
      /// <param name="fileName"></param>
      /// <param name="autoMerge"></param>
      /// <returns></returns>
      public override Tuple<ServiceReply, HvmDataFileInfo> TranslateFileComplete(string fileName, bool autoMerge)
      {
         // Starts as NA with an empty message, and each path below replaces it with a specific
         // response and message.
         ServiceReply reply = new ServiceReply(ServiceResponse.NA, "");

         bool result = true;
         // Stays null when the file is missing, so callers must handle a null second item in that
         // case.
         HvmDataFileInfo dataFileInfo = null;
         bool success = false;
         // FileRegNum of the record processed just before the current one. It closes a merged
         // run's label as "first to last".
         string prevFileRegNum = "0";

         if (!File.Exists(fileName))
         {
            reply.Response = ServiceResponse.FileNotFound;
            reply.Message = $"Error: TranslateFile input file [{fileName}] does not exist";
            result = false;
         }
         if (result)
         {
            string mergeResult = string.Empty;
            dataFileInfo = new HvmDataFileInfo();

            try
            {
               using (FileStream fs = File.OpenRead(fileName))
               {
                  // The length is found by seeking to the end, and the stream is then rewound for
                  // the record scan.
                  fs.Seek(0, SeekOrigin.End);
                  long fileLen = fs.Position;
                  fs.Seek(0, SeekOrigin.Begin);

                  // The expected record count rounds the length ratio, so a file 2.6 record
                  // lengths long gives 3 attempts and one 2.4 long gives 2. Each attempt searches
                  // near i * RecordLength.
                  int nrec = (int)Math.Round((double)fileLen / RecordLength);
                  for (int i = 0; i < nrec; i++)
                  {
                     HvmRecordInfo rec = new HvmRecordInfo();
                     // Each record is located around its own expected offset, so a failed search
                     // does not shift where later records are looked for.
                     rec.StartPos = SearchForRecordBegin(fs, i * RecordLength);
                     // -1 means no marker was found in the 200-byte window. The slot is counted as
                     // bad and left out of RecordList.
                     if (rec.StartPos == -1)
                     {
                        dataFileInfo.BadRecordCount++;
                     }
                     else
                     {
                        // EndPos is inclusive: a record at 0 with length 1000 ends at 999.
                        rec.EndPos = rec.StartPos + RecordLength - 1;
                        dataFileInfo.RecordList.Add(rec);
                     }
                  }
                  // Remove merged records from the list
                  List<int> removeAt = new List<int>();
                  // Matches the visited record's index in RecordList, so the indices collected in
                  // removeAt line up with the list.
                  int recordNumber = 0;
                  // Index of the first record of the current contiguous run. Samples from merged
                  // records are appended to that record.
                  int prevRecordNumber = 0;
                  // Counts breaks between runs, so the record count after merging is
                  // newRecordCount + 1.
                  int newRecordCount = 0;
                  // List size before any removal, used in the merge summary message.
                  int origSize = dataFileInfo.RecordList.Count;
                  // A merge message is produced only when merging was requested and there are at
                  // least two records.
                  if (autoMerge && dataFileInfo.RecordList.Count > 1)
                  {
                     mergeResult = "MergeResult: ";
                  }

                  // Success needs at least one located record. Each record that passes the setup
                  // step then ANDs its parse outcome into it; records whose setup check fails skip
                  // the body and leave it unchanged.
                  success = dataFileInfo.RecordList.Count > 0;
                  foreach (HvmRecordInfo recordInfo in dataFileInfo.RecordList)
                  {
                     ReadMetaData(recordInfo.HvmRec, fileName);
                     // Every section is found by seeking relative to StartPos, so each record is
                     // parsed regardless of where the previous one left the stream.
                     fs.Seek(recordInfo.StartPos, SeekOrigin.Begin);
                     result = ProcessSetupSection(fs, recordInfo.HvmRec);
                     if (result)
                     {
                        // Get the max Limited Run time (must be read from the data file since it changes based on record length - not from the setupstruct)
                        int runTime = ReadMaxLimitedRunTimeFromFile(fs, recordInfo);

                        // The slot count is the clamped run time divided by the averaging time,
                        // truncated: 240 s at a 1 s average gives 240 slots, and 100 s at a 30 s
                        // average gives 3.
                        recordInfo.HvmRec.NumberOfTimeSlots = (int)(runTime / recordInfo.HvmRec.IntervalTime.GetHvmAverageTime());

                        // The register number is a single byte at FileRegisterOffset, kept as
                        // decimal text (byte 7 becomes "7"). The merge labels compare it as text.
                        fs.Seek(recordInfo.StartPos + FileRegisterOffset, SeekOrigin.Begin);
                        byte[] regBytes = new byte[1];
                        fs.Read(regBytes, 0, 1);
                        recordInfo.HvmRec.FileRegNum = $"{regBytes[0]}";
                        string fileRec = $"HVM1_{recordInfo.HvmRec.SerialNumber:N5}_R{recordInfo.HvmRec.FileRegNum}";
                        recordInfo.HvmRec.FileName = fileRec;
                        recordInfo.HvmRec.PathFileName = fileName;
                        // ReadFwVersionFromFile reads from the file tail and moves the stream,
                        // which is why the sample block is then located with an absolute seek.
                        if (string.IsNullOrEmpty(firmwareVersion))
                        {
                           ReadFwVersionFromFile(fs);
                        }
                        recordInfo.HvmRec.FwVersion = firmwareVersion;
                        // The sample block starts right after the setup block, shifted one byte
                        // when the record marker was 53.
                        fs.Seek(recordInfo.StartPos + SetupSize + FileVersionOffset, SeekOrigin.Begin);
                        // Bytes to read are slots × (8 values with peaks, else 4) ×
                        // BytesPerSample. For example, 120 slots with peaks at 2 bytes per sample
                        // gives 1920 bytes.
                        int size = recordInfo.HvmRec.NumberOfTimeSlots * (recordInfo.HvmRec.StorePeak == StorePeakEn.True ? 4 * 2 : 4) * BytesPerSample;
                        byte[] dataSection = new byte[size];
                        fs.Read(dataSection, 0, size);
                        // The summary sits after the full MaxDataSectionSize area rather than
                        // after the bytes actually read, so its position does not depend on the
                        // slot count.
                        fs.Seek(recordInfo.StartPos + SetupSize + MaxDataSectionSize + FileVersionOffset, SeekOrigin.Begin);
                        // The summary must be parsed before the buffered samples, because it sets
                        // MeasStartTime, TimeHistoryIndex and NumberOfWraps, which
                        // ProcessDataSection uses.
                        result = ProcessLastSection(fs, recordInfo.HvmRec);
                        // Once we have all the data ready (minus translations) then process the data section
                        bool recordParsed = result && ProcessDataSection(fs, dataSection, recordInfo);

                        // Hand-arm A8 generation runs only when sample parsing succeeded, and its
                        // outcome becomes the record's result.
                        if (recordParsed)
                        {
                           recordParsed = GenerateHandArmA8Data(recordInfo.HvmRec);
                        }
                        // One failed record fails the file
                        success &= recordParsed;

                        // Merge the translated Hvm records
                        if (autoMerge && recordNumber > 0)
                        {
                           // A record is contiguous only when its start time equals the previous
                           // record's computed end exactly. Any gap or overlap starts a new run.
                           if (DateTime.Compare(recordInfo.HvmRec.MeasStartTime, prevRecEndTime) == 0)
                           {
                              // HvmRec is same as recordInfo.HvmRec for H1, but will be different for Harmonics1-2
                              HvmRecord prevRec = dataFileInfo.RecordList[prevRecordNumber].HvmRec;
                              // The loop bound is this record's slot count, which matches the
                              // HVMSampleData and TimeStamp entries ProcessDataSection added for
                              // it.
                              for (int i = 0; i < recordInfo.HvmRec.NumberOfTimeSlots; i++)
                              {
                                 H1IntervalData item = new H1IntervalData();
                                 item.RmsX = recordInfo.HvmRec.HVMSampleData[i].RmsX;
                                 item.RmsY = recordInfo.HvmRec.HVMSampleData[i].RmsY;
                                 item.RmsZ = recordInfo.HvmRec.HVMSampleData[i].RmsZ;
                                 item.RmsSum = recordInfo.HvmRec.HVMSampleData[i].RmsSum;
                                 if (prevRec.StorePeak == StorePeakEn.True)
                                 {
                                    item.PeakX = recordInfo.HvmRec.HVMSampleData[i].PeakX;
                                    item.PeakY = recordInfo.HvmRec.HVMSampleData[i].PeakY;
                                    item.PeakZ = recordInfo.HvmRec.HVMSampleData[i].PeakZ;
                                    item.PeakSum = recordInfo.HvmRec.HVMSampleData[i].PeakSum;
                                 }
                                 item.TimeStamp = recordInfo.HvmRec.HVMSampleData[i].TimeStamp;
                                 prevRec.HVMSampleData.Add(item);
                                 prevRec.TimeStamp.Add(recordInfo.HvmRec.TimeStamp[i]);
                              }
                              this.MergeOverallMetrics(recordInfo.HvmRec, prevRec);

                              //Run Time
                              prevRec.RunTimeSeconds += recordInfo.HvmRec.RunTimeSeconds;
                              // Whole-body A8 depends on total run time, so for an Integrate-mode
                              // head it is recomputed from the combined seconds.
                              if (prevRec.Mode == OperatingMode.Integrate)
                              {
                                 prevRec.WholeBodyA8 = GetA8ForWholeBody(prevRec, prevRec.RunTimeSeconds);
                              }
                              // Merged records are only marked here. They are removed after the
                              // loop so that indices held in prevRecordNumber stay valid during
                              // it.
                              removeAt.Add(recordNumber);
                              // Update number of timeSlots
                              prevRec.NumberOfTimeSlots += recordInfo.HvmRec.NumberOfTimeSlots;
                           }
                           else // not merged, these files are non-contiguous
                           {
                              HvmRecord prevRec = dataFileInfo.RecordList[prevRecordNumber].HvmRec;
                              // Closes the previous run's label as "head to previous" unless the
                              // run holds one record. For example, registers 3 and 4 merged give
                              // "3 to 4".
                              prevRec.FileRegNum = prevRec.FileRegNum == prevFileRegNum ? prevRec.FileRegNum : $"{prevRec.FileRegNum} to {prevFileRegNum}"; // Just update the name of the file
                              // The current record becomes the head of a new run.
                              prevRecordNumber = recordNumber;
                              newRecordCount++;
                           }
                           // Special case since we do not know when we reach the end of multiple files
                           if (recordNumber == dataFileInfo.RecordList.Count - 1)
                           {
                              // At the last record, the current run is labeled up to this record's
                              // register. For example, head 3 with 4 and 5 merged ends as "3 to
                              // 5", while an unmerged last record keeps its own number.
                              HvmRecord prevRec = dataFileInfo.RecordList[prevRecordNumber].HvmRec;
                              prevRec.FileRegNum = prevRec.FileRegNum == recordInfo.HvmRec.FileRegNum ? prevRec.FileRegNum : $"{prevRec.FileRegNum} to {recordInfo.HvmRec.FileRegNum}"; // Just update the name of the file
                           }
                        } // End Merge
                     } // End if (result)
                     // Updated after every record, merged or not, from that record's own start
                     // plus run time. The next record is compared against this end; for example, a
                     // start plus 240 s.
                     prevRecEndTime = recordInfo.HvmRec.MeasStartTime.AddSeconds(recordInfo.HvmRec.RunTimeSeconds);
                     prevFileRegNum = recordInfo.HvmRec.FileRegNum;
                     recordNumber++;
                  } // End foreach

                  // Remove the merged records, last first
                  foreach (int item in removeAt.AsEnumerable().Reverse())
                  {
                     // Removing in descending index order keeps the remaining indices valid,
                     // whereas ascending removal would shift the later items.
                     dataFileInfo.RecordList.RemoveAt(item);
                  }

                  // Update results of the merge
                  if (!string.IsNullOrEmpty(mergeResult))
                  {
                     // newRecordCount is 0 when every record joined one run.
                     if (newRecordCount > 0)
                     {
                        // Breaks equal to records minus one means every adjacent pair broke; for
                        // example, 3 records with 2 breaks yield no merge.
                        if (origSize == newRecordCount + 1)
                        {
                           mergeResult += $"Records are non-contiguous and cannot be merged.\n\nNo records were merged.";
                        }
                        else
                        {
                           // For example, 5 records with 1 break collapse into 2 records.
                           mergeResult += $"Some records are non-contiguous and cannot be merged.\n\nMerged {origSize} records into {newRecordCount + 1} new record(s).";
                        }
                     }
                     else
                     {
                        mergeResult += $"Successfully merged {origSize} records.";
                     }
                  }
               }
               // Merge text is appended only on success. A failed file reports a generic parse
               // error instead.
               if (success)
               {
                  reply.Response = ServiceResponse.Success;
                  reply.Message = $"Successfully translated file: [{fileName}].";
                  if (!string.IsNullOrEmpty(mergeResult))
                  {
                     reply.Message += $" {mergeResult}";
                  }
               }
               else
               {
                  reply.Response = ServiceResponse.InvalidFileData;
                  reply.Message = $"Error: parse error occurred";
               }
            }
            catch (OutOfMemoryException) // ODD: error being generated when serializing the exceptions, so catching the 'OutOfMemory' exception
            {
               // Mapped to a dedicated response. dataFileInfo is still returned with whatever had
               // been collected before the failure.
               reply.Response = ServiceResponse.HvmOutOfMemory_014_5705;
               reply.Message = $"An 'Out of Memory' error occurred during file translation. The file was not successfully translated.";
            }
            catch (Exception e)
            {
               // The size error is selected by exact message text, so that text must match the
               // thrower's message exactly.
               if (e.Message == "Invalid file size (record length exceeds filesize)")
               {
                  reply.Response = ServiceResponse.FileInvalidSize;
                  reply.Message = $"{e.Message} - [{fileName}]";
               }
               else if (e.Message.Contains("OutOfMemoryException"))
               {
                  // Out-of-memory conditions surfacing inside another exception's message are
                  // matched by substring.
                  reply.Response = ServiceResponse.HvmOutOfMemory_014_5705;
                  reply.Message = $"An 'Out of Memory' error occurred during file translation. The file was not successfully translated.";
               }
               else  // Any other unexceptted exception
               {
                  reply.Response = ServiceResponse.InvalidFileData;
                  reply.Message = $"Error: failed to translate file [{fileName}]";
               }
            }
         } // End if result
         return new Tuple<ServiceReply, HvmDataFileInfo>(reply, dataFileInfo);
      }

      /// <summary>
      /// Reads structSize bytes from the current stream position and marshals them into setup. Any
      /// exception returns false and leaves setup as the caller passed it.
      /// </summary>
      public bool ReadSetupSection(FileStream fs, ref Setup_t setup, int structSize)
      {
         var result = true;
         try
         {
            byte[] setupSection = new byte[structSize];
            fs.Read(setupSection, 0, structSize);
            setup = LDConvert.ByteArrayToStruct<Setup_t>(setupSection, 0);
         }
         catch
         {
            result = false;
         }

         return result;
      }

      /// <summary>
      /// Same pattern as ReadSetupSection, applied to the summary block at the current stream
      /// position.
      /// </summary>
      public bool ReadSummarySection(FileStream fs, ref Summary_t summary, int structSize)
      {
         var result = true;
         try
         {
            byte[] lastSection = new byte[structSize];
            fs.Read(lastSection, 0, structSize);
            summary = LDConvert.ByteArrayToStruct<Summary_t>(lastSection, 0);
         }
         catch
         {
            result = false;
         }
         return result;
      }

      #endregion

      #region Private Methods

      /// <summary>
      /// Reads the setup section of the record (start of record 52 or 53) and fills in the record settings
      /// </summary>
      /// <param name="fs"></param>
      /// <param name="rec"></param>
      /// <returns></returns>
      private bool ProcessSetupSection(FileStream fs, HvmRecord rec)
      {
         var result = false;

         Setup_t setup = new Setup_t();
         // The size comes from the marshaled layout, so the bytes read match the struct
         // definition.
         int structSize = System.Runtime.InteropServices.Marshal.SizeOf(setup);

         // This read outcome is replaced below: the method returns true only when the
         // start-of-record field is 52 or 53.
         result = ReadSetupSection(fs, ref setup, structSize);

         // PreambleStart is also called StartOfRecord
         if (setup.startOfRecord == 52 || setup.startOfRecord == 53)
         {
            rec.Mode = (OperatingMode)setup.mode;
            rec.IntervalTime = (IntervalTimeEnum)setup.averaging;
            rec.Gain_X = (AxisGain)setup.gainX;
            rec.Gain_Y = (AxisGain)setup.gainY;
            rec.Gain_Z = (AxisGain)setup.gainZ;
            // Duration counts hours and minutes only: 1 h 30 min gives 5400 s.
            rec.Duration = setup.storeTimeHour * 3600;
            rec.Duration += setup.storeTimeMinute * 60;
            rec.Accelerometer = (SensorType)setup.sensor;
            rec.Integration = (IntMethod)setup.integration;
            rec.SelectedUnits = (HvmUnits)setup.selectedUnits;
            rec.SelectedUnitsString = ProcessUnits(rec.SelectedUnits, rec.Integration);
            rec.dBReference = (ReferenceLevel)setup.dbReference;
            // Stored as hundredths, so 140 becomes 1.4. These factors later scale the Aeq values
            // into Aeqk.
            rec.Sum_X = setup.sumX / 100f;
            rec.Sum_Y = setup.sumY / 100f;
            rec.Sum_Z = setup.sumZ / 100f;
            rec.Weight_X = (Weighting)setup.weightX;
            rec.Weight_Y = (Weighting)setup.weightY;
            rec.Weight_Z = (Weighting)setup.weightZ;
            rec.AcDcOut_X = (AcDcOut)setup.acDcOutX;
            rec.AcDcOut_Y = (AcDcOut)setup.acDcOutY;
            rec.AcDcOut_Z = (AcDcOut)setup.acDcOutZ;
            rec.AutoStoreData = (AutoStoreMode)setup.autostore;
            rec.StorePeak = (StorePeakEn)setup.storepeak;
            // Sensitivity is mantissa / 1000 times ten to a signed exponent byte. Mantissa 2500
            // with exponent byte 0xFE (-2) gives 0.025.
            rec.Sensitivity_X = (setup.sensitivityMantX / 1000d) * Math.Pow(10, (sbyte)setup.sensitivityExpX);
            rec.Sensitivity_Y = (setup.sensitivityMantY / 1000d) * Math.Pow(10, (sbyte)setup.sensitivityExpY);
            rec.Sensitivity_Z = (setup.sensitivityMantZ / 1000d) * Math.Pow(10, (sbyte)setup.sensitivityExpZ);
            // Each axis is then passed through FromSpecifiedUnitsToMpS2 with fixed RmsVolt, Dbm600
            // and no-integration arguments.
            rec.Sensitivity_X = rec.Sensitivity_X.FromSpecifiedUnitsToMpS2(HvmUnits.RmsVolt, ReferenceLevel.Dbm600, IntMethod.None);

            rec.Sensitivity_Y = rec.Sensitivity_Y.FromSpecifiedUnitsToMpS2(HvmUnits.RmsVolt, ReferenceLevel.Dbm600, IntMethod.None);
            rec.Sensitivity_Z = rec.Sensitivity_Z.FromSpecifiedUnitsToMpS2(HvmUnits.RmsVolt, ReferenceLevel.Dbm600, IntMethod.None);
            rec.ExposureReference = (ExposureRef)setup.exposureReference;
            result = true;
         }
         return result;
      }

      /// <summary>
      /// This method processes the data section
      /// </summary>
      /// <param name="fs"></param>
      /// <param name="data"></param>
      /// <param name="record"></param>
      /// <returns></returns>
      private bool ProcessDataSection(FileStream fs, byte[] data, HvmRecordInfo record)
      {
         var result = false;

         // Check our bounaries
         var bIndx = 0; // begin index

         // Bytes per slot in the circular buffer: 16 with peaks, where RMS and peak values are
         // interleaved per axis, and 8 without.
         var multiplier = record.HvmRec.StorePeak == StorePeakEn.True ? 16 : 8;
         // Stride between RMS values. With peaks, RMS sits at 0, 4, 8, 12 and peaks at 2, 6, 10,
         // 14; without peaks, RMS sits at 0, 2, 4, 6.
         var peakDataOffset = record.HvmRec.StorePeak == StorePeakEn.True ? 4 : 2;
         // Account for offset start if we have wrapped 
         if (record.HvmRec.NumberOfWraps > 0)
         {
            // After a wrap, reading starts at TimeHistoryIndex so that slots come out in time
            // order.
            bIndx = record.HvmRec.TimeHistoryIndex;
         }

         try
         {
            for (int i = 0; i < record.HvmRec.NumberOfTimeSlots; i++)
            {
               var item = new H1IntervalData();
               // Each sample is stamped at the end of its interval: with a 60 s average, the first
               // sample is MeasStartTime + 60 s.
               var secondsOffset = record.HvmRec.IntervalTime.GetHvmAverageTime() * (i + 1);
               DateTime stamp = record.HvmRec.MeasStartTime.AddSeconds(secondsOffset);
               item.TimeStamp = stamp;
               // Each value is a signed 16-bit integer in machine byte order. GetLevelInMeters
               // turns it into a level, which is then converted to the record's selected units
               // using the sample's time ticks.
               item.RmsX = ConvertUnitsFromMps2(HvmConvert.GetLevelInMeters(BitConverter.ToInt16(data, bIndx * multiplier), record.HvmRec.Integration), record.HvmRec, item.TimeStamp.Ticks);
               item.RmsY = ConvertUnitsFromMps2(HvmConvert.GetLevelInMeters(BitConverter.ToInt16(data, (bIndx * multiplier) + peakDataOffset), record.HvmRec.Integration), record.HvmRec, item.TimeStamp.Ticks);
               item.RmsZ = ConvertUnitsFromMps2(HvmConvert.GetLevelInMeters(BitConverter.ToInt16(data, (bIndx * multiplier) + (peakDataOffset * 2)), record.HvmRec.Integration), record.HvmRec, item.TimeStamp.Ticks);
               item.RmsSum = ConvertUnitsFromMps2(HvmConvert.GetLevelInMeters(BitConverter.ToInt16(data, (bIndx * multiplier) + (peakDataOffset * 3)), record.HvmRec.Integration), record.HvmRec, item.TimeStamp.Ticks);
               if (record.HvmRec.StorePeak == StorePeakEn.True)
               {
                  item.PeakX = ConvertUnitsFromMps2(HvmConvert.GetLevelInMeters(BitConverter.ToInt16(data, (bIndx * multiplier) + 2), record.HvmRec.Integration), record.HvmRec, item.TimeStamp.Ticks);
                  item.PeakY = ConvertUnitsFromMps2(HvmConvert.GetLevelInMeters(BitConverter.ToInt16(data, (bIndx * multiplier) + 6), record.HvmRec.Integration), record.HvmRec, item.TimeStamp.Ticks);
                  item.PeakZ = ConvertUnitsFromMps2(HvmConvert.GetLevelInMeters(BitConverter.ToInt16(data, (bIndx * multiplier) + 10), record.HvmRec.Integration), record.HvmRec, item.TimeStamp.Ticks);
                  item.PeakSum = ConvertUnitsFromMps2(HvmConvert.GetLevelInMeters(BitConverter.ToInt16(data, (bIndx * multiplier) + 14), record.HvmRec.Integration), record.HvmRec, item.TimeStamp.Ticks);
               }
               else // No peak data stored in the file, so use 0.1
               {
                  item.PeakX = 0.1f;
                  item.PeakY = 0.1f;
                  item.PeakZ = 0.1f;
                  item.PeakSum = 0.1f;
               }
               record.HvmRec.LimitRmsAndPeak(item); // Clamp the values to the allowed limits
               record.HvmRec.HVMSampleData.Add(item);
               record.HvmRec.TimeStamp.Add(stamp);
               bIndx++;
               // Wraps the slot index back to 0 once the next slot would start at or past
               // MaxDataSectionSize, so the circular read continues from the buffer start.
               bIndx = bIndx * multiplier >= MaxDataSectionSize ? 0 : bIndx;
            }
            result = true;
         }
         catch (Exception e)
         {
            // Any decoding exception, such as a buffer shorter than the slot count implies, is
            // logged and the method returns false.
            Console.WriteLine($"Error occurred while processing the data section: {e.Message}");
         }
         return result;
      }

      private bool ProcessLastSection(FileStream fs, HvmRecord rec)
      {
         var result = false;
         Summary_t summary = new Summary_t();
         int structSize = System.Runtime.InteropServices.Marshal.SizeOf(summary);
         // This read outcome is overwritten by the try block below. A failed read leaves summary
         // as it was constructed.
         result = ReadSummarySection(fs, ref summary, structSize);
         try
         {
            // The TimeHistoryIndex counts up to 240 for Harmonics and NOT the sample interval (120), so we have to take the modulus.
            rec.TimeHistoryIndex = summary.TimeHistoryIndex % (rec.StorePeak == StorePeakEn.True ? 4 * 30 : 8 * 30);

            // With the modulus above, an index of 130 with peaks stored becomes 130 % 120 = 10.
            // NumberOfWraps > 0 makes ProcessDataSection start from that index.
            rec.NumberOfWraps = summary.NumberofWraps;
            // BCD
            int yearValue = GetDecFromHexByte(summary.Year);
            int monthValue = GetDecFromHexByte(summary.Month);
            int dayValue = GetDecFromHexByte(summary.Day);
            int hourValue = GetDecFromHexByte(summary.Hour);
            int minValue = GetDecFromHexByte(summary.Minute);
            int secValue = GetDecFromHexByte(summary.Second);

            // Two-digit year pivot: 97–99 map into the 1900s, and 0–96 map into the 2000s.
            if (yearValue >= 97)
            {
               yearValue += 1900;
            }
            else
            {
               yearValue += 2000;
            }
            // An impossible date throws here, and the catch turns that into false.
            rec.MeasStartTime = new DateTime(yearValue, monthValue, dayValue, hourValue, minValue, secValue);
            // X axis
            rec.OvAminX = ConvertUnitsFromMps2(HvmConvert.GetLevelInMeters(summary.AminXaxis, rec.Integration), rec, 0);
            rec.OvAmaxX = ConvertUnitsFromMps2(HvmConvert.GetLevelInMeters(summary.AmaxXaxis, rec.Integration), rec, 0);
            rec.OvAmpX = ConvertUnitsFromMps2(HvmConvert.GetLevelInMeters(summary.AmpXaxis, rec.Integration), rec, 0);
            rec.OvAeqX = ConvertUnitsFromMps2(HvmConvert.GetLevelInMeters(summary.AeqXaxis, rec.Integration), rec, 0);
            // Y axis
            rec.OvAminY = ConvertUnitsFromMps2(HvmConvert.GetLevelInMeters(summary.AminYaxis, rec.Integration), rec, 0);
            rec.OvAmaxY = ConvertUnitsFromMps2(HvmConvert.GetLevelInMeters(summary.AmaxYaxis, rec.Integration), rec, 0);
            rec.OvAmpY = ConvertUnitsFromMps2(HvmConvert.GetLevelInMeters(summary.AmpYaxis, rec.Integration), rec, 0);
            rec.OvAeqY = ConvertUnitsFromMps2(HvmConvert.GetLevelInMeters(summary.AeqYaxis, rec.Integration), rec, 0);
            // Z axis
            rec.OvAminZ = ConvertUnitsFromMps2(HvmConvert.GetLevelInMeters(summary.AminZaxis, rec.Integration), rec, 0);
            rec.OvAmaxZ = ConvertUnitsFromMps2(HvmConvert.GetLevelInMeters(summary.AmaxZaxis, rec.Integration), rec, 0);
            rec.OvAmpZ = ConvertUnitsFromMps2(HvmConvert.GetLevelInMeters(summary.AmpZaxis, rec.Integration), rec, 0);
            rec.OvAeqZ = ConvertUnitsFromMps2(HvmConvert.GetLevelInMeters(summary.AeqZaxis, rec.Integration), rec, 0);
            // Sum
            rec.OvAminSum = ConvertUnitsFromMps2(HvmConvert.GetLevelInMeters(summary.AminSum, rec.Integration), rec, 0);
            rec.OvAmaxSum = ConvertUnitsFromMps2(HvmConvert.GetLevelInMeters(summary.AmaxSum, rec.Integration), rec, 0);
            rec.OvAmpSum = ConvertUnitsFromMps2(HvmConvert.GetLevelInMeters(summary.AmpSum, rec.Integration), rec, 0);
            rec.OvAeqSum = ConvertUnitsFromMps2(HvmConvert.GetLevelInMeters(summary.AeqSum, rec.Integration), rec, 0);
            // VDV
            rec.OvVdvX = ConvertUnitsFromMps2(HvmConvert.GetLevelInMeters(summary.AvdvX, rec.Integration), rec, 0);
            rec.OvVdvY = ConvertUnitsFromMps2(HvmConvert.GetLevelInMeters(summary.AvdvY, rec.Integration), rec, 0);
            rec.OvVdvZ = ConvertUnitsFromMps2(HvmConvert.GetLevelInMeters(summary.AvdvZ, rec.Integration), rec, 0);
            rec.OvVdvSum = ConvertUnitsFromMps2(HvmConvert.GetLevelInMeters(summary.AvdvSum, rec.Integration), rec, 0);

            // Each axis's Aeq is scaled by the Sum factor read from the setup block.
            rec.AeqkX = rec.Sum_X * rec.OvAeqX;
            rec.AeqkY = rec.Sum_Y * rec.OvAeqY;
            rec.AeqkZ = rec.Sum_Z * rec.OvAeqZ;

            // Replaces the clamped value from ReadMaxLimitedRunTimeFromFile with the full summary
            // run time; for example, 1 h 2 min 5 s gives 3725 s.
            rec.RunTimeSeconds = summary.RunHours * 3600 + summary.RunMinutes * 60 + summary.RunSeconds;
            // Crest factor and A8 are computed only after RunTimeSeconds is set, because A8 takes
            // the run time.
            if (rec.Mode == OperatingMode.Integrate)
            {
               GetCrestFactorForWholeBody(rec);
               rec.WholeBodyA8 = GetA8ForWholeBody(rec, rec.RunTimeSeconds);
            }
            rec.RunInterrupted = summary.RunInterrupted > 0;
            rec.FileID = summary.FileID;

            result = true;
         }
         catch (Exception e)
         {
            Console.WriteLine($"Error occurred while processing the summary section: {e.Message}");
            result = false;
         }
         return result;
      }

      #endregion

      #region Private Helpers

      /// <summary>
      /// This method calculates the max limited run time based on the data file
      /// Must be read from the data file since it changes based on record length
      /// </summary>
      /// <param name="fs"></param>
      /// <param name="record"></param>
      /// <returns></returns>
      private int ReadMaxLimitedRunTimeFromFile(FileStream fs, HvmRecordInfo record)
      {
         // Reads three 16-bit fields in seconds, minutes, hours order at RunTimeOffset, shifted
         // one byte when FileVersionOffset is 1.
         fs.Seek(record.StartPos + RunTimeOffset + FileVersionOffset, SeekOrigin.Begin);
         byte[] runTimeData = new byte[RunTimeSize];
         fs.Read(runTimeData, 0, RunTimeSize);
         int sec = BitConverter.ToInt16(runTimeData, 0);
         int min = BitConverter.ToInt16(runTimeData, 2);
         int hrs = BitConverter.ToInt16(runTimeData, 4);
         int runTime = hrs * 3600 + min * 60 + sec;
         // Clamped to 120 s with peaks or 240 s without, so 5 min becomes 240 s without peaks.
         // This bounds NumberOfTimeSlots and so the sample buffer size.
         int limit = record.HvmRec.StorePeak == StorePeakEn.True ? 4 * 30 : 8 * 30;
         record.HvmRec.RunTimeSeconds = runTime > limit ? limit : runTime;
         return record.HvmRec.RunTimeSeconds;
      }

      private void ReadFwVersionFromFile(FileStream fs)
      {
         var fwStringLen = "Version:".Length;
         // Looks at the last 12 bytes of the file: the 8-byte ASCII tag followed by a 4-byte float
         // in machine byte order.
         var fullSize = fwStringLen + 4;

         fs.Seek(-fullSize, SeekOrigin.End);
         byte[] fwString = new byte[fwStringLen];
         fs.Read(fwString, 0, fwStringLen);
         var stringData = Encoding.ASCII.GetString(fwString);
         // Without the tag the text becomes "not reported", which is non-empty, so later records
         // skip this read.
         if (stringData == "Version:")
         {
            byte[] vers = new byte[4];
            fs.Read(vers, 0, 4);
            float f = BitConverter.ToSingle(vers, 0);
            firmwareVersion = $"{f}";
         }
         else
         {
            firmwareVersion = $"not reported";
         }
      }

      /// <summary>
      ///  Searches 100 bytes before and after the expected position for the start of a record (52 or 53)
      /// </summary>
      /// <param name="fs"></param>
      /// <param name="startPos"></param>
      /// <returns>The position of the record start, or -1 if none was found</returns>
      private int SearchForRecordBegin(FileStream fs, int startPos)
      {
         // The window starts 100 bytes before the expected position, clamped to 0 when startPos ≤
         // 100. For example, 1000 scans 900–1099 and 50 scans 0–199.
         int sPos = startPos > 100 ? startPos - 100 : 0;
         var arrayLen = 200;
         byte[] recordPreamble = new byte[arrayLen];
         fs.Seek(sPos, SeekOrigin.Begin);
         // Near the file end fewer bytes may be read. The unread array entries stay 0, which never
         // match a marker.
         fs.Read(recordPreamble, 0, arrayLen);
         for (int i = 0; i < arrayLen; i++)
         {
            // The first matching byte wins, even when it lies before the expected position.
            if (recordPreamble[i] == 52 || recordPreamble[i] == 53) // Look for the start of record marker
            {
               // A 53 marker sets FileVersionOffset, which is added when seeking the run-time,
               // sample and summary sections.
               if (recordPreamble[i] == 53) // Use +1 if the file has the version tag, else use +0
                  FileVersionOffset = 1;

               return sPos + i;
            }
         }
         return -1;
      }
      #endregion
   }
}
