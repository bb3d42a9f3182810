using System;
using System.Text;

namespace SystemHelper
{
    public class SystemHelperFactoryException : Exception
    {
        public SystemHelperFactoryException(String msg) : base(msg) { }
    }

    /// <summary>
    /// Entry point of SystemHelper: initializes the WMI and BIOS interop singletons and hands them
    /// out. Log keeps the messages of the SystemHelper classes until GetLogMsg collects them.
    /// </summary>
    public sealed class SystemHelperFactory
    {
        private static readonly StringBuilder logMsg = new StringBuilder();

        private static readonly SystemHelperFactory _inst = new SystemHelperFactory();
        public static SystemHelperFactory Instance
        {
            get { return _inst; }
        }

        private SystemHelperFactory()
        {
        }

        // Read on access, so creating the factory does not create the BIOS singletons.
        public TorritixBiosInterop BiosInterop
        {
            get { return TorritixBiosInterop.Instance; }
        }

        public TorritixSystemInfo SystemInfo
        {
            get { return TorritixSystemInfo.Instance; }
        }

        /// <summary>
        /// WMI comes first: the BIOS interop reads the BIOS caps through it.
        /// </summary>
        public void Initializer(bool supportWMI)
        {
            Log("SystemHelperFactory.Initializer() enter. supportWMI:" + supportWMI.ToString());
            InitWmiInterop(supportWMI);
            BiosInterop.Initializer(supportWMI);
            Log("SystemHelperFactory.Initializer() leave");
        }

        public void InitWmiInterop(bool supportWMI)
        {
            TorritixWmiInterop.Instance.Initializer(supportWMI);
        }

        public static void Log(string msg)
        {
            lock (logMsg)
            {
                logMsg.AppendFormat("{0:HH:mm:ss.fff} {1}", DateTime.Now, msg).AppendLine();
            }
        }

        /// <summary>
        /// Returns the messages logged since the last call and clears them.
        /// </summary>
        public static string GetLogMsg()
        {
            lock (logMsg)
            {
                string msg = logMsg.ToString();
                logMsg.Clear();
                return msg;
            }
        }
    }
}
