using System;
using System.Windows;

using xmlhelper.Result;

namespace Deployer
{
    /// <summary>
    /// Chores the deployer's windows share: keeping the borderless window on screen after a drag,
    /// recording a failure as the exit code, the self-closing message box and the title.
    /// </summary>
    internal class WindowHelper
    {
        private readonly Window _window;

        public WindowHelper(Window window)
        {
            _window = window;
        }

        /// <summary>
        /// After a drag the window is pulled back inside the work area, so its title (the only
        /// place to drag it by) stays reachable.
        /// </summary>
        public void OnDragMoveEnd()
        {
            Rect workArea = SystemParameters.WorkArea;
            _window.Left = Math.Max(workArea.Left, Math.Min(_window.Left, workArea.Right - _window.ActualWidth));
            _window.Top = Math.Max(workArea.Top, Math.Min(_window.Top, workArea.Bottom - _window.ActualHeight));
        }

        /// <summary>
        /// Records the failure as the process exit code (the last failure wins), so the one who
        /// started the deployer, or the non-elevated instance waiting in ElevatePrivilege, sees
        /// it. Callable from any thread.
        /// </summary>
        public static void NotifyError(InstallResultCode code)
        {
            LogWrapper.Logger.Warn("Deployer error: " + code);
            Environment.ExitCode = (int)code;
        }

        /// <summary>
        /// Shows a message box that closes itself after timeoutMs milliseconds.
        /// </summary>
        public static void ShowAutoCloseMessageBox(string text, string caption, int timeoutMs, NativeWrapper.WinAPI.MsgBoxStyle style)
        {
            try
            {
                NativeWrapper.WinAPI.MessageBoxTimeout(IntPtr.Zero, text, caption, (uint)style, 0, timeoutMs);
            }
            catch (Exception ex)
            {
                LogWrapper.Logger.Error("ShowAutoCloseMessageBox failed: " + ex);
            }
        }

        public static string GetWindowTitleString()
        {
            return Resx.Resources.TitleLabelContent;
        }
    }
}
