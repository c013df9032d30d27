/*
 * Byte layouts of two HVM100 record sections, read by marshalling raw record bytes as
 * LDConvert.ByteArrayToStruct does. Sequential layout with Pack = 1 puts each field straight after
 * the previous one with no alignment gaps. The explicit Size makes Marshal.SizeOf report 56 and
 * 260, which is longer than the mapped fields, so the trailing bytes are copied but not named.
 */
using System.Runtime.InteropServices;

namespace BrireTo.SelmeVex.LDCommon.Legacy
{
    // Setup block at the start of an HVM100 record (marker byte 52, or 53 when the file carries a version byte).
    [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Ansi, Size = 56)]
    public struct Setup_t
    {
        public byte startOfRecord;
        public byte mode;
        public byte averaging;
        public byte gainX;
        public byte gainY;
        public byte gainZ;
        public byte storeTimeHour;
        public byte storeTimeMinute;
        public byte sensor;
        public byte integration;
        public byte selectedUnits;
        public byte dbReference;
        public ushort sumX;
        public ushort sumY;
        public ushort sumZ;
        public byte weightX;
        public byte weightY;
        public byte weightZ;
        public byte acDcOutX;
        public byte acDcOutY;
        public byte acDcOutZ;
        public byte autostore;
        public byte storepeak;
        /// <summary>
        /// Each axis sensitivity is a 2-byte mantissa followed by a 1-byte exponent. With Pack = 1
        /// they sit at offsets 26 and 28 for X, 29 and 31 for Y, and 32 and 34 for Z.
        /// </summary>
        public ushort sensitivityMantX;
        public byte sensitivityExpX;
        public ushort sensitivityMantY;
        public byte sensitivityExpY;
        public ushort sensitivityMantZ;
        public byte sensitivityExpZ;
        /// <summary>
        /// Offset 35 is the last mapped byte; bytes 36 to 55 of the block are unmapped.
        /// </summary>
        public byte exposureReference;
    }

    // Last section of an HVM100 record; the run time sits at offset 246 (record offset 2222).
    [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Ansi, Size = 260)]
    public struct Summary_t
    {
        public short TimeHistoryIndex;
        public ushort NumberofWraps;
        public byte Year;
        public byte Month;
        public byte Day;
        public byte Hour;
        public byte Minute;
        public byte Second;
        public short AminXaxis;
        public short AmaxXaxis;
        public short AmpXaxis;
        public short AeqXaxis;
        public short AminYaxis;
        public short AmaxYaxis;
        public short AmpYaxis;
        public short AeqYaxis;
        public short AminZaxis;
        public short AmaxZaxis;
        public short AmpZaxis;
        public short AeqZaxis;
        public short AminSum;
        public short AmaxSum;
        public short AmpSum;
        public short AeqSum;
        public short AvdvX;
        public short AvdvY;
        public short AvdvZ;
        public short AvdvSum;
        /// <summary>
        /// SizeConst makes the marshaller fill a 196-byte array covering offsets 50 to 245. After
        /// the run-time fields, RunInterrupted lands at 252 and FileID at 253, leaving bytes 255 to
        /// 259 unmapped.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 196)]
        public byte[] reserved;
        public short RunSeconds;
        public short RunMinutes;
        public short RunHours;
        public byte RunInterrupted;
        public ushort FileID;
    }
}
