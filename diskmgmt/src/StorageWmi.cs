using System.Management;

namespace diskmgmt
{
    /// <summary>
    /// Windows Storage Management (WMI root\Microsoft\Windows\Storage) access shared by the disk helpers.
    /// </summary>
    internal static class StorageWmi
    {
        public const string NAMESPACE = @"root\Microsoft\Windows\Storage";

        public static ManagementObjectCollection Query(string wql)
        {
            ManagementScope scope = new ManagementScope(NAMESPACE);
            scope.Connect();
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, new ObjectQuery(wql)))
            {
                return searcher.Get();
            }
        }

        public static ManagementObject QueryFirst(string wql)
        {
            foreach (ManagementObject obj in Query(wql))
            {
                return obj;
            }
            return null;
        }

        /// <summary>
        /// Calls a method and returns its ReturnValue (0 is success) and its out parameters.
        /// </summary>
        public static uint Invoke(ManagementObject obj, string method, ManagementBaseObject inParams, out ManagementBaseObject outParams)
        {
            outParams = obj.InvokeMethod(method, inParams, null);
            return outParams == null ? 0u : (uint)outParams["ReturnValue"];
        }
    }
}
