using System;

namespace SystemHelper
{
    /// <summary>
    /// Error trace of the SystemHelper classes, written to the product log.
    /// </summary>
    public sealed class Tracing
    {
        private static readonly Tracing _inst = new Tracing();
        public static Tracing Instance
        {
            get { return _inst; }
        }

        private Tracing()
        {
        }

        public void AddLogMessage(String msg)
        {
            LogWrapper.Logger.Error("SystemHelper: " + msg);
        }
    }
}
