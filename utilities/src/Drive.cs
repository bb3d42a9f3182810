using System.Management;

namespace utilities
{
    /// <summary>
    /// A Win32_DiskDrive with its storage-management MSFT_Disk (null when there is none).
    /// </summary>
    public class Drive
    {
        public class MsftDisk
        {
            public bool IsReadOnly { get; set; }
        }

        public MsftDisk MsftDiskObj { get; private set; }

        public Drive(ManagementObject diskDrive)
        {
            ManagementScope scope = new ManagementScope(@"root\Microsoft\Windows\Storage");
            // Index pairs the Win32_DiskDrive with MSFT_Disk by Number; when nothing matches,
            // MsftDiskObj stays null.
            ObjectQuery query = new ObjectQuery("SELECT * FROM MSFT_Disk WHERE Number = " + diskDrive["Index"]);
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, query))
            {
                foreach (ManagementObject disk in searcher.Get())
                {
                    MsftDiskObj = new MsftDisk { IsReadOnly = (bool)disk["IsReadOnly"] };
                    // Only the first matching disk is used.
                    break;
                }
            }
        }
    }
}
