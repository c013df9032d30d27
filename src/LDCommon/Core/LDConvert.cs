using System;
using System.Runtime.InteropServices;
using System.Text;

namespace BrireTo.SelmeVex.LDCommon.Core
{
    public static class LDConvert
    {
        /// <summary>
        /// Marshals a struct from the bytes that start at offset; bytes missing at the end of a short array read as zero.
        /// </summary>
        public static T ByteArrayToStruct<T>(byte[] data, int offset) where T : struct
        {
            int size = Marshal.SizeOf<T>();
            byte[] buffer = new byte[size];
            Array.Copy(data, offset, buffer, 0, Math.Max(0, Math.Min(size, data.Length - offset)));
            GCHandle handle = GCHandle.Alloc(buffer, GCHandleType.Pinned);
            try
            {
                return Marshal.PtrToStructure<T>(handle.AddrOfPinnedObject());
            }
            finally
            {
                handle.Free();
            }
        }

        /// <summary>
        /// UTF-8 text of the bytes up to the first NUL.
        /// </summary>
        public static string ByteArrayToString(byte[] data)
        {
            int len = Array.IndexOf(data, (byte)0);
            return Encoding.UTF8.GetString(data, 0, len < 0 ? data.Length : len);
        }
    }
}
