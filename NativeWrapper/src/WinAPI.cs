using System;
using System.ComponentModel;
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

        private const uint TOKEN_ADJUST_PRIVILEGES = 0x0020;
        private const uint TOKEN_QUERY = 0x0008;
        private const uint SE_PRIVILEGE_ENABLED = 0x00000002;
        private const int ERROR_NOT_ALL_ASSIGNED = 1300;

        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        private struct TOKEN_PRIVILEGES
        {
            public uint PrivilegeCount;
            public long Luid;
            public uint Attributes;
        }

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool OpenProcessToken(IntPtr processHandle, uint desiredAccess, out IntPtr tokenHandle);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool LookupPrivilegeValue(string systemName, string name, out long luid);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool AdjustTokenPrivileges(IntPtr tokenHandle, bool disableAllPrivileges, ref TOKEN_PRIVILEGES newState,
            uint bufferLength, IntPtr previousState, IntPtr returnLength);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr handle);

        /// <summary>
        /// Enables privilege (e.g. "SeSystemEnvironmentPrivilege") on the process token. Throws a
        /// Win32Exception with the Windows error when the token cannot be opened or the privilege
        /// is not held.
        /// </summary>
        public static void EnablePrivilege(IntPtr process, string privilege)
        {
            IntPtr token;
            if (!OpenProcessToken(process, TOKEN_ADJUST_PRIVILEGES | TOKEN_QUERY, out token))
            {
                int error = GetLastError();
                throw new Win32Exception(error, "OpenProcessToken failed: " + error);
            }
            try
            {
                TOKEN_PRIVILEGES tp = new TOKEN_PRIVILEGES { PrivilegeCount = 1, Attributes = SE_PRIVILEGE_ENABLED };
                bool ok = LookupPrivilegeValue(null, privilege, out tp.Luid)
                    && AdjustTokenPrivileges(token, false, ref tp, 0, IntPtr.Zero, IntPtr.Zero);
                int error = GetLastError();
                if (!ok || error == ERROR_NOT_ALL_ASSIGNED)
                {
                    throw new Win32Exception(error, "Enabling " + privilege + " failed: " + error);
                }
            }
            finally
            {
                CloseHandle(token);
            }
        }
    }
}
