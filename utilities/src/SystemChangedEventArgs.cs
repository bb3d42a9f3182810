/*
 * Carries which system change an event reports, shutdown, reboot or reboot into Windows recovery;
 * the status is fixed at construction.
 */
using System;

namespace utilities
{
    public class SystemChangedEventArgs : EventArgs
    {
        public enum SystemStatus
        {
            Shutdown,
            Reboot,
            Reboot2WinRecovery
        }

        public SystemStatus Status { get; private set; }

        public SystemChangedEventArgs(SystemStatus status)
        {
            Status = status;
        }
    }
}
