/*
 * Adapts the shared static Logger to the IRepairLogger interface that the Instant Restore wrapper
 * takes. Every level forwards unchanged to the matching Logger method. LogFilePath is set to
 * instantrestore.log under the directory passed to the constructor.
 */
using System.IO;

using LogWrapper;
using SmartRepairToolsWrapper;

namespace InstantRestore
{
    public class InstantRestoreLogger : IRepairLogger
    {
        public string LogFilePath { get; set; }
        public InstantRestoreLogger(string logPath)
        {
            this.LogFilePath = Path.Combine(logPath, "instantrestore.log");
        }
        public void Debug(string text2Log) => Logger.Debug(text2Log);
        public void Error(string text2Log) => Logger.Error(text2Log);
        public void Fatal(string text2Log) => Logger.Fatal(text2Log);
        public void Info(string text2Log) => Logger.Info(text2Log);
        public void Warn(string text2Log) => Logger.Warn(text2Log);
    }
}
