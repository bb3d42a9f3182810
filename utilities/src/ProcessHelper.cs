/*
 * Starts and waits on external programs in several ways, and enables a token privilege.
 * CreateUIProcessFromLocalSystem uses the native declarations below to run a program on the
 * console user's desktop from a service, tracking each native handle it opens so its finally block
 * can release them. LaunchApp, SimpleProcessStart and ExecuteCMD use System.Diagnostics.Process
 * instead and differ in window handling, output capture and timeout. The methods share no state,
 * since the only fields are constants.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace utilities
{
    public class ProcessHelper
    {
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr handle);

        /// <summary>
        /// Enables privilege (e.g. "SeSystemEnvironmentPrivilege") on the process token. False when
        /// the token cannot be opened or the privilege is not held.
        /// </summary>
        public static bool AdjustProcessTokenPrivileges(IntPtr process, string privilege)
        {
            // Any exception from EnablePrivilege becomes a logged false, so callers only check the
            // return value.
            try
            {
                NativeWrapper.WinAPI.EnablePrivilege(process, privilege);
                return true;
            }
            catch (Exception ex)
            {
                LogWrapper.Logger.Error("AdjustProcessTokenPrivileges " + privilege + " failed: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// WTSGetActiveConsoleSessionId returns this value when no session is attached to the
        /// physical console.
        /// </summary>
        private const uint INVALID_SESSION_ID = 0xFFFFFFFF;
        private const uint TOKEN_ALL_ACCESS = 0xF01FF;
        /// <summary>
        /// These two mirror the Win32 SECURITY_IMPERSONATION_LEVEL and TOKEN_TYPE values that
        /// DuplicateTokenEx takes as plain integers.
        /// </summary>
        private const int SecurityImpersonation = 2;
        private const int TokenPrimary = 1;
        /// <summary>
        /// CREATE_NO_WINDOW only suppresses the console window of console programs.
        /// </summary>
        private const uint CREATE_UNICODE_ENVIRONMENT = 0x00000400;
        private const uint CREATE_NO_WINDOW = 0x08000000;
        private const uint INFINITE = 0xFFFFFFFF;

        /// <summary>
        /// Field order and types must match the native STARTUPINFOW layout, since
        /// CreateProcessAsUser reads it as native memory; CharSet.Unicode marshals the strings as
        /// wide characters for the Unicode entry point.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct STARTUPINFO
        {
            public int cb;
            public string lpReserved;
            public string lpDesktop;
            public string lpTitle;
            public uint dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
            public short wShowWindow, cbReserved2;
            public IntPtr lpReserved2, hStdInput, hStdOutput, hStdError;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct PROCESS_INFORMATION
        {
            public IntPtr hProcess, hThread;
            public uint dwProcessId, dwThreadId;
        }

        [DllImport("kernel32.dll")]
        private static extern uint WTSGetActiveConsoleSessionId();

        [DllImport("wtsapi32.dll", SetLastError = true)]
        private static extern bool WTSQueryUserToken(uint sessionId, out IntPtr token);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool DuplicateTokenEx(IntPtr existingToken, uint desiredAccess, IntPtr tokenAttributes,
            int impersonationLevel, int tokenType, out IntPtr newToken);

        [DllImport("userenv.dll", SetLastError = true)]
        private static extern bool CreateEnvironmentBlock(out IntPtr environment, IntPtr token, bool inherit);

        [DllImport("userenv.dll", SetLastError = true)]
        private static extern bool DestroyEnvironmentBlock(IntPtr environment);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CreateProcessAsUser(IntPtr token, string applicationName, string commandLine, IntPtr processAttributes,
            IntPtr threadAttributes, bool inheritHandles, uint creationFlags, IntPtr environment, string currentDirectory,
            ref STARTUPINFO startupInfo, out PROCESS_INFORMATION processInformation);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern uint WaitForSingleObject(IntPtr handle, uint milliseconds);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetExitCodeProcess(IntPtr process, out uint exitCode);

        /// <summary>
        /// From a LocalSystem service, starts exe with args on the active console user's desktop
        /// (with that user's token and environment). Returns the exit code when waitForExit, else
        /// 0 once started; -1 when there is no user session or the process cannot be created.
        /// </summary>
        public static int CreateUIProcessFromLocalSystem(string exe, string args, bool waitForExit, bool hidden)
        {
            // Handles start at zero so the finally block can tell which were opened before an
            // early return.
            IntPtr userToken = IntPtr.Zero, primaryToken = IntPtr.Zero, environment = IntPtr.Zero;
            PROCESS_INFORMATION pi = new PROCESS_INFORMATION();
            try
            {
                uint sessionId = WTSGetActiveConsoleSessionId();
                // The short-circuit keeps the invalid id away from WTSQueryUserToken, which
                // succeeds only for callers holding the TCB privilege, as LocalSystem services do.
                if (sessionId == INVALID_SESSION_ID || !WTSQueryUserToken(sessionId, out userToken))
                {
                    LogWrapper.Logger.Error("CreateUIProcessFromLocalSystem: no active user session, error " + Marshal.GetLastWin32Error());
                    return -1;
                }
                // CreateProcessAsUser is given this primary copy of the user's token, with full
                // access, and the same copy builds the environment block.
                if (!DuplicateTokenEx(userToken, TOKEN_ALL_ACCESS, IntPtr.Zero, SecurityImpersonation, TokenPrimary, out primaryToken))
                {
                    LogWrapper.Logger.Error("DuplicateTokenEx failed: " + Marshal.GetLastWin32Error());
                    return -1;
                }
                // With inherit false, the block holds the user's variables rather than the
                // service's own.
                CreateEnvironmentBlock(out environment, primaryToken, false);
                // winsta0\default is the interactive desktop the user sees, and cb must hold the
                // struct's size before the call.
                STARTUPINFO si = new STARTUPINFO { lpDesktop = @"winsta0\default" };
                si.cb = Marshal.SizeOf(si);
                // CreateEnvironmentBlock builds a Unicode block, so this flag tells
                // CreateProcessAsUser how to read it.
                uint flags = CREATE_UNICODE_ENVIRONMENT | (hidden ? CREATE_NO_WINDOW : 0);
                // The exe is quoted so a path with spaces stays one token, e.g. C:\Program
                // Files\a.exe with args /s gives "C:\Program Files\a.exe" /s; with applicationName
                // null that first token names the program. It runs in its own folder.
                if (!CreateProcessAsUser(primaryToken, null, "\"" + exe + "\" " + args, IntPtr.Zero, IntPtr.Zero, false, flags,
                    environment, System.IO.Path.GetDirectoryName(exe), ref si, out pi))
                {
                    LogWrapper.Logger.Error("CreateProcessAsUser " + exe + " failed: " + Marshal.GetLastWin32Error());
                    return -1;
                }
                // Here 0 only means the process started; finally still closes its handles, which
                // does not end the process.
                if (!waitForExit)
                {
                    return 0;
                }
                // INFINITE blocks until the child exits, however long that takes.
                WaitForSingleObject(pi.hProcess, INFINITE);
                uint exitCode;
                GetExitCodeProcess(pi.hProcess, out exitCode);
                // The cast keeps the bits, so an exit code of 0xFFFFFFFF comes back as -1.
                return (int)exitCode;
            }
            finally
            {
                // Handles are released in reverse order of acquisition; each guard lets an early
                // return arrive here with only some of them opened.
                if (pi.hThread != IntPtr.Zero) CloseHandle(pi.hThread);
                if (pi.hProcess != IntPtr.Zero) CloseHandle(pi.hProcess);
                if (environment != IntPtr.Zero) DestroyEnvironmentBlock(environment);
                if (primaryToken != IntPtr.Zero) CloseHandle(primaryToken);
                if (userToken != IntPtr.Zero) CloseHandle(userToken);
            }
        }

        /// <summary>
        /// Runs exe with args hidden and waits for it. Returns its exit code.
        /// </summary>
        public static int SimpleProcessStart(string exe, string args)
        {
            // Nothing is redirected, so the untimed wait depends only on the child exiting.
            ProcessStartInfo psi = new ProcessStartInfo(exe, args) { CreateNoWindow = true, UseShellExecute = false };
            using (Process p = Process.Start(psi))
            {
                p.WaitForExit();
                return p.ExitCode;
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
            // Disabling redirection applies to the calling thread only; redirected stays false
            // when it was not requested or the call failed, so finally reverts only a change that
            // happened.
            bool redirected = disableFsRedirection && Wow64DisableWow64FsRedirection(ref oldRedirection);
            try
            {
                // Null args become empty, and output is redirected only when a handler exists,
                // since unread redirected pipes could fill and stall the child.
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
                        // Both streams feed the same handler, so stdout and stderr lines arrive
                        // interleaved.
                        process.OutputDataReceived += outputReceived;
                        process.ErrorDataReceived += outputReceived;
                    }
                    process.Start();
                    if (outputReceived != null)
                    {
                        // The asynchronous reads can only begin after Start, once the streams
                        // exist.
                        process.BeginOutputReadLine();
                        process.BeginErrorReadLine();
                    }
                    // timeoutSec is scaled to milliseconds, e.g. 30 becomes 30000; zero or a
                    // negative value skips the timed wait.
                    if (timeoutSec > 0 && !process.WaitForExit(timeoutSec * 1000))
                    {
                        LogWrapper.Logger.Warn("LaunchApp timed out after " + timeoutSec + "s: " + exe);
                        // Disposing the Process object on return does not stop the child.
                        return -1;
                    }
                    // After a timed wait succeeds, this untimed wait also lets the asynchronous
                    // handlers finish delivering output before ExitCode is read.
                    process.WaitForExit();
                    LogWrapper.Logger.Info("LaunchApp " + exe + " exited with " + process.ExitCode);
                    return process.ExitCode;
                }
            }
            finally
            {
                // Reverting in finally restores redirection even when Start throws.
                if (redirected)
                {
                    Wow64RevertWow64FsRedirection(oldRedirection);
                }
            }
        }

        /// <summary>
        /// Runs exe with args hidden, waits for it and returns its exit code; output holds what it
        /// wrote to stdout and stderr.
        /// </summary>
        public static int ExecuteCMD(string exe, string args, out string output)
        {
            ProcessStartInfo psi = new ProcessStartInfo(exe, args ?? string.Empty)
            {
                CreateNoWindow = true,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            using (Process p = Process.Start(psi))
            {
                // Stderr is drained in the background while stdout is read to the end; reading
                // them one after the other could hang when the child fills the stderr pipe while
                // this thread blocks on stdout.
                System.Threading.Tasks.Task<string> error = p.StandardError.ReadToEndAsync();
                output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                // The result is all of stdout followed by all of stderr, not their original
                // interleaving.
                output += error.Result;
                return p.ExitCode;
            }
        }
    }
}
