// Stand-in for SmartRepairToolsWrapper, the wrapper of the Instant Restore snapshot engine, which
// is outside this product and not available here. A plain stand-in with only the members the
// product calls: the engine's state is its snapshots folder ("Snapshots" beside the config
// folder); it counts as installed while that folder exists, and uninstalling removes it.
using System;
using System.IO;

namespace SmartRepairToolsWrapper
{
    public enum SdsResults
    {
        Success,
        InvalidPath,
        Failed
    }

    public enum SnapshotsMode
    {
        Unknown,
        Eco,
        Perf
    }

    public interface IRepairLogger
    {
        void Info(string text2Log);
        void Error(string text2Log);
    }

    public class InstantRestoreWrapper
    {
        public static InstantRestoreWrapper GetInstance { get; } = new InstantRestoreWrapper();

        private IRepairLogger logger;
        private string snapshotsLocation;

        public void Setup(IRepairLogger repairLogger)
        {
            logger = repairLogger;
        }

        public SdsResults SetupConfig(string configPath)
        {
            if (!Directory.Exists(configPath))
                return SdsResults.InvalidPath;
            snapshotsLocation = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(configPath).TrimEnd(Path.DirectorySeparatorChar)), "Snapshots");
            logger?.Info("Instant Restore engine configured at " + configPath);
            return SdsResults.Success;
        }

        public bool IsInstalled()
        {
            return snapshotsLocation != null && Directory.Exists(snapshotsLocation);
        }

        public string GetSnapshotsLocation()
        {
            return snapshotsLocation;
        }

        public SdsResults InitSnapshotsManagement(string volumeRoot)
        {
            return Directory.Exists(volumeRoot) && snapshotsLocation != null
                && snapshotsLocation.StartsWith(volumeRoot, StringComparison.OrdinalIgnoreCase) ? SdsResults.Success : SdsResults.InvalidPath;
        }

        public SdsResults Uninstall(string volumeRoot, bool force)
        {
            try
            {
                Directory.Delete(snapshotsLocation, true);
                logger?.Info("Instant Restore snapshots removed from " + snapshotsLocation);
                return SdsResults.Success;
            }
            catch (Exception ex)
            {
                logger?.Error("Instant Restore uninstall failed: " + ex.Message);
                return SdsResults.Failed;
            }
        }
    }
}
