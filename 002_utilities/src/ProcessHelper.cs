using System;
using System.Runtime.InteropServices;
using System.Diagnostics;

namespace utilities
{
    public class ProcessHelper
    {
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
        /// Enables privilege (e.g. "SeSystemEnvironmentPrivilege") on the process token. False when
        /// the token cannot be opened or the privilege is not held.
        /// </summary>
        public static bool AdjustProcessTokenPrivileges(IntPtr process, string privilege)
        {
            IntPtr token = IntPtr.Zero;
            try
            {
                if (!OpenProcessToken(process, TOKEN_ADJUST_PRIVILEGES | TOKEN_QUERY, out token))
                {
                    LogWrapper.Logger.Error("OpenProcessToken failed: " + Marshal.GetLastWin32Error());
                    return false;
                }
                TOKEN_PRIVILEGES tp = new TOKEN_PRIVILEGES { PrivilegeCount = 1, Attributes = SE_PRIVILEGE_ENABLED };
                if (!LookupPrivilegeValue(null, privilege, out tp.Luid))
                {
                    LogWrapper.Logger.Error("LookupPrivilegeValue " + privilege + " failed: " + Marshal.GetLastWin32Error());
                    return false;
                }
                bool ok = AdjustTokenPrivileges(token, false, ref tp, 0, IntPtr.Zero, IntPtr.Zero);
                int error = Marshal.GetLastWin32Error();
                if (!ok || error == ERROR_NOT_ALL_ASSIGNED)
                {
                    LogWrapper.Logger.Error("AdjustTokenPrivileges " + privilege + " failed: " + error);
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                LogWrapper.Logger.Error("AdjustProcessTokenPrivileges " + privilege + " failed: " + ex.Message);
                return false;
            }
            finally
            {
                if (token != IntPtr.Zero)
                {
                    CloseHandle(token);
                }
            }
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool Wow64DisableWow64FsRedirection(ref IntPtr oldValue);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool Wow64RevertWow64FsRedirection(IntPtr oldValue);

        /// <summary>
        /// Runs exe with args in workDir and returns its exit code. timeoutSec 0 waits until it
        /// exits; when the timeout passes first, -1 is returned and the process keeps running.
        /// outputReceived, when given, gets its output lines. disableFsRedirection lets a 32-bit
        /// caller start the 64-bit System32 tools.
        /// </summary>
        public static int LaunchApp(string exe, string args, int timeoutSec, DataReceivedEventHandler outputReceived, string workDir, ProcessWindowStyle windowStyle, bool disableFsRedirection = false)
        {
            IntPtr oldRedirection = IntPtr.Zero;
            bool redirected = disableFsRedirection && Wow64DisableWow64FsRedirection(ref oldRedirection);
            try
            {
                ProcessStartInfo startInfo = new ProcessStartInfo(exe, args ?? string.Empty)
                {
                    WorkingDirectory = workDir,
                    WindowStyle = windowStyle,
                    CreateNoWindow = windowStyle == ProcessWindowStyle.Hidden,
                    UseShellExecute = false,
                    RedirectStandardOutput = outputReceived != null,
                    RedirectStandardError = outputReceived != null
                };
                using (Process process = new Process { StartInfo = startInfo })
                {
                    if (outputReceived != null)
                    {
                        process.OutputDataReceived += outputReceived;
                        process.ErrorDataReceived += outputReceived;
                    }
                    process.Start();
                    if (outputReceived != null)
                    {
                        process.BeginOutputReadLine();
                        process.BeginErrorReadLine();
                    }
                    if (timeoutSec > 0 && !process.WaitForExit(timeoutSec * 1000))
                    {
                        LogWrapper.Logger.Warn("LaunchApp timed out after " + timeoutSec + "s: " + exe);
                        return -1;
                    }
                    process.WaitForExit();
                    LogWrapper.Logger.Info("LaunchApp " + exe + " exited with " + process.ExitCode);
                    return process.ExitCode;
                }
            }
            finally
            {
                if (redirected)
                {
                    Wow64RevertWow64FsRedirection(oldRedirection);
                }
            }
        }
    }
}
