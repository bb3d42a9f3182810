using System;
using LogWrapper;
using Microsoft.Dism;

namespace utilities
{
    /// <summary>
    /// One DISM session for the process: mounts and unmounts WIM images; Cleanup ends the session.
    /// </summary>
    public class DismUtils
    {
        private static readonly DismUtils instance = new DismUtils();
        private bool initialized = false;

        public static DismUtils Instance
        {
            get { return instance; }
        }

        private DismUtils()
        {
        }

        private void EnsureInitialized()
        {
            if (!initialized)
            {
                DismApi.Initialize(DismLogLevel.LogErrors);
                initialized = true;
            }
        }

        /// <summary>
        /// Mounts image 1 of the WIM read-write into an empty folder; progress, when given, gets
        /// DISM's progress.
        /// </summary>
        public bool MountImage(string wimFile, string mountDir, DismProgressCallback progress = null)
        {
            try
            {
                EnsureInitialized();
                DismApi.MountImage(wimFile, mountDir, 1, false, progress);
                Logger.Info("Mounted " + wimFile + " at " + mountDir);
                return true;
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to mount " + wimFile + " at " + mountDir, ex);
                return false;
            }
        }

        /// <summary>
        /// Unmounts the image mounted at the folder, committing or discarding its changes.
        /// </summary>
        public bool UnmountImage(string mountDir, bool commit, DismProgressCallback progress = null)
        {
            try
            {
                EnsureInitialized();
                DismApi.UnmountImage(mountDir, commit, progress);
                Logger.Info("Unmounted " + mountDir + (commit ? " (committed)" : " (discarded)"));
                return true;
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to unmount " + mountDir, ex);
                return false;
            }
        }

        /// <summary>
        /// Cleans up stale mount points and ends the DISM session.
        /// </summary>
        public void Cleanup()
        {
            try
            {
                EnsureInitialized();
                DismApi.CleanupMountpoints();
                DismApi.Shutdown();
            }
            catch (Exception ex)
            {
                Logger.Error("DISM cleanup failed", ex);
            }
            initialized = false;
        }
    }
}
