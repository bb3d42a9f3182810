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

        /// <summary>
        /// WPF Application.DispatcherUnhandledException handler: logs the exception; it stays
        /// unhandled, so the program ends as it would without the handler.
        /// </summary>
        public static void App_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            LogWrapper.Logger.Fatal("Unhandled dispatcher exception: " + e.Exception);
        }
    }
}
