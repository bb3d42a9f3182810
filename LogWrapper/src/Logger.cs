/*
 * Process-wide file log. Init sets the target file and the debug switch, and every level method
 * ends in Write, which appends one line while holding a shared lock, so lines from this process's
 * threads never interleave. Before Init nothing is written, and I/O or access failures while
 * appending are swallowed, so they do not reach the caller.
 */
using System;
using System.IO;

namespace LogWrapper
{
    /// <summary>
    /// The product's log: timestamped lines appended to one file. The XxxIf forms are assertions:
    /// they log the message when the condition is false.
    /// </summary>
    public static class Logger
    {
        private static readonly object syncRoot = new object();
        private static string logFilePath;
        private static bool debugEnabled;

        public static void Init(string logFile, object config, bool debug)
        {
            lock (syncRoot)
            {
                // GetFullPath resolves a relative logFile against the current directory and throws
                // on null. The folder is created now because AppendAllText does not create
                // folders.
                string dir = Path.GetDirectoryName(Path.GetFullPath(logFile));
                if (!string.IsNullOrEmpty(dir))
                {
                    Directory.CreateDirectory(dir);
                }
                logFilePath = logFile;
                debugEnabled = debug;
            }
        }

        public static void Debug(string msg)
        {
            // debugEnabled is read without the lock; with debug off, Debug and DebugIf write
            // nothing.
            if (debugEnabled)
            {
                Write("DEBUG", msg);
            }
        }

        public static void Info(string msg)
        {
            Write("INFO", msg);
        }

        public static void Warn(string msg)
        {
            Write("WARN", msg);
        }

        public static void Error(string msg)
        {
            Write("ERROR", msg);
        }

        public static void Error(string msg, Exception ex)
        {
            Write("ERROR", msg + " " + ex);
        }

        public static void Fatal(string msg)
        {
            Write("FATAL", msg);
        }

        public static void DebugIf(bool condition, string msg)
        {
            // Assertion style: logs only when the condition is false, e.g. DebugIf(count > 0, ...)
            // logs when count is 0.
            if (!condition)
            {
                Debug(msg);
            }
        }

        public static void InfoIf(bool condition, string msg)
        {
            if (!condition)
            {
                Info(msg);
            }
        }

        public static void WarnIf(bool condition, string msg)
        {
            if (!condition)
            {
                Warn(msg);
            }
        }

        public static void ErrorIf(bool condition, string msg)
        {
            if (!condition)
            {
                Error(msg);
            }
        }

        public static void FatalIf(bool condition, string msg)
        {
            if (!condition)
            {
                Fatal(msg);
            }
        }

        private static void Write(string level, string msg)
        {
            lock (syncRoot)
            {
                // Calls made before Init are dropped, not buffered.
                if (logFilePath == null)
                {
                    return;
                }
                try
                {
                    // Line shape: local time to milliseconds, the managed thread id in brackets,
                    // the level and the message, e.g. "... [7] INFO started".
                    File.AppendAllText(logFilePath, string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2} {3}{4}",
                        DateTime.Now, System.Threading.Thread.CurrentThread.ManagedThreadId, level, msg, Environment.NewLine));
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
            }
        }
    }
}
