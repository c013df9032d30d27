/*
 * Converts one HVM200 data file, a text file read as JSON in pieces, into a single HvmRecord
 * inside an HvmDataFileInfo, together with a ServiceReply describing the outcome.
 * TranslateFileComplete parses the text before the "TimeHistory" line as a header, from which
 * ProcessSetupSection and ProcessCalCheckSection fill settings and calibration results. It then
 * cuts the time history into blocks of TH_BLOCK_SIZE lines and wraps each block as its own small
 * object. ProcessDataBlock turns the rows of each block into samples, with help from
 * CheckForMissingData and InsertDataIntoObaBin. The rest of the file goes to the notes, edit-band
 * and summary parsers, whose results and reply messages decide between success, warning and error.
 * All stages fill the same record in place, in that order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using BrireTo.SelmeVex.LDCommon.Core;
using BrireTo.SelmeVex.LDCommon.Legacy;
using BrireTo.SelmeVex.LDCommon.Services;
using BrireTo.SelmeVex.LDCommon.Utilities;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BrireTo.SelmeVex.LanteNor
{
   /// <summary>
   /// Its own fields hold no per-file data: each call builds a new record, ProgressReporter
   /// subscribers receive whole-number percentages after each parsed time-history block, and
   /// NonFiniteValue is applied only to the text after the time history. H2Index.Layout is assigned
   /// from a file's TimeHistoryColumns and is not reset between calls.
   /// </summary>
   public class Hvm200Translator : HvmTranslatorBase
   {
      // Report progress back to the user
      public event Action<int> ProgressReporter;

      // A JSON string, or an inf or nan value outside of one
      private static readonly Regex NonFiniteValue = new Regex("\"(?:[^\"\\\\]|\\\\.)*\"|\\b(?:inf|nan)\\b");

      /// <summary>
      /// Default constructor
      /// </summary>
      public Hvm200Translator()
      {
      }

      /// <summary>
      /// Read the specified HVM data file and create a list of HVM records.  The records may contain missing/invalid data
      /// </summary>
      /// <param name="fileName">data file to read</param>
      /// <param name="autoMerge">additional details as to whether or not the records should be merged or not</param>
      /// <returns></returns>
      public override Tuple<ServiceReply, HvmDataFileInfo> TranslateFileComplete(string fileName, bool autoMerge = false)
      {
         // Failures are reported through the returned reply. A missing file gives ERROR_FILE_OPEN
         // with a null HvmDataFileInfo. Any later failure still returns the allocated
         // HvmDataFileInfo, whose RecordList gets the record only if no stage up to the end of the
         // time history failed. The flags below carry state between stages: success gates each
         // next stage, isReadingData ends the block loop, and bSummarySectionFound collects the
         // three trailing sections.
         ServiceReply reply = new ServiceReply(ServiceResponse.NA, "");
         bool success = true;
         HvmDataFileInfo hvmDataFileInfo = null;
         bool bSummarySectionFound = false;
         bool isReadingData = false;
         // Characters consumed so far, without line terminators. They are compared against the
         // stream's byte length to estimate progress.
         long progressTracker = 0;

         // Verify that the file exists
         if (false == File.Exists(fileName))
         {
            reply.Response = ServiceResponse.ERROR_FILE_OPEN;
            reply.Message = String.Format("Error: TranslateFile input file [{0}] does not exist", fileName);
            success = false;
         }

         if (success)
         {
            // Allocate space for the data file
            hvmDataFileInfo = new HvmDataFileInfo();

            try
            {
               // One record is built for the whole file. NumberOfTimeSlots starts at zero because
               // each time-history block adds its row count to it.
               HvmRecordInfo hvmRecordInfo = new HvmRecordInfo();
               hvmRecordInfo.HvmRec.DeviceType = HvmType.HVM200;
               hvmRecordInfo.HvmRec.FileName = Path.GetFileName(fileName);
               hvmRecordInfo.HvmRec.PathFileName = fileName;
               hvmRecordInfo.HvmRec.NumberOfTimeSlots = 0;

               // STEP 1 - Read the hvm file meta data
               ReadMetaData(hvmRecordInfo.HvmRec, fileName);

               // Reused for three kinds of parse in turn: the header text, each time-history
               // block, and the trailing sections.
               JObject jsonSection = null;
               // The reader stays open across all steps, because each step continues from where
               // the previous one stopped reading.
               using (StreamReader jsonFile = new StreamReader(fileName))
               {
                  String jsonData = "";
                  string line = jsonFile.ReadLine();
                  // Collects every line before the time-history marker, joined with no separators.
                  // If the marker never appears, ReadLine eventually returns null and the
                  // StartsWith call throws. The outer catch then reports the file as malformed.
                  while (false == line.StartsWith("\"TimeHistory\":"))
                  {
                     jsonData += line;
                     line = jsonFile.ReadLine();
                  }

                  progressTracker += jsonData.Length;

                  // Whatever the last character of the joined text is, it is dropped and a closing
                  // brace is added. For example, {"Header":{...},"CalCheck":{...}, becomes
                  // {"Header":{...},"CalCheck":{...}}.
                  jsonData = jsonData.Remove(jsonData.Length - 1, 1) + "}";
                  // Rewrites each exact occurrence of }},  }} as }}}. This removes the comma, both
                  // spaces and one of the four braces; any other spacing is left as it is.
                  jsonData = jsonData.Replace("}},  }}", "}}}");

                  // STEP 2 - Read the header section. Store a refrence in the HVM record to get the minimum set of 
                  try
                  {
                     // A header that is not valid JSON only clears success. After the try, the
                     // reply becomes ERROR_MALFORMED_FILE with the generic invalid-data message.
                     jsonSection = JObject.Parse(jsonData);
                  }
                  catch
                  {
                     success = false;
                  }

                  // Inside this block, a missing Header or StartDateTime throws. The exception
                  // reaches the outer catch and the file is reported as malformed under its name.
                  if (success)
                  {
                     // Extract meta-data for this record
                     JObject header = (JObject)jsonSection["Header"];

                     // Time Stamp is in seconds since January 1, 1970
                     hvmRecordInfo.HvmRec.MeasStartTime = SlmConstants.Epoch.AddSeconds((double)header["StartDateTime"]);
                     // Explicit string casts give null when the key is absent, so these three
                     // fields can end up null without an error.
                     hvmRecordInfo.HvmRec.Model = (string)header["UnitName"];
                     hvmRecordInfo.HvmRec.FwVersion = (string)header["Version"];
                     hvmRecordInfo.HvmRec.SerialNumber = (string)header["SerialNum"];

                     // The ?? keeps the value the record already holds when the header lacks the
                     // key or holds null there.
                     hvmRecordInfo.HvmRec.User = (string)header["User"] ?? hvmRecordInfo.HvmRec.User;
                     hvmRecordInfo.HvmRec.Location = (string)header["Location"] ?? hvmRecordInfo.HvmRec.Location;
                     hvmRecordInfo.HvmRec.JobDescription = (string)header["JobDescription"] ?? hvmRecordInfo.HvmRec.JobDescription;
                     hvmRecordInfo.HvmRec.Note = (string)header["GeneralNote"] ?? hvmRecordInfo.HvmRec.Note;

                     hvmRecordInfo.HvmRec.TedsData = new TEDSData();
                     // When TEDS is present, each of its X, Y and Z objects must exist. A missing
                     // Valid, VersionLetter, VersionNumber or Sensitivity makes its cast throw,
                     // while the missing string fields simply become null.
                     if (header["TEDS"] != null)
                     {
                        JObject xaxis = (JObject)header["TEDS"]["X"];
                        hvmRecordInfo.HvmRec.TedsData.X_axis.Valid = (bool)xaxis["Valid"];
                        hvmRecordInfo.HvmRec.TedsData.X_axis.Manufacturer = (string)xaxis["Manufacturer"];
                        hvmRecordInfo.HvmRec.TedsData.X_axis.ModelNumber = (string)xaxis["ModelNumber"];
                        // VersionLetter arrives as a number and becomes a one-character ASCII
                        // string; for example, 65 gives "A".
                        hvmRecordInfo.HvmRec.TedsData.X_axis.VersionLetter = Encoding.ASCII.GetString(new byte[] { (byte)xaxis["VersionLetter"] });
                        hvmRecordInfo.HvmRec.TedsData.X_axis.VersionNumber = (int)xaxis["VersionNumber"];
                        hvmRecordInfo.HvmRec.TedsData.X_axis.SerialNumber = (string)xaxis["SerialNumber"];
                        hvmRecordInfo.HvmRec.TedsData.X_axis.Sensitivity = (double)xaxis["Sensitivity"];

                        JObject yaxis = (JObject)header["TEDS"]["Y"];
                        hvmRecordInfo.HvmRec.TedsData.Y_axis.Valid = (bool)yaxis["Valid"];
                        hvmRecordInfo.HvmRec.TedsData.Y_axis.Manufacturer = (string)yaxis["Manufacturer"];
                        hvmRecordInfo.HvmRec.TedsData.Y_axis.ModelNumber = (string)yaxis["ModelNumber"];
                        hvmRecordInfo.HvmRec.TedsData.Y_axis.VersionLetter = Encoding.ASCII.GetString(new byte[] { (byte)yaxis["VersionLetter"] });
                        hvmRecordInfo.HvmRec.TedsData.Y_axis.VersionNumber = (int)yaxis["VersionNumber"];
                        hvmRecordInfo.HvmRec.TedsData.Y_axis.SerialNumber = (string)yaxis["SerialNumber"];
                        hvmRecordInfo.HvmRec.TedsData.Y_axis.Sensitivity = (double)yaxis["Sensitivity"];

                        JObject zaxis = (JObject)header["TEDS"]["Z"];
                        hvmRecordInfo.HvmRec.TedsData.Z_axis.Valid = (bool)zaxis["Valid"];
                        hvmRecordInfo.HvmRec.TedsData.Z_axis.Manufacturer = (string)zaxis["Manufacturer"];
                        hvmRecordInfo.HvmRec.TedsData.Z_axis.ModelNumber = (string)zaxis["ModelNumber"];
                        hvmRecordInfo.HvmRec.TedsData.Z_axis.VersionLetter = Encoding.ASCII.GetString(new byte[] { (byte)zaxis["VersionLetter"] });
                        hvmRecordInfo.HvmRec.TedsData.Z_axis.VersionNumber = (int)zaxis["VersionNumber"];
                        hvmRecordInfo.HvmRec.TedsData.Z_axis.SerialNumber = (string)zaxis["SerialNumber"];
                        hvmRecordInfo.HvmRec.TedsData.Z_axis.Sensitivity = (double)zaxis["Sensitivity"];
                     }
                     else
                     {
                        // Without TEDS only the Valid flags are set. The other axis fields keep
                        // whatever the new TEDSData holds.
                        hvmRecordInfo.HvmRec.TedsData.X_axis.Valid = false;
                        hvmRecordInfo.HvmRec.TedsData.Y_axis.Valid = false;
                        hvmRecordInfo.HvmRec.TedsData.Z_axis.Valid = false;
                     }

                     if (jsonSection["CalCheck"] != null)
                     {
                        // The raw CalCheck object is kept as one string by removing the CR LF
                        // pairs from its indented text. Its fields are decoded separately by
                        // ProcessCalCheckSection.
                        hvmRecordInfo.HvmRec.CalCheck = jsonSection["CalCheck"].ToString().Replace("\r\n", "");
                     }

                     // Extract time history column widths
                     // Store these in a static structure that will get accessed when
                     // processing the time history section (STEP 3).
                     if (jsonSection["TimeHistoryColumns"] != null)
                     {
                        // Assigned only when the key exists. A file without TimeHistoryColumns
                        // therefore leaves H2Index.Layout as an earlier call set it.
                        H2Index.Layout = jsonSection["TimeHistoryColumns"];
                     }

                     // Extract meta-data for the setup section
                     success = ProcessSetupSection(jsonSection, hvmRecordInfo.HvmRec);
                     // The calibration check is parsed only if setup succeeded. If either fails,
                     // the time history is skipped, no record is added and the reply ends as a
                     // malformed-file error.
                     if (success)
                     {
                        success = ProcessCalCheckSection(jsonSection, hvmRecordInfo.HvmRec);

                        if (success)
                        {
                           // Starts empty here. ProcessDataBlock appends to it block by block in
                           // file order, in step with rec.TimeStamp.
                           hvmRecordInfo.HvmRec.HVMSampleData = new List<H1IntervalData>();

                           // STEP 3 - Read the data section of the file
                           // Data is in chunks of 1000 entries.  If the last chunk has less than 1000 then there may be a problem and
                           //	the file should be opened in a text editor to verify the integrity.
                           //
                           // The file is read into a StreamReader.  One line is read in as it is used to determine if the time history section has entries
                           string bufLine = line.StartsWith("\"TimeHistory\":") ? line : jsonFile.ReadLine();
                           // bufLine holds the marker line at this point and is placed at the
                           // front of every block. Clearing line only resets it before the reads
                           // below.
                           line = String.Empty;

                           // Counts the lines read into the current block, including the
                           // terminator line, and is reset at the start of each block.
                           int numberOfBlocks = 0;

                           // Create and fill a string buffer with lines from the data section
                           // The number of lines is determined by the BLOCK_SIZE constant
                           // When the Summary line is detected, the function returns
                           StringBuilder rawDataString = new StringBuilder();

                           // Bytes in one percent of the file, for the progress reports
                           long bytesPerPercent = jsonFile.BaseStream.Length / 100;
                           // Progress is characters read divided by the file's byte length over
                           // 100. For example, 125,000 characters read from a 250,000-byte file
                           // gives 125000 / 2500 = 50.
                           progressTracker += bufLine.Length;
                           // Each pass builds and parses one block. The loop ends when the
                           // terminator line or end of file is seen, or when ProcessDataBlock
                           // returns false.
                           while (success && !isReadingData)
                           {
                              rawDataString.Clear();
                              // Only the first row of a block may need its leading comma dropped.
                              bool isFirstLine = true;
                              // Each block is prefixed with { and the same marker line, and closed
                              // with ]} below. Every block is therefore parsed as its own object
                              // holding a TimeHistory array.
                              rawDataString.Append("{" + bufLine);
                              numberOfBlocks = 0;

                              // At most TH_BLOCK_SIZE lines are read per block, which bounds the
                              // text held in rawDataString and passed to each parse.
                              while (numberOfBlocks < TH_BLOCK_SIZE && success && !isReadingData)
                              {
                                 // Read the next line
                                 line = jsonFile.ReadLine();
                                 if (line != null)
                                 {
                                    progressTracker += line.Length;
                                    // A line starting with ], ends the time history. It is counted
                                    // but not appended, and the text after it stays in the reader
                                    // for STEP 4.
                                    if (line.StartsWith("],"))
                                    {
                                       // Done reading timehistory section..
                                       isReadingData = true;
                                    }
                                    else if (isFirstLine)
                                    {
                                       // A block's first row may begin with the comma that
                                       // separated it from the previous block's last row. Dropping
                                       // it keeps the array from starting with a comma; for
                                       // example, ,[5,...] becomes [5,...].
                                       if (line[0] == ',')
                                       {
                                          rawDataString.Append(line.Substring(1));
                                       }
                                       else
                                       {
                                          rawDataString.Append(line);
                                       }
                                       isFirstLine = false;
                                    }
                                    else
                                    {
                                       // Later rows keep any leading comma, which then separates
                                       // the elements inside the array.
                                       rawDataString.Append(line);
                                    }
                                    numberOfBlocks++;
                                 }
                                 else
                                 {
                                    // End of file reached before the end of the time history section
                                    isReadingData = true;
                                 }
                              }

                              // Closes the array and the object opened by the leading brace and
                              // the marker line.
                              rawDataString.Append("]}");

                              try
                              {
                                 // A plain text replacement over the whole block: every inf or nan
                                 // substring becomes -99.9, because lowercase inf and nan are not
                                 // JSON numbers.
                                 rawDataString.Replace("inf", "-99.9");
                                 rawDataString.Replace("nan", "-99.9");

                                 // If a block fails to parse, the catch adds a note and success
                                 // stays true, so the loop moves on to the next block. A false
                                 // result from ProcessDataBlock instead stops the loop, and the
                                 // record is not added.
                                 jsonSection = JObject.Parse(rawDataString.ToString());
                                 success = ProcessDataBlock(jsonSection, hvmRecordInfo.HvmRec);
                                 // Progress is reported only for blocks that parsed, and the
                                 // percentage is truncated to an int.
                                 if (ProgressReporter != null)
                                 {
                                    double percentage = (double)progressTracker / bytesPerPercent;
                                    Console.WriteLine("Percentage: " + percentage.ToString());
                                    ProgressReporter((int)percentage);
                                 }
                              }
                              catch
                              {
                                 // Each failing block appends its own line to Note, so a file with
                                 // three bad blocks carries the message three times.
                                 Console.WriteLine("Time History data is invalid!");

                                 if (hvmRecordInfo.HvmRec.Note.Length > 0)
                                    hvmRecordInfo.HvmRec.Note = hvmRecordInfo.HvmRec.Note + Environment.NewLine;
                                 hvmRecordInfo.HvmRec.Note = hvmRecordInfo.HvmRec.Note + "THIS FILE HAS MISSING OR INVALID TIME HISTORY DATA!!";
                              }
                           }

                           // If no data exists in Data Section of file (zero length), the file cannot be processed
                           // Skip the Summary section (STEP 4)
                           if (success)
                           {
                              // Store meta-data in buffer
                              hvmDataFileInfo.RecordList.Add(hvmRecordInfo);

                              // STEP 4 - Extract Header information and Summary data chunk (last entry in data)
                              rawDataString.Clear();
                              // The ], line was already consumed, so a leading brace turns the
                              // remaining members into one object. For example,
                              // "Notes":[...],"Summary":{...}} becomes
                              // {"Notes":[...],"Summary":{...}}. The record is already in
                              // RecordList at this point, so it stays there even if the parse
                              // below throws into the outer catch.
                              rawDataString.Append("{");
                              // NonFiniteValue tries the quoted-string alternative first at each
                              // position. A whole literal, escaped quotes included, is matched and
                              // returned unchanged before its letters can match inf or nan.
                              // Outside quotes, the word boundaries keep words such as info from
                              // matching. So "Tip":"infant","AeqX":inf becomes
                              // "Tip":"infant","AeqX":-99.9. If the reader is already at the end
                              // of the file, the text is just { and the parse throws.
                              rawDataString.Append(jsonFile.ReadToEnd());

                              // Only bare inf and nan values: the notes and tooltips are text
                              jsonSection = JObject.Parse(NonFiniteValue.Replace(rawDataString.ToString(), m => m.Value[0] == '"' ? m.Value : "-99.9"));

                              // Notes, editbands, and summary may not exist in file.
                              // If it does not exist, the file cannot be loaded.
                              // Meter Notes Section
                              bSummarySectionFound = ProcessNotesSection(jsonSection, hvmRecordInfo.HvmRec, ref reply);

                              // EditBands Section
                              bSummarySectionFound = ProcessEditBandsSection(jsonSection, hvmRecordInfo.HvmRec) & bSummarySectionFound;

                              // Summary Section
                              bSummarySectionFound = ProcessSummarySection(jsonSection, hvmRecordInfo.HvmRec, ref reply) & bSummarySectionFound;
                           }
                        }
                     }
                  }
               }

               // A warning from the notes (measurement interrupted) is kept
               if (bSummarySectionFound && reply.Response != ServiceResponse.WARNING)
               {
                  // The three section results are combined with & rather than &&, so notes, edit
                  // bands and summary all run even after one fails. Success needs all three and no
                  // warning. A warning from the notes, or from a missing summary, keeps its own
                  // Response and Message. Any other failure that left the message empty becomes a
                  // malformed-file error.
                  reply.Response = ServiceResponse.SUCCESS;
                  reply.Message = String.Format("Successfully translated file: [{0}].", fileName);
               }
               else if (String.Empty == reply.Message)
               {
                  reply.Response = ServiceResponse.ERROR_MALFORMED_FILE;
                  reply.Message = "File contains invalid data.";
               }
            }
            catch (OutOfMemoryException)
            {
               // Both catches map out-of-memory to the same reply: an OutOfMemoryException thrown
               // here, or any other exception whose message mentions it.
               reply.Response = ServiceResponse.ERROR_MEMORY;
               reply.Message = "An 'Out of Memory' error occurred during file translation. The file was not successfully translated.";
            }
            catch (Exception exc)
            {
               // An exact match on this message text selects ERROR_FILE_SIZE. The reply then holds
               // the message followed by " - [" plus the file name and "]".
               if (exc.Message == "Invalid file size (record length exceeds filesize)")
               {
                  reply.Response = ServiceResponse.ERROR_FILE_SIZE;
                  reply.Message = String.Format("{1} - [{0}]", fileName, exc.Message);
               }
               else if (exc.Message.Contains("OutOfMemoryException"))
               {
                  reply.Response = ServiceResponse.ERROR_MEMORY;
                  reply.Message = "An 'Out of Memory' error occurred during file translation. The file was not successfully translated.";
               }
               else
               {
                  // Every other exception lands here, for example a missing header field or
                  // unparseable trailing text.
                  reply.Response = ServiceResponse.ERROR_MALFORMED_FILE;
                  reply.Message = String.Format("Failed to translate file [{0}]", fileName);
               }
            }
         }

         // hvmDataFileInfo is null only when the file was not found.
         return new Tuple<ServiceReply, HvmDataFileInfo>(reply, hvmDataFileInfo);
      }

      /// <summary>
      /// Stores the MeasurementProperties object in rec.MeasProps as compact text and, when its
      /// MeasProperties child exists, decodes each setting into rec. A missing MeasProperties child
      /// returns true with no settings applied. Any exception returns false, for example a missing
      /// MeasurementProperties object or a missing numeric or boolean tag; that stops the
      /// translation before the time history.
      /// </summary>
      private bool ProcessSetupSection(JObject json, HvmRecord rec)
      {
         bool success = true;

         try
         {
            JObject jslocal = (JObject)json["MeasurementProperties"];

            // The replacements undo ToString's two-space indentation for objects nested up to two
            // levels. For example, once the CR LF pairs are gone, {  "MeasProperties": {    "A":
            // 1,    "B": 2  }} becomes {"MeasProperties":{"A":1,"B":2}}. Deeper nesting is not
            // fully compacted.
            rec.MeasProps = jslocal.ToString().
               Replace("\r\n", "").
               Replace("\": ", "\":").
               Replace(",  \"", ",\"").
               Replace("{  \"", "{\"").
               Replace(",    ", ",").
               Replace("  }", "}").
               Replace("{    ", "{");
            // From here jslocal is the inner MeasProperties object, and every TAG_ key is read
            // from it.
            jslocal = (JObject)jslocal["MeasProperties"];

            if (jslocal != null)
            {
               int temp = (int)jslocal["TAG_ACCELEROMETER_30"];
               // Each enumerated setting follows one pattern. The int cast throws if the tag is
               // missing, and a number that is not a defined member falls back to a fixed default;
               // for example, a code outside SensorType becomes Hvm_Standard_100.
               rec.Accelerometer = Enum.IsDefined(typeof(SensorType), temp) ? (SensorType)temp : SensorType.Hvm_Standard_100;

               temp = (int)jslocal["TAG_AC_DC_OUTPUT_X_40"];
               rec.AcDcOut_X = Enum.IsDefined(typeof(AcDcOut), temp) ? (AcDcOut)temp : AcDcOut.AccumulationOutput;

               temp = (int)jslocal["TAG_AC_DC_OUTPUT_Y_41"];
               rec.AcDcOut_Y = Enum.IsDefined(typeof(AcDcOut), temp) ? (AcDcOut)temp : AcDcOut.AccumulationOutput;

               temp = (int)jslocal["TAG_AC_DC_OUTPUT_Z_42"];
               rec.AcDcOut_Z = Enum.IsDefined(typeof(AcDcOut), temp) ? (AcDcOut)temp : AcDcOut.AccumulationOutput;

               // These two are set to fixed values regardless of the file's contents.
               rec.AutoStoreData = AutoStoreMode.Store;
               rec.StorePeak = StorePeakEn.Enable;

               temp = (int)jslocal["TAG_DB_REFERENCE_51"];
               rec.dBReference = Enum.IsDefined(typeof(ReferenceLevel), temp) ? (ReferenceLevel)temp : ReferenceLevel._20UPa;

               temp = (int)jslocal["TAG_DETECTOR_RATE_21"];
               rec.IntervalTime = Enum.IsDefined(typeof(IntervalTimeEnum), temp) ? (IntervalTimeEnum)temp : IntervalTimeEnum._1sec;
               // _AutoSelect passes IsDefined but is replaced with _1sec, so IntervalTime never
               // ends as _AutoSelect.
               rec.IntervalTime = rec.IntervalTime == IntervalTimeEnum._AutoSelect ? IntervalTimeEnum._1sec : rec.IntervalTime;

               temp = (int)jslocal["TAG_INTEGRATION_32"];
               rec.Integration = Enum.IsDefined(typeof(IntMethod), temp) ? (IntMethod)temp : IntMethod.Linear;

               temp = (int)jslocal["TAG_DISPLAY_UNIT_31"];
               rec.SelectedUnits = Enum.IsDefined(typeof(HvmUnits), temp) ? (HvmUnits)temp : HvmUnits.ms2_A;
               // Uses both SelectedUnits and Integration, so it must stay after those two
               // assignments.
               rec.SelectedUnitsString = ProcessUnits(rec.SelectedUnits, rec.Integration);

               temp = (int)jslocal["TAG_GAIN_X_22"];
               rec.Gain_X = Enum.IsDefined(typeof(AxisGain), temp) ? ((AxisGain)temp) : AxisGain.x1;

               temp = (int)jslocal["TAG_GAIN_Y_23"];
               rec.Gain_Y = Enum.IsDefined(typeof(AxisGain), temp) ? ((AxisGain)temp) : AxisGain.x1;

               temp = (int)jslocal["TAG_GAIN_Z_24"];
               rec.Gain_Z = Enum.IsDefined(typeof(AxisGain), temp) ? ((AxisGain)temp) : AxisGain.x1;

               temp = (int)jslocal["TAG_OPERATING_MODE_20"];
               rec.Mode = Enum.IsDefined(typeof(OperatingMode), temp) ? (OperatingMode)temp : OperatingMode.Accumulate_Linear;

               // A missing tag gives 0 here, not InvalidVal; see ExtractSensitivity.
               rec.Sensitivity_X = ExtractSensitivity(rec, (string)jslocal["TAG_SENSITIVITY_X_46"]);
               rec.Sensitivity_Y = ExtractSensitivity(rec, (string)jslocal["TAG_SENSITIVITY_Y_47"]);
               rec.Sensitivity_Z = ExtractSensitivity(rec, (string)jslocal["TAG_SENSITIVITY_Z_48"]);

               string[] delim = new string[] { "e", " " };
               // Splits on e and on space. For example, "1.00e+1" gives 1.00 and +1, so CalLevel =
               // 1.00 × 10^1 = 10. Text with neither separator gives InvalidVal, and a missing tag
               // makes Split throw, failing the section.
               String[] strTemp = ((string)jslocal["TAG_CAL_LEVEL_49"]).Split(delim, StringSplitOptions.None);
               rec.CalLevel = strTemp.Length > 1 ? Convert.ToDouble(strTemp[0]) * Math.Pow(10, Convert.ToDouble(strTemp[1])) : SlmConstants.InvalidVal;

               // The sum factors are stored exactly as read, with no range check or unit
               // conversion.
               rec.Sum_X = (float)jslocal["TAG_SUM_FACTOR_KX_34"];
               rec.Sum_Y = (float)jslocal["TAG_SUM_FACTOR_KY_35"];
               rec.Sum_Z = (float)jslocal["TAG_SUM_FACTOR_KZ_36"];

               temp = (int)jslocal["TAG_WEIGHTING_X_37"];
               rec.Weight_X = Enum.IsDefined(typeof(Weighting), temp) ? (Weighting)temp : Weighting.HvmA;

               temp = (int)jslocal["TAG_WEIGHTING_Y_38"];
               rec.Weight_Y = Enum.IsDefined(typeof(Weighting), temp) ? (Weighting)temp : Weighting.HvmA;

               temp = (int)jslocal["TAG_WEIGHTING_Z_39"];
               rec.Weight_Z = Enum.IsDefined(typeof(Weighting), temp) ? (Weighting)temp : Weighting.HvmA;

               temp = (int)jslocal["TAG_HAND_ARM_EXPOSURE_RE_52"];
               rec.ExposureReference = Enum.IsDefined(typeof(ExposureRef), temp) ? (ExposureRef)temp : ExposureRef._8hrs;

               // Both exposure values are converted only when both tags exist; otherwise the
               // record keeps the values it had. They receive rec after its unit fields were set
               // above.
               if ((jslocal["TAG_EXPOSURELIMIT_65"] != null) && (jslocal["TAG_EXPOSUREACTION_66"] != null))
               {
                  rec.ExposureAction = ConvertUnitsFromMps2((float)jslocal["TAG_EXPOSUREACTION_66"], rec);
                  rec.ExposureLimit = ConvertUnitsFromMps2((float)jslocal["TAG_EXPOSURELIMIT_65"], rec);
               }

               // These two decide, in ProcessDataBlock, whether the full-octave and third-octave
               // bins are read and where the third-octave columns start.
               rec.FullOba = (bool)jslocal["TAG_FULL_OCTAVE_54"];
               rec.ThirdOba = (bool)jslocal["TAG_THIRD_OCTAVE_55"];

               rec.Header0 = (string)jslocal["TAG_REPORT_HEADER_0_6"];
               rec.Header1 = (string)jslocal["TAG_REPORT_HEADER_1_7"];
               rec.Header2 = (string)jslocal["TAG_REPORT_HEADER_2_8"];

               rec.StoreRawData = (bool)jslocal["TAG_STORE_RAW_53"];
               rec.BaudRate = (int)jslocal["TAG_BAUD_RATE_9"];

               // Measurement Properties - Ignore - Obsolete Firmware V5.00
               rec.HistoryValue = (bool)jslocal["TAG_HISTORY_VALUE_44"];
               rec.PrintHistory = (bool)jslocal["TAG_PRINT_HISTORY_50"];
            }
         }
         catch (Exception exc)
         {
            // Only a console line records the failure. The caller sees false, and the reply later
            // reports a malformed file.
            success = false;
            Console.WriteLine(String.Format("Failed to translate Measurement Properties section: {0}", exc.Message));
         }

         return success;
      }

      /// <summary>
      /// Parse the hvm calibration data from the file
      /// </summary>
      /// <param name="json">hvm file json object</param>
      /// <param name="rec"></param>
      /// <returns></returns>
      private bool ProcessCalCheckSection(JObject json, HvmRecord rec)
      {
         bool success = true;

         try
         {
            // An absent CalCheck counts as success and leaves CalCheckBefore and CalCheckAfter
            // untouched.
            if (json.Property("CalCheck") != null)
            {
               // Both arrays must exist with at least twelve entries. Entries 0 to 4 are read as
               // the timestamp, reference and three RMS values, and entry 11 packs the three
               // results. A shorter array, or a missing CalBefore or CalAfter, throws and returns
               // false.
               JArray before = (JArray)json["CalCheck"]["CalBefore"];
               JArray after = (JArray)json["CalCheck"]["CalAfter"];

               // Time Stamp is in seconds since January 1, 1970
               rec.CalCheckBefore.OrginalString = JsonArrayToString((JArray)json["CalCheck"]["CalBefore"]);
               rec.CalCheckBefore.timestamp = SlmConstants.Epoch.AddSeconds((double)before[0]);
               rec.CalCheckBefore.reference = (double)before[1];
               rec.CalCheckBefore.xRms = (double)before[2];
               rec.CalCheckBefore.yRms = (double)before[3];
               rec.CalCheckBefore.zRms = (double)before[4];
               // Entry 11 holds two bits per axis: bits 0-1 for X, 2-3 for Y and 4-5 for Z. For
               // example, 25 (binary 011001) gives X = 1, Y = 2, Z = 1.
               rec.CalCheckBefore.xResult = (CalCheckResult)((byte)before[11] & 0x03);
               rec.CalCheckBefore.yResult = (CalCheckResult)((((byte)before[11]) & 0x0C) >> 2);
               rec.CalCheckBefore.zResult = (CalCheckResult)((((byte)before[11]) & 0x30) >> 4);

               rec.CalCheckAfter.OrginalString = JsonArrayToString((JArray)json["CalCheck"]["CalAfter"]);
               rec.CalCheckAfter.timestamp = SlmConstants.Epoch.AddSeconds((double)after[0]);
               rec.CalCheckAfter.reference = (double)after[1];
               rec.CalCheckAfter.xRms = (double)after[2];
               rec.CalCheckAfter.yRms = (double)after[3];
               rec.CalCheckAfter.zRms = (double)after[4];
               rec.CalCheckAfter.xResult = (CalCheckResult)((byte)after[11] & 0x03);
               rec.CalCheckAfter.yResult = (CalCheckResult)((((byte)after[11]) & 0x0C) >> 2);
               rec.CalCheckAfter.zResult = (CalCheckResult)((((byte)after[11]) & 0x30) >> 4);
            }
         }
         catch (Exception exc)
         {
            // A false result here stops the translation before the time history, just like a setup
            // failure.
            success = false;
            Console.WriteLine(String.Format("Failed to translate Calibration Check section: {0}", exc.Message));
         }

         return success;
      }

      /// <summary>
      /// Return a comma separated list from the LDO get calibration data JArray
      /// </summary>
      /// <param name="jArray"></param>
      /// <returns></returns>
      private string JsonArrayToString(JArray jArray)
      {
         // Builds comma-separated text: the first element as it stands, every middle element as a
         // double in seven-decimal exponent form, and the last element after three spaces. For
         // example, [100, 9.81, 3] gives "100,9.8100000e+0,   3". A non-numeric middle element
         // makes its cast throw, and an empty array throws at jArray[0].
         string s = jArray[0].ToString() + ",";
         for (int i = 1; i < jArray.Count - 1; i++)
         {
            s += ((double)jArray[i]).ToString("0.0000000e+0") + ",";
         }
         s += "   " + jArray[jArray.Count - 1];

         return s;
      }

      /// <summary>
      /// Returns 0 for a null string. Text that splits on e or space gives mantissa times ten to
      /// the exponent, other text is parsed whole, and a failed parse gives InvalidVal. "1.02e-2"
      /// gives 1.02 × 10^-2 = 0.0102. "1.02E-2" has no lowercase e, so float.TryParse reads it,
      /// also as 0.0102. "10 mV" splits into 10 and mV, converting mV throws, and InvalidVal is
      /// returned.
      /// </summary>
      private static float ExtractSensitivity(HvmRecord rec, string sensitivity)
      {
         float result = 0.0f;
         string[] delim = new string[] { "e", " " };

         try
         {
            if (sensitivity != null)
            {
               string[] strTemp = sensitivity.Split(delim, StringSplitOptions.None);

               if (strTemp.Length > 1)
                  result = (float)(Convert.ToSingle(strTemp[0]) * Math.Pow(10, Convert.ToDouble(strTemp[1])));
               else
               {
                  float fTemp = 0f;
                  result = float.TryParse(sensitivity, out fTemp) ? fTemp : SlmConstants.InvalidVal;
               }
            }
         }
         catch (Exception)
         {
            result = SlmConstants.InvalidVal;
         }

         return result;
      }

      /// <summary>
      /// Walks every object in the Notes array. A key starting with O is an overall note and any
      /// other first letter a meter note; the rest of the key is seconds since SlmConstants.Epoch,
      /// so O120 is an overall note 120 seconds after it. A note containing "Measurement
      /// interrupted" sets a WARNING reply, which TranslateFileComplete keeps. An absent Notes
      /// array returns true.
      /// </summary>
      private bool ProcessNotesSection(JObject json, HvmRecord rec, ref ServiceReply reply)
      {
         bool retVal = true;

         try
         {
            JArray notes = (JArray)json["Notes"];
            if (notes != null)
            {
               // Declared outside both loops, so consecutive meter notes with the same time are
               // merged into one annotation, even across Notes entries. A different time starts a
               // new annotation, and returning to an earlier time starts another rather than
               // reusing the old one.
               MeterAnnotation meterAnnotation = null;
               foreach (JToken token in notes)
               {
                  foreach (var child in (JObject)token)
                  {
                     bool isOverall = child.Key[0] == 'O';
                     // An empty key or a non-numeric remainder throws here. Notes already added
                     // stay in the record, and the method returns false.
                     long keydata = Convert.ToInt64(child.Key.Substring(1));

                     DateTime date = SlmConstants.Epoch.AddSeconds(keydata);
                     var value = child.Value.ToString();

                     if (value.Contains("Measurement interrupted"))
                     {
                        reply.Message = "Measurement interrupted";
                        reply.Response = ServiceResponse.WARNING;
                     }

                     if (isOverall)
                     {
                        // Each overall note overwrites the previous one, so only the last
                        // survives.
                        rec.OverallNote.timeStamp = date;
                        rec.OverallNote.noteText = value;
                     }
                     else
                     {
                        if (null == meterAnnotation || meterAnnotation.timeStamp != date)
                        {
                           meterAnnotation = new MeterAnnotation(date, AnnotationTypes.SAFFIRE_MANUAL);
                           rec.MeterNotesList.Add(meterAnnotation);
                        }

                        meterAnnotation.Append(value);
                     }
                  }
               }
            }
         }
         catch (Exception exc)
         {
            retVal = false;
            Console.WriteLine(String.Format("Error occurred while processing Summary data: {0}", exc.Message));
         }

         return retVal;
      }

      /// <summary>
      /// An absent EditBands array returns true and leaves rec.EditBands as it was; when present,
      /// the list is replaced. Type, Start and Width are required, Offset defaults to 0 and a
      /// missing Tip gives null. A failure partway keeps the bands already added and returns false.
      /// </summary>
      private bool ProcessEditBandsSection(JObject json, HvmRecord rec)
      {
         bool retVal = true;

         try
         {
            JArray editbands = (JArray)json["EditBands"];
            if (editbands != null)
            {
               rec.EditBands = new List<EditBandData>();

               foreach (JToken token in editbands)
               {
                  EditBandData data = new EditBandData();
                  data.EditBandType = (int)token["Type"];

                  if (token["Offset"] != null)
                  {
                     data.Offset = (double)token["Offset"];
                  }
                  else
                  {
                     data.Offset = 0;
                  }

                  data.Start = (double)token["Start"];
                  data.Width = (double)token["Width"];
                  data.Tooltip = (string)token["Tip"];
                  rec.EditBands.Add(data);
               }
            }
         }
         catch (Exception exc)
         {
            retVal = false;
            Console.WriteLine(String.Format("Error occurred while processing EditBands data: {0}", exc.Message));
         }

         return retVal;
      }

      /// <summary>
      /// Fills the overall values from the Summary object and derives the run time. Most level
      /// values pass through ConvertUnitsFromMps2, while the Vdv, A8Act, A8Exp and PESum values are
      /// stored as read. A missing Summary returns false and sets a WARNING only if no message is
      /// set yet, so the record is still returned. A missing required key throws and returns false
      /// without a message.
      /// </summary>
      private bool ProcessSummarySection(JObject json, HvmRecord rec, ref ServiceReply reply)
      {
         bool retVal = true;

         try
         {
            // Extract summary data - stored as last value in file - after the time history data
            JObject jSummary = (JObject)json["Summary"];
            if (jSummary != null)
            {
               // Time Stamp is in seconds since January 1, 1970
               DateTime finishTime = SlmConstants.Epoch.AddSeconds((double)jSummary["FinishTime"]);
               // Whole seconds from the header's start time to FinishTime, truncated. For example,
               // a start at epoch + 100 s and a finish at epoch + 3700.5 s gives 3600.
               rec.Duration = (int)(finishTime - rec.MeasStartTime).TotalSeconds;

               rec.OvAeqX = ConvertUnitsFromMps2((float)jSummary["AeqX"], rec);
               rec.OvAeqY = ConvertUnitsFromMps2((float)jSummary["AeqY"], rec);
               rec.OvAeqZ = ConvertUnitsFromMps2((float)jSummary["AeqZ"], rec);
               rec.OvAeqSum = ConvertUnitsFromMps2((float)jSummary["AeqSum"], rec);

               rec.OvAmpX = ConvertUnitsFromMps2((float)jSummary["AmpX"], rec);
               rec.OvAmpY = ConvertUnitsFromMps2((float)jSummary["AmpY"], rec);
               rec.OvAmpZ = ConvertUnitsFromMps2((float)jSummary["AmpZ"], rec);
               rec.OvAmpSum = ConvertUnitsFromMps2((float)jSummary["AmpSum"], rec);

               rec.OvVdvX = (float)jSummary["VdvX"];
               rec.OvVdvY = (float)jSummary["VdvY"];
               rec.OvVdvZ = (float)jSummary["VdvZ"];
               rec.OvVdvSum = (float)jSummary["VdvSum"];

               rec.OvAminX = ConvertUnitsFromMps2((float)jSummary["AminX"], rec);
               rec.OvAminY = ConvertUnitsFromMps2((float)jSummary["AminY"], rec);
               rec.OvAminZ = ConvertUnitsFromMps2((float)jSummary["AminZ"], rec);
               rec.OvAminSum = ConvertUnitsFromMps2((float)jSummary["AminSum"], rec);

               rec.OvAmaxX = ConvertUnitsFromMps2((float)jSummary["AmaxX"], rec);
               rec.OvAmaxY = ConvertUnitsFromMps2((float)jSummary["AmaxY"], rec);
               rec.OvAmaxZ = ConvertUnitsFromMps2((float)jSummary["AmaxZ"], rec);
               rec.OvAmaxSum = ConvertUnitsFromMps2((float)jSummary["AmaxSum"], rec);

               rec.A1X = ConvertUnitsFromMps2((float)jSummary["A1x"], rec);
               rec.A1Y = ConvertUnitsFromMps2((float)jSummary["A1y"], rec);
               rec.A1Z = ConvertUnitsFromMps2((float)jSummary["A1z"], rec);
               rec.A1Sum = ConvertUnitsFromMps2((float)jSummary["A1Sum"], rec);

               rec.A2X = ConvertUnitsFromMps2((float)jSummary["A2x"], rec);
               rec.A2Y = ConvertUnitsFromMps2((float)jSummary["A2y"], rec);
               rec.A2Z = ConvertUnitsFromMps2((float)jSummary["A2z"], rec);
               rec.A2Sum = ConvertUnitsFromMps2((float)jSummary["A2Sum"], rec);

               rec.A4X = ConvertUnitsFromMps2((float)jSummary["A4x"], rec);
               rec.A4Y = ConvertUnitsFromMps2((float)jSummary["A4y"], rec);
               rec.A4Z = ConvertUnitsFromMps2((float)jSummary["A4z"], rec);
               rec.A4Sum = ConvertUnitsFromMps2((float)jSummary["A4Sum"], rec);

               rec.A8X = ConvertUnitsFromMps2((float)jSummary["A8x"], rec);
               rec.A8Y = ConvertUnitsFromMps2((float)jSummary["A8y"], rec);
               rec.A8Z = ConvertUnitsFromMps2((float)jSummary["A8z"], rec);
               rec.A8Sum = ConvertUnitsFromMps2((float)jSummary["A8Sum"], rec);

               // The four A8Act values are optional. A missing one throws inside this try and is
               // ignored, leaving it and the ones after it unchanged, while the earlier ones keep
               // their new values.
               try
               {
                  rec.A8ActX = (float)jSummary["A8Actx"];
                  rec.A8ActY = (float)jSummary["A8Acty"];
                  rec.A8ActZ = (float)jSummary["A8Actz"];
                  rec.A8ActSum = (float)jSummary["A8ActSum"];
               }
               catch
               {
               }

               // Unlike A8Act, these four are required.
               rec.A8ExpX = (float)jSummary["A8Expx"];
               rec.A8ExpY = (float)jSummary["A8Expy"];
               rec.A8ExpZ = (float)jSummary["A8Expz"];
               rec.A8ExpSum = (float)jSummary["A8ExpSum"];

               // Note:  Last OV/Peak readings include peak readings from last partially expired interval (and it can be partially expired)
               rec.OvCFmpX = ConvertUnitsFromMps2((float)jSummary["CFmpx"], rec);
               rec.OvCFmpY = ConvertUnitsFromMps2((float)jSummary["CFmpy"], rec);
               rec.OvCFmpZ = ConvertUnitsFromMps2((float)jSummary["CFmpz"], rec);
               rec.OvCFmpSum = ConvertUnitsFromMps2((float)jSummary["CFmpSum"], rec);

               rec.OverUnder = (int)jSummary["OverUnder"];

               rec.OverUnderTimeX = (int)jSummary["OverUnderTimeX"];
               rec.OverUnderTimeY = (int)jSummary["OverUnderTimeY"];
               rec.OverUnderTimeZ = (int)jSummary["OverUnderTimeZ"];

               rec.OverUnderOccurancesX = (int)jSummary["OverUnderOccurancesX"];
               rec.OverUnderOccurancesY = (int)jSummary["OverUnderOccurancesY"];
               rec.OverUnderOccurancesZ = (int)jSummary["OverUnderOccurancesZ"];

               rec.PE_Sum = (float)jSummary["PESum"];

               // Set to fixed values here, not read from the file.
               rec.RunInterrupted = false;
               rec.FileID = 0;

               // RunTimeSeconds is the Duration only when at least one time-history timestamp was
               // collected. WholeBodyA8 is computed from it in either branch, before the
               // correction below.
               if (rec.TimeStamp.Count > 0)
               {
                  rec.RunTimeSeconds = rec.Duration;
                  rec.WholeBodyA8 = GetA8ForWholeBody(rec, rec.RunTimeSeconds);
               }
               else
               {
                  rec.RunTimeSeconds = 0;
                  rec.WholeBodyA8 = GetA8ForWholeBody(rec, rec.RunTimeSeconds);
               }

               // Special case: Some reordings lost their Summary section...[HVM-502]
               if ((0 == rec.RunTimeSeconds) && (rec.HVMSampleData.Count > 1))
               {
                  // Reached when RunTimeSeconds came out as 0 while more than one sample exists.
                  // The run time is then the sample span plus one average interval; for example,
                  // samples 59 s apart with an average time of 1 give 60. WholeBodyA8 was already
                  // computed with 0 and is not recomputed.
                  rec.MissingSummary = true;
                  TimeSpan runTime = rec.HVMSampleData[rec.HVMSampleData.Count - 1].TimeStamp - rec.HVMSampleData[0].TimeStamp;
                  rec.RunTimeSeconds = (int)runTime.TotalSeconds + rec.IntervalTime.GetHvmAverageTime();
               }
            }
            else
            {
               retVal = false;
               Console.WriteLine("No Summary data exists in the file");
               if (reply.Message == string.Empty)
               {
                  reply.Message = "No Summary data exists in the file";
                  reply.Response = ServiceResponse.WARNING;
               }
            }
         }
         catch (Exception exc)
         {
            retVal = false;
            Console.WriteLine(String.Format("Error occurred while processing Summary data: {0}", exc.Message));
         }

         return retVal;
      }

      /// <summary>
      /// Converts one parsed block into samples appended to rec.HVMSampleData and rec.TimeStamp. In
      /// each row, column 0 is the timestamp, 1-4 are RMS for X, Y, Z and sum, and 5-8 are peak
      /// values. Only rows longer than nine columns also carry 9-11 VDV, 12-15 minimum, 16-19
      /// maximum and 20-23 raw. Octave bins start at 24 and the flags are in the last column. A
      /// failing cast returns false and keeps the rows already added.
      /// </summary>
      private bool ProcessDataBlock(JObject json, HvmRecord rec)
      {
         // Bin counts for each octave mode; each bin occupies six columns in a row.
         const int FULLOBA_NUMOFBINS = 13;
         const int THIRDOBA_NUMOFBINS = 39;

         bool retVal = true;

         try
         {
            JArray jsamples = (JArray)json["TimeHistory"];
            // An empty array is accepted and adds nothing. Missing-sample checks run per block, so
            // a gap between the last row of one block and the first row of the next is not
            // reported.
            if (jsamples.Count > 0)
            {
               // Sanity check to make sure we are not dropping 
               // data points.
               CheckForMissingData(rec, jsamples);

               // Increment Logging Length
               rec.NumberOfTimeSlots += jsamples.Count;

               // The Overload column number is different depending
               // upon if we are logging OBA data
               int overloadCol = jsamples[0].Count() - 1;

               // The flags column index is taken from the first row and used for every row in the
               // block, so all rows must have that same length.
               for (int j = 0; j < jsamples.Count; ++j)
               {
                  // Process this data point
                  H2IntervalData h2Data = new H2IntervalData();
                  h2Data.TimeStamp = SlmConstants.Epoch.AddSeconds((double)jsamples[j][0]);

                  // Every level value goes through ConvertUnitsFromMps2 with rec, except the VDV
                  // values below.
                  h2Data.RmsX = ConvertUnitsFromMps2((float)jsamples[j][1], rec);
                  h2Data.RmsY = ConvertUnitsFromMps2((float)jsamples[j][2], rec);
                  h2Data.RmsZ = ConvertUnitsFromMps2((float)jsamples[j][3], rec);
                  h2Data.RmsSum = ConvertUnitsFromMps2((float)jsamples[j][4], rec);

                  h2Data.PeakX = ConvertUnitsFromMps2((float)jsamples[j][5], rec);
                  h2Data.PeakY = ConvertUnitsFromMps2((float)jsamples[j][6], rec);
                  h2Data.PeakZ = ConvertUnitsFromMps2((float)jsamples[j][7], rec);
                  h2Data.PeakSum = ConvertUnitsFromMps2((float)jsamples[j][8], rec);

                  if (jsamples[j].Count() > 9)
                  {
                     // VDV values are stored as read, without unit conversion.
                     h2Data.vdvX = (float)jsamples[j][9];
                     h2Data.vdvY = (float)jsamples[j][10];
                     h2Data.vdvZ = (float)jsamples[j][11];

                     h2Data.minX = ConvertUnitsFromMps2((float)jsamples[j][12], rec);
                     h2Data.minY = ConvertUnitsFromMps2((float)jsamples[j][13], rec);
                     h2Data.minZ = ConvertUnitsFromMps2((float)jsamples[j][14], rec);
                     h2Data.minSum = ConvertUnitsFromMps2((float)jsamples[j][15], rec);

                     h2Data.maxX = ConvertUnitsFromMps2((float)jsamples[j][16], rec);
                     h2Data.maxY = ConvertUnitsFromMps2((float)jsamples[j][17], rec);
                     h2Data.maxZ = ConvertUnitsFromMps2((float)jsamples[j][18], rec);
                     h2Data.maxSum = ConvertUnitsFromMps2((float)jsamples[j][19], rec);

                     h2Data.RawX = ConvertUnitsFromMps2((float)jsamples[j][20], rec);
                     h2Data.RawY = ConvertUnitsFromMps2((float)jsamples[j][21], rec);
                     h2Data.RawZ = ConvertUnitsFromMps2((float)jsamples[j][22], rec);
                     h2Data.RawSum = ConvertUnitsFromMps2((float)jsamples[j][23], rec);
                  }

                  if (rec.FullOba)
                  {
                     // Full-octave bins occupy columns 24 to 101 (13 bins × 6).
                     int binStartIndex = 24;
                     for (int i = 0; i < FULLOBA_NUMOFBINS; ++i)
                     {
                        h2Data.FullOba.Add(InsertDataIntoObaBin(jsamples, j, binStartIndex, i, rec));
                     }
                  }

                  if (rec.ThirdOba)
                  {
                     // With full octaves present, the third-octave bins start after them at 24 +
                     // 78 = 102, so third-octave bin 5 reads columns 132 to 137. Without full
                     // octaves they start at 24.
                     int binStartIndex = rec.FullOba ? 24 + ((3 * FULLOBA_NUMOFBINS) * 2) : 24;
                     for (int i = 0; i < THIRDOBA_NUMOFBINS; ++i)
                     {
                        h2Data.ThirdOba.Add(InsertDataIntoObaBin(jsamples, j, binStartIndex, i, rec));
                     }
                  }

                  // Process the annotations field
                  // First convert the JSON value to an integer
                  int flags = (int)jsamples[j][overloadCol];
                  // Six bits of the flags column: 1, 2 and 4 mark overload on X, Y and Z, and 8,
                  // 16 and 32 mark underrange. For example, 10 sets OverloadY and UnderrangeX.
                  h2Data.OverloadX = ((flags & 1) != 0);
                  h2Data.OverloadY = ((flags & 2) != 0);
                  h2Data.OverloadZ = ((flags & 4) != 0);
                  h2Data.UnderrangeX = ((flags & 8) != 0);
                  h2Data.UnderrangeY = ((flags & 16) != 0);
                  h2Data.UnderrangeZ = ((flags & 32) != 0);

                  // Both lists receive the row in the same order.
                  rec.HVMSampleData.Add(h2Data);
                  rec.TimeStamp.Add(h2Data.TimeStamp);
               }
            }
         }
         catch (Exception)
         {
            retVal = false;
         }

         return retVal;

      }

      /// <summary>
      /// Checks the time history to ensure the data is consistent with 
      /// the given interval time.
      /// </summary>
      private bool CheckForMissingData(HvmRecord rec, JArray timeHistory)
      {
         // Compares the row count in one block with the count that its first and last timestamps
         // imply at the interval's average time. When they differ, it adds BRIRETO annotations to
         // rec.MeterNotesList and returns true.
         bool retVal = false;

         // first get the reported interval time, this helps 
         // in identifying cases where we drop lines and/or get duplicate
         // lines.
         int reportedInterval = rec.IntervalTime.GetHvmAverageTime();
         int numLines = timeHistory.Count;
         if (numLines > 0)
         {
            DateTime firstTimeStamp = SlmConstants.Epoch.AddSeconds((double)timeHistory[0][0]);
            DateTime lastTimeStamp = SlmConstants.Epoch.AddSeconds((double)timeHistory[timeHistory.Count - 1][0]);

            // Expected rows are span / interval + 1, plus 1 more when the span is not a whole
            // multiple, then truncated. A 10 s span at 2 s gives 6, and an 11 s span gives
            // (int)(5.5 + 1 + 1) = 7.
            int totalExpectedLines = (int)(((lastTimeStamp - firstTimeStamp).TotalSeconds / reportedInterval) + 1 +
               (((lastTimeStamp - firstTimeStamp).TotalSeconds % reportedInterval) > 0 ? 1 : 0));
            if (numLines != totalExpectedLines)
            {
               if (numLines < totalExpectedLines)
               {
                  retVal = true;
                  // With fewer rows than expected, each neighbouring pair not exactly one interval
                  // apart gets a note at the earlier time. For example, rows at 10 s and 16 s with
                  // a 2 s interval give 6 / 2 - 1 = 2 missing samples.
                  for (int i = 1; i < numLines; ++i)
                  {
                     DateTime prev = SlmConstants.Epoch.AddSeconds((double)timeHistory[i - 1][0]);
                     DateTime current = SlmConstants.Epoch.AddSeconds((double)timeHistory[i][0]);

                     if (0 != DateTime.Compare(prev.AddSeconds(reportedInterval), current))
                     {
                        // ok we have a missing sample
                        int numDropped = (int)((current - prev).TotalSeconds / reportedInterval) - 1;
                        // The times are written in a fixed pattern with two spaces between date
                        // and time.
                        string message = String.Format("There is/are {0} missing sample(s) from {1} to {2}",
                           numDropped, prev.ToString("yyyy-MMM-dd  HH:mm:ss"), current.ToString("yyyy-MMM-dd  HH:mm:ss"));

                        var note = new MeterAnnotation(prev, AnnotationTypes.BRIRETO);
                        note.Append(message);
                        rec.MeterNotesList.Add(note);
                     }
                  }
               }
               else
               {
                  // With more rows than expected, one note is added at the block's first
                  // timestamp, without locating the duplicates.
                  retVal = true;
                  string message = "There appears to be duplicated samples";
                  var note = new MeterAnnotation(firstTimeStamp, AnnotationTypes.BRIRETO);
                  note.Append(message);
                  rec.MeterNotesList.Add(note);
               }
            }
         }

         return retVal;
      }

      /// <summary>
      /// Process the json file Time History section to locate and extract the OBA records.
      /// </summary>
      /// <param name="timeHistory">JArray time history entries</param>
      /// <param name="interval">Index in the time history for the specified interval</param>
      /// <param name="binStartIndex">oba bin start index</param>
      /// <param name="binIndex">oba bin index</param>
      /// <param name="rec">hvm record</param>
      /// <returns></returns>
      private static H2ObaBin InsertDataIntoObaBin(JArray timeHistory, int interval, int binStartIndex, int binIndex, HvmRecord rec)
      {
         // Reads the six values of one bin starting at binStartIndex + 6 × binIndex: RMS X, Y, Z,
         // then peak X, Y, Z. A failing cast is only logged, so the bin is returned with the
         // values read so far and the row does not fail.
         H2ObaBin binData = new H2ObaBin();

         try
         {
            binData.RmsX = ConvertUnitsFromMps2((float)timeHistory[interval][binStartIndex + 6 * binIndex], rec);
            binData.RmsY = ConvertUnitsFromMps2((float)timeHistory[interval][binStartIndex + 6 * binIndex + 1], rec);
            binData.RmsZ = ConvertUnitsFromMps2((float)timeHistory[interval][binStartIndex + 6 * binIndex + 2], rec);

            binData.PeakX = ConvertUnitsFromMps2((float)timeHistory[interval][binStartIndex + 6 * binIndex + 3], rec);
            binData.PeakY = ConvertUnitsFromMps2((float)timeHistory[interval][binStartIndex + 6 * binIndex + 4], rec);
            binData.PeakZ = ConvertUnitsFromMps2((float)timeHistory[interval][binStartIndex + 6 * binIndex + 5], rec);

            // A converted RmsX of exactly -1 sets both sums to 0. Otherwise each sum is the vector
            // magnitude; for example, 3, 4 and 0 give 5.
            if (binData.RmsX == -1)
            {
               binData.RmsSum = binData.PeakSum = 0;
            }
            else
            {
               binData.RmsSum = (float)Math.Sqrt(Math.Pow(binData.RmsX, 2) + Math.Pow(binData.RmsY, 2) + Math.Pow(binData.RmsZ, 2));
               binData.PeakSum = (float)Math.Sqrt(Math.Pow(binData.PeakX, 2) + Math.Pow(binData.PeakY, 2) + Math.Pow(binData.PeakZ, 2));
            }
         }
         catch (Exception exc)
         {
            Console.WriteLine(String.Format("Error occurred while inserting OBA data into H2ObaBin structure: {0}", exc.Message));
         }

         return binData;
      }
      #region Constants
      /// <summary>
      /// Lines per time-history block, so each parse in that loop sees at most this many rows plus
      /// its wrapper.
      /// </summary>
      private const int TH_BLOCK_SIZE = 1000;
      private const int MIN_VALID_LINE_LENGTH = 30;
      #endregion
   }


}
