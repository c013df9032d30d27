/*
 * Holds legacy time-history header values and its list of records, and counts the selected items
 * of each value kind. SetNumVals goes through every item number, asks TimeHistoryOptions whether
 * the item is selected for this manager, and sorts it as a one-second OBA value, a
 * one-third-second OBA value or a float value. The three counts match the three sizes that
 * TimeHistoryRecord.AllocArrays takes.
 */
using System.Collections.Generic;
using BrireTo.SelmeVex.LDCommon.Core;

namespace BrireTo.SelmeVex.LDCommon.Legacy
{
    public class TimeHistoryManager
    {
        public uint THFlags1 { get; set; }
        public uint THFlags2 { get; set; }
        public uint THFlags3 { get; set; }
        public int NumFloatVals { get; set; }
        public int NumOba11Vals { get; set; }
        public int NumOba13Vals { get; set; }
        public int NumTHRecords { get; set; }
        public int RecLen { get; set; }
        public int THStructVer { get; set; }
        public long THDataOffset { get; set; }
        public List<TimeHistoryRecord> THRecs { get; set; }

        public TimeHistoryManager()
        {
            // Starts with an empty list, so records can be added without a null check.
            THRecs = new List<TimeHistoryRecord>();
        }

        public void SetNumVals()
        {
            // The counts are reset first, so calling this again recounts from zero and does not
            // add to the old totals.
            NumFloatVals = 0;
            NumOba11Vals = 0;
            NumOba13Vals = 0;
            // Item numbers are 1-based and the bound is inclusive. For example, if items 2 and 5
            // are selected, item 5 is ONE_SEC_OBA and item 2 is another type, then NumOba11Vals
            // and NumFloatVals each end at 1.
            for (int item = 1; item <= TimeHistoryOptions.NumItems; ++item)
            {
                if (!TimeHistoryOptions.IsSelected(this, item))
                {
                    continue;
                }

                switch (TimeHistoryOptions.GetTHOptionType(item))
                {
                    case THOptionType.ONE_SEC_OBA:
                        NumOba11Vals++;
                        break;
                    case THOptionType.ONE_THIRD_SEC_OBA:
                        NumOba13Vals++;
                        break;
                    // Any option type other than the two OBA kinds counts as one float value.
                    default:
                        NumFloatVals++;
                        break;
                }
            }
        }

        // The selected items as counted by SetNumVals (0 while the time history is off).
        public int NumTimeHistoryItems()
        {
            return NumFloatVals + NumOba11Vals + NumOba13Vals;
        }
    }

    public class TimeHistoryRecord
    {
        public uint Flag { get; set; }
        public long TimeStamp { get; set; }
        public int Action { get; set; }
        public int RecordNum { get; set; }
        public uint Duration { get; set; }
        public float[] THFloatVals { get; set; }
        public float[,] THFullOctaveOba { get; set; }
        public float[,] THThirdOctaveOba { get; set; }

        public TimeHistoryRecord()
        {
            // The arrays start at zero length, so they are non-null before any real sizes are
            // known.
            AllocArrays(0, 0, 0);
        }

        /// <summary>
        /// Replaces all three arrays with new zeroed ones and drops any earlier values. Each OBA
        /// item gets one row of FullOctaveBins or ThirdOctaveBins columns, so numOba11Vals of 2
        /// gives a 2 x FullOctaveBins matrix. A negative count throws OverflowException.
        /// </summary>
        public void AllocArrays(int numFloatVals, int numOba11Vals, int numOba13Vals)
        {
            THFloatVals = new float[numFloatVals];
            THFullOctaveOba = new float[numOba11Vals, SlmConstants.FullOctaveBins];
            THThirdOctaveOba = new float[numOba13Vals, SlmConstants.ThirdOctaveBins];
        }
    }
}
