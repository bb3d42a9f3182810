using System;

namespace OSRIUtils
{
    /// <summary>
    /// The partitioning stage reported through OSRIPartitioningEventHandler.
    /// </summary>
    public class OSRIPartitioningEventArgs : EventArgs
    {
        public OSRIPartitioningEventArgs(OSRIPartitioningStatus status)
        {
            Status = status;
        }

        public OSRIPartitioningStatus Status { get; private set; }
    }
}
