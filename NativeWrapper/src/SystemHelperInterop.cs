using System;
using System.Runtime.InteropServices;

namespace NativeWrapper
{
    /// <summary>
    /// kernel32 firmware declarations used by SystemHelper: firmware type, UEFI variables and the
    /// raw SMBIOS table.
    /// </summary>
    public static class SystemHelperInterop
    {
        public enum FIRMWARE_TYPE
        {
            UNKNOWN = 0,
            BIOS = 1,
            UEFI = 2,
            MAX = 3,
            INVALID = -1
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool GetFirmwareType(ref FIRMWARE_TYPE FirmwareType);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern uint GetFirmwareEnvironmentVariableW(string lpName, string lpGuid, IntPtr pBuffer, uint nSize);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool SetFirmwareEnvironmentVariableW(string lpName, string lpGuid, IntPtr pValue, uint nSize);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern uint GetSystemFirmwareTable(uint FirmwareTableProviderSignature, uint FirmwareTableID, byte[] pFirmwareTableBuffer, uint BufferSize);
    }
}
