/*
 * Pairs an SlmRecord, created empty with each instance, with an index, long start and end
 * positions and a length; Name and ToString both report that record's DataFileName.
 */
using BrireTo.SelmeVex.LDCommon.Legacy;

namespace BrireTo.SelmeVex.LanteNor
{
    public class RecordInfo
    {
        private string _name;

        /// <summary>
        /// Goes through ToString on every read, so replacing SlmRec changes Name as well.
        /// </summary>
        public string Name
        {
            get
            {
                return this.ToString();
            }
            private set
            {
                _name = value;
            }
        }

        public int Index { get; set; }
        public long StartPos { get; set; }
        public long EndPos { get; set; }
        public int Length { get; set; }
        public SlmRecord SlmRec { get; set; }

        public RecordInfo()
        {
            SlmRec = new SlmRecord();
        }

        public override string ToString()
        {
            return string.Format("{0}", SlmRec.DataFileName);
        }
    }
}
