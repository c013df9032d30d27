/*
 * Records two stream positions and a list of block entries, and the list starts empty, not null.
 */
using System.Collections.Generic;

namespace BrireTo.SelmeVex.LDCommon.MetaData
{
    public class ManifestMetaBlock
    {
        public long EndOfMeterDataPos { get; set; }
        public long NextMetaBlockPos { get; set; }
        public IList<MetaBlockInfo> BlockList { get; set; } = new List<MetaBlockInfo>();
    }
}
