using Newtonsoft.Json.Linq;

namespace BrireTo.SelmeVex.LDCommon.Utilities
{
    /// <summary>
    /// This is static, so it is shared by every caller in the process rather than held per record.
    /// </summary>
    public static class H2Index
    {
        // Column layout of the HVM200 time history ("TimeHistoryColumns") of the last file read.
        public static JToken Layout { get; set; }
    }
}
