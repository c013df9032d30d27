/*
 * Holds what TranslateFileComplete returns beside its ServiceReply: a record list that starts
 * empty and a bad-record count that starts at zero.
 */
using BrireTo.SelmeVex.LDCommon.Legacy;
using System.Collections.Generic;

namespace BrireTo.SelmeVex.LanteNor
{
    public class HvmDataFileInfo
    {
        public IList<HvmRecordInfo> RecordList { get; set; }
        public int BadRecordCount { get; set; }

        public HvmDataFileInfo()
        {
            BadRecordCount = 0;
            RecordList = new List<HvmRecordInfo>();
        }
    }
}
