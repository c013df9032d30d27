/*
 * Pairs an HvmRecord, created empty with each instance, with its start and end positions; Name and
 * ToString both report that record's FileName.
 */
using BrireTo.SelmeVex.LDCommon.Legacy;

namespace BrireTo.SelmeVex.LanteNor
{
    public class HvmRecordInfo
    {
        private string _name;

        /// <summary>
        /// Goes through ToString on every read, so it follows HvmRec, including a replaced one.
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
        public int StartPos { get; set; }
        public int EndPos { get; set; }
        public HvmRecord HvmRec { get; set; }

        public HvmRecordInfo()
        {
            HvmRec = new HvmRecord();
        }

        public override string ToString()
        {
            return string.Format("{0}", HvmRec.FileName);
        }
    }
}
