/*
 * Declares an empty chart metadata block type with no members.
 */
namespace BrireTo.SelmeVex.LDCommon.MetaData
{
    public class ChartMetaBlock
    {
    }
}
