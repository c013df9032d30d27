/*
 * Carries user, location, job and note text, each starting as an empty string, not null.
 */
namespace BrireTo.SelmeVex.LDCommon.MetaData
{
    public class GeneralInfo
    {
        public string User { get; set; } = "";
        public string Location { get; set; } = "";
        public string JobDescription { get; set; } = "";
        public string Note { get; set; } = "";
    }
}
