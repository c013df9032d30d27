/*
 * Wraps one GeneralInfo, which is created at construction so it starts non-null.
 */
namespace BrireTo.SelmeVex.LDCommon.MetaData
{
    public class GeneralMetaBlock
    {
        public GeneralInfo GeneralInfo { get; set; } = new GeneralInfo();
    }
}
