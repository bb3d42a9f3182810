using System;

namespace utilities
{
    public class ExceptionHelper
    {
        /// <summary>
        /// AppDomain.UnhandledException handler: logs the exception before the process ends.
        /// </summary>
        public static void GlobalExceptionHandler(object sender, UnhandledExceptionEventArgs e)
        {
            LogWrapper.Logger.Fatal(string.Format("Unhandled exception (terminating: {0}): {1}", e.IsTerminating, e.ExceptionObject));
        }
    }
}
