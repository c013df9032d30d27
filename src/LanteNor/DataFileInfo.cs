/*
 * Holds a data start offset and a list of record descriptors; the list starts empty, so callers
 * can add to it without null checks.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using BrireTo.SelmeVex.LDCommon.Legacy;

namespace BrireTo.SelmeVex.LanteNor
{
   [ExcludeFromCodeCoverage] // Data only class
   public class DataFileInfo
   {
      public long DataStart { get; set; }

      public IList<RecordInfo> RecordList { get; set; }

      public DataFileInfo()
      {
         RecordList = new List<RecordInfo>();
      }
   }
}
