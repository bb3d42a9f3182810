/*
 * Wraps one BCD store, exposed by the root\WMI BcdStore class, so its objects can be listed,
 * created and deleted through WMI method calls. The constructor opens an impersonating scope with
 * privileges enabled and binds a ManagementObject to the store by its escaped file path. Each
 * method then fills that method's input parameters, invokes it on the bound object and checks
 * ReturnValue. Objects that are listed or created are wrapped as BCDObject with the same scope and
 * store path.
 */
using System;
using System.Linq;
using System.Management;

namespace utilities
{
    /// <summary>
    /// A BCD store reached through the root\WMI BcdStore class. "" is the system store.
    /// </summary>
    public class WmiBcdstore
    {
        public enum BuiltinElementType : uint
        {
            BcdLibraryDevice_ApplicationDevice = 0x11000001
        }

        public enum BCDDeviceType : uint
        {
            Partition = 2
        }

        private readonly ManagementScope _scope;
        private readonly ManagementObject _store;
        private readonly string _storePath;

        public WmiBcdstore(string storePath)
        {
            // A null path is stored as empty, so Escape never receives null.
            _storePath = storePath ?? string.Empty;
            ConnectionOptions connectionOptions = new ConnectionOptions();
            connectionOptions.Impersonation = ImpersonationLevel.Impersonate;
            connectionOptions.EnablePrivileges = true;
            _scope = new ManagementScope(@"root\WMI", connectionOptions);
            // The file path sits inside a quoted WMI key value, where backslash is an escape
            // character, so it goes through Escape first.
            _store = new ManagementObject(_scope, new ManagementPath(@"root\WMI:BcdStore.FilePath=""" + Escape(_storePath) + @""""), null);
        }

        internal static string Escape(string path)
        {
            // Doubles each backslash, so a\b becomes a\\b. No other character is changed.
            return path.Replace("\\", "\\\\");
        }

        public BCDObject[] EnumerateObjects(BCDObjectType type)
        {
            ManagementBaseObject inParams = _store.GetMethodParameters("EnumerateObjects");
            inParams["Type"] = (uint)type;
            ManagementBaseObject result = _store.InvokeMethod("EnumerateObjects", inParams, null);
            // Convert.ToBoolean turns a null ReturnValue into false, so a failed or empty reply
            // gives an empty array rather than null.
            if (!Convert.ToBoolean(result["ReturnValue"]))
            {
                LogWrapper.Logger.Error(string.Format("EnumerateObjects {0:X} failed in store \"{1}\"", (uint)type, _storePath));
                return new BCDObject[0];
            }
            // A null Objects array also ends in an empty result.
            ManagementBaseObject[] objects = (ManagementBaseObject[])result["Objects"] ?? new ManagementBaseObject[0];
            return objects.Select(o => new BCDObject(_scope, (string)o["Id"], _storePath)).ToArray();
        }

        public bool DeleteObject(string id)
        {
            ManagementBaseObject inParams = _store.GetMethodParameters("DeleteObject");
            inParams["Id"] = id;
            ManagementBaseObject result = _store.InvokeMethod("DeleteObject", inParams, null);
            // Returns the store's ReturnValue as is and, unlike the other two methods, logs
            // nothing.
            return Convert.ToBoolean(result["ReturnValue"]);
        }

        /// <summary>
        /// Returns null when the store refuses the object (for example the id is taken).
        /// </summary>
        public BCDObject CreateObject(string id, uint type)
        {
            ManagementBaseObject inParams = _store.GetMethodParameters("CreateObject");
            inParams["Id"] = id;
            inParams["Type"] = type;
            ManagementBaseObject result = _store.InvokeMethod("CreateObject", inParams, null);
            if (!Convert.ToBoolean(result["ReturnValue"]))
            {
                LogWrapper.Logger.Error(string.Format("CreateObject {0} type {1:X} failed", id, type));
                return null;
            }
            return new BCDObject(_scope, id, _storePath);
        }
    }
}
