using System;
using System.IO;

namespace BrireTo.SelmeVex.LDCommon.Helpers
{
    public static class StreamExtensions
    {
        // Copies up to count bytes from the current position; stops early at the end of the source.
        public static void CopyBytesTo(this Stream source, Stream destination, int count)
        {
            byte[] buffer = new byte[Math.Min(count, 81920)];
            int read;
            while (count > 0 && (read = source.Read(buffer, 0, Math.Min(count, buffer.Length))) > 0)
            {
                destination.Write(buffer, 0, read);
                count -= read;
            }
        }
    }
}
