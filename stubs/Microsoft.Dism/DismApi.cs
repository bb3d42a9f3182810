// Stands in for the Microsoft.Dism package (managed wrapper of the Windows DISM API, dismapi.dll),
// which this registry does not serve. Only the members the product calls, over the same native API.
using System;
using System.Runtime.InteropServices;

namespace Microsoft.Dism
{
    public enum DismLogLevel
    {
        LogErrors = 0
    }

    /// <summary>
    /// One DISM progress report.
    /// </summary>
    public sealed class DismProgress
    {
    }

    public delegate void DismProgressCallback(DismProgress progress);

    /// <summary>
    /// A failed DISM API call, with its HRESULT.
    /// </summary>
    public class DismException : Exception
    {
        public DismException(int hresult)
            : base(string.Format("DISM API call failed with 0x{0:X8}.", hresult))
        {
            HResult = hresult;
        }
    }

    /// <summary>
    /// Static entry points over dismapi.dll.
    /// </summary>
    public static class DismApi
    {
        private const uint DISM_MOUNT_READWRITE = 0;
        private const uint DISM_MOUNT_READONLY = 1;
        private const uint DISM_COMMIT_IMAGE = 0;
        private const uint DISM_DISCARD_IMAGE = 1;
        private const int DismImageIndex = 0;
        private const int DISMAPI_E_DISMAPI_ALREADY_INITIALIZED = unchecked((int)0xC0040001);

        private delegate void NativeProgressCallback(uint current, uint total, IntPtr userData);

        public static void Initialize(DismLogLevel logLevel)
        {
            int hr = NativeMethods.DismInitialize(logLevel, null, null);
            if (hr != DISMAPI_E_DISMAPI_ALREADY_INITIALIZED)
            {
                ThrowIfFail(hr);
            }
        }

        public static void Shutdown()
        {
            ThrowIfFail(NativeMethods.DismShutdown());
        }

        public static void MountImage(string imageFilePath, string mountPath, int imageIndex, bool readOnly, DismProgressCallback progressCallback)
        {
            NativeProgressCallback native = ToNative(progressCallback);
            ThrowIfFail(NativeMethods.DismMountImage(imageFilePath, mountPath, (uint)imageIndex, null, DismImageIndex,
                readOnly ? DISM_MOUNT_READONLY : DISM_MOUNT_READWRITE, IntPtr.Zero, native, IntPtr.Zero));
            GC.KeepAlive(native);
        }

        public static void UnmountImage(string mountPath, bool commitChanges, DismProgressCallback progressCallback)
        {
            NativeProgressCallback native = ToNative(progressCallback);
            ThrowIfFail(NativeMethods.DismUnmountImage(mountPath, commitChanges ? DISM_COMMIT_IMAGE : DISM_DISCARD_IMAGE,
                IntPtr.Zero, native, IntPtr.Zero));
            GC.KeepAlive(native);
        }

        public static void CleanupMountpoints()
        {
            ThrowIfFail(NativeMethods.DismCleanupMountpoints());
        }

        private static NativeProgressCallback ToNative(DismProgressCallback progressCallback)
        {
            if (progressCallback == null)
            {
                return null;
            }
            // The native current and total counts are dropped: each report reaches the callback as
            // an empty DismProgress. In the Microsoft.Dism package, DismProgress carries Current
            // and Total.
            return (current, total, userData) => progressCallback(new DismProgress());
        }

        // S_OK and the other success codes (S_FALSE, DISMAPI_S_RELOAD_IMAGE_SESSION_REQUIRED) are not failures.
        private static void ThrowIfFail(int hr)
        {
            if (hr < 0)
            {
                throw new DismException(hr);
            }
        }

        private static class NativeMethods
        {
            [DllImport("dismapi.dll", CharSet = CharSet.Unicode)]
            public static extern int DismInitialize(DismLogLevel logLevel, string logFilePath, string scratchDirectory);

            [DllImport("dismapi.dll")]
            public static extern int DismShutdown();

            [DllImport("dismapi.dll", CharSet = CharSet.Unicode)]
            public static extern int DismMountImage(string imageFilePath, string mountPath, uint imageIndex, string imageName,
                int imageIdentifier, uint flags, IntPtr cancelEvent, NativeProgressCallback progress, IntPtr userData);

            [DllImport("dismapi.dll", CharSet = CharSet.Unicode)]
            public static extern int DismUnmountImage(string mountPath, uint flags, IntPtr cancelEvent,
                NativeProgressCallback progress, IntPtr userData);

            [DllImport("dismapi.dll")]
            public static extern int DismCleanupMountpoints();
        }
    }
}
