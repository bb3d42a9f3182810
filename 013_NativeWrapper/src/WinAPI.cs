using System;
using System.Runtime.InteropServices;
using System.Text;

namespace NativeWrapper
{
    /// <summary>
    /// Windows API declarations used by the product's helpers.
    /// </summary>
    public static class WinAPI
    {
        public enum FirmwareType
        {
            Unknown = 0,
            Bios = 1,
            Uefi = 2,
            Max = 3
        }

        [DllImport("kernel32.dll")]
        public static extern IntPtr GetCurrentProcess();

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, EntryPoint = "GetFirmwareEnvironmentVariableW", SetLastError = true)]
        public static extern uint GetFirmwareEnvironmentVariable(string lpName, string lpGuid, byte[] pBuffer, uint nSize);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, EntryPoint = "SetFirmwareEnvironmentVariableW", SetLastError = true)]
        public static extern bool SetFirmwareEnvironmentVariable(string lpName, string lpGuid, byte[] pBuffer, uint nSize);

        public static int GetLastError()
        {
            return Marshal.GetLastWin32Error();
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool GetFirmwareType(ref FirmwareType firmwareType);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern uint QueryDosDevice(string lpDeviceName, StringBuilder lpTargetPath, int ucchMax);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, EntryPoint = "RegLoadKeyW", SetLastError = true)]
        public static extern int RegLoadKey(uint hKey, string lpSubKey, string lpFile);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, EntryPoint = "RegUnLoadKeyW", SetLastError = true)]
        public static extern int RegUnLoadKey(uint hKey, string lpSubKey);

        /// <summary>MessageBox styles (MB_*).</summary>
        public enum MsgBoxStyle : uint
        {
            MB_ICONERROR = 0x00000010
        }

        /// <summary>MessageBox that closes itself after dwMilliseconds (user32, undocumented).</summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "MessageBoxTimeoutW", SetLastError = true)]
        public static extern int MessageBoxTimeout(IntPtr hWnd, string lpText, string lpCaption, uint uType, short wLanguageId, int dwMilliseconds);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, EntryPoint = "SetVolumeMountPointW", SetLastError = true)]
        public static extern bool SetVolumeMountPoint(string lpszVolumeMountPoint, string lpszVolumeName);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, EntryPoint = "DeleteVolumeMountPointW", SetLastError = true)]
        public static extern bool DeleteVolumeMountPoint(string lpszVolumeMountPoint);
    }
}
