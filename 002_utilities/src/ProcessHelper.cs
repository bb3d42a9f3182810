using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace utilities
{
    /// <summary>
    /// Starting and controlling processes.
    /// </summary>
    public class ProcessHelper
    {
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
