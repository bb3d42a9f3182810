using System;
using System.Runtime.InteropServices;

namespace SystemHelper
{
    internal static class Utils
    {
        /// <summary>
        /// Fills a sequential struct from the start of the data; bytes the data lacks stay zero.
        /// </summary>
        internal static object DeserializeObj(byte[] data, Type type)
        {
            int size = Marshal.SizeOf(type);
            byte[] raw = new byte[size];
            Array.Copy(data, raw, Math.Min(size, data.Length));
            IntPtr hBuf = Marshal.AllocHGlobal(size);
            try
            {
                Marshal.Copy(raw, 0, hBuf, size);
                return Marshal.PtrToStructure(hBuf, type);
            }
            finally
            {
                Marshal.FreeHGlobal(hBuf);
            }
        }
    }
}
