/*
 * Locates one tagged block by its offset and length, both held as 64-bit values.
 */
using BrireTo.SelmeVex.LDCommon.Legacy;

namespace BrireTo.SelmeVex.LDCommon.MetaData
{
    public class MetaBlockInfo
    {
        public BlockTag BlockTag { get; set; }
        public long Offset { get; set; }
        public long Length { get; set; }
    }
}
