using System.Management;

namespace utilities
{
    /// <summary>
    /// A BCD device element; Path is set for device kinds that carry one (partition, file).
    /// </summary>
    public class BcdDeviceElement
    {
        public class DeviceData
        {
            public uint DeviceType { get; set; }
            public string Path { get; set; }
        }

        public DeviceData Device { get; private set; }

        internal BcdDeviceElement(ManagementBaseObject element)
        {
            ManagementBaseObject device = (ManagementBaseObject)element["Device"];
            // Device stays null when the element carries no device object.
            if (device != null)
            {
                Device = new DeviceData { DeviceType = (uint)device["DeviceType"] };
                // Path is looked up by name because only partition and file devices expose it, and
                // indexing a missing property throws.
                foreach (PropertyData property in device.Properties)
                {
                    if (property.Name == "Path")
                    {
                        Device.Path = (string)property.Value;
                    }
                }
            }
        }
    }
}
