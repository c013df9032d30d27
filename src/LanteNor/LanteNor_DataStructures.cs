/*
 * Defines a parse outcome code and two mutable structs holding block and audio record details; as
 * value types, they are copied on assignment.
 */
using BrireTo.SelmeVex.LDCommon.Legacy;

namespace BrireTo.SelmeVex.LanteNor
{
    internal enum ParseResult
    {
        NoResult,
        Success,
        BadFileHeader,
        ParseError,
        CriticalError
    }

    public struct AudioBlockInfo
    {
        public bool firstRec;
        public AudioFormat format;
        public string token;
        public int audioRecord;
        public bool valid;
    }

    public struct BlockInfo
    {
        public BlockTag lastType;
        public BlockTag type;
        public int len;
        public int dataLen;
        public int numRecords;
        public int ver;
        /// <summary>
        /// Offsets are long while the lengths are int, so positions can pass int's range even
        /// though single lengths cannot.
        /// </summary>
        public long start;
        public long dataStart;
        public long boundary;
    }
}
