using System;
using System.Collections.Generic;
using System.Management;

namespace utilities
{
    /// <summary>
    /// A BcdObject of a BCD store; elements come back as BcdDeviceElement, BcdObjectElement or,
    /// for other kinds, the WMI element itself.
    /// </summary>
    public class BCDObject
    {
        private readonly ManagementObject _obj;
        private Dictionary<WmiBcdstore.BuiltinElementType, object> _elements;

        public string Id { get; private set; }

        internal BCDObject(ManagementScope scope, string id, string storePath)
        {
            Id = id;
            _obj = new ManagementObject(scope, new ManagementPath(@"root\WMI:BcdObject.Id=""" + id + @""",StoreFilePath=""" + WmiBcdstore.Escape(storePath) + @""""), null);
        }

        /// <summary>
        /// All elements of the object, keyed by element type; read on first use.
        /// </summary>
        public Dictionary<WmiBcdstore.BuiltinElementType, object> elementsDict
        {
            get
            {
                if (_elements == null)
                {
                    var elements = new Dictionary<WmiBcdstore.BuiltinElementType, object>();
                    ManagementBaseObject result = _obj.InvokeMethod("EnumerateElements", null, null);
                    // A null Elements array is treated as empty, so an object without elements
                    // caches an empty dictionary.
                    foreach (ManagementBaseObject element in (ManagementBaseObject[])result["Elements"] ?? new ManagementBaseObject[0])
                    {
                        // The indexer is used rather than Add, so a repeated type overwrites the
                        // earlier entry instead of throwing.
                        elements[(WmiBcdstore.BuiltinElementType)(uint)element["Type"]] = Wrap(element);
                    }
                    // The cache is only assigned after the whole enumeration succeeds, so a
                    // failure leaves it null and the next read tries again. It is never reset, so
                    // later Set calls don't show up here.
                    _elements = elements;
                }
                return _elements;
            }
        }

        /// <summary>
        /// Returns null when the object has no element of this type.
        /// </summary>
        public object GetElement(uint type)
        {
            ManagementBaseObject inParams = _obj.GetMethodParameters("GetElement");
            inParams["Type"] = type;
            ManagementBaseObject result = _obj.InvokeMethod("GetElement", inParams, null);
            // A false ReturnValue is taken to mean the element is absent, not that the call
            // failed.
            if (!Convert.ToBoolean(result["ReturnValue"]))
            {
                return null;
            }
            return Wrap((ManagementBaseObject)result["Element"]);
        }

        private static object Wrap(ManagementBaseObject element)
        {
            switch ((string)element["__CLASS"])
            {
                case "BcdDeviceElement":
                    return new BcdDeviceElement(element);
                case "BcdObjectElement":
                    // Object elements keep only their Id.
                    return new BcdObjectElement((string)element["Id"]);
                default:
                    return element;
            }
        }

        /// <summary>
        /// Arguments alternate between parameter name and value, so an odd count throws. Every
        /// caller passes Type first because the log line prints nameValues[1] in hex.
        /// </summary>
        private bool Invoke(string method, params object[] nameValues)
        {
            ManagementBaseObject inParams = _obj.GetMethodParameters(method);
            for (int i = 0; i < nameValues.Length; i += 2)
            {
                inParams[(string)nameValues[i]] = nameValues[i + 1];
            }
            ManagementBaseObject result = _obj.InvokeMethod(method, inParams, null);
            bool ok = Convert.ToBoolean(result["ReturnValue"]);
            LogWrapper.Logger.ErrorIf(ok, string.Format("{0} {1:X} failed on {2}", method, nameValues[1], Id));
            return ok;
        }

        public bool SetStringElement(string value, uint type)
        {
            return Invoke("SetStringElement", "Type", type, "String", value);
        }

        public bool SetPartitionDeviceElement(string path, uint type, string additionalOptions, uint deviceType)
        {
            return Invoke("SetPartitionDeviceElement", "Type", type, "DeviceType", deviceType, "AdditionalOptions", additionalOptions, "Path", path);
        }

        public bool SetObjectListElement(string[] ids, uint type)
        {
            return Invoke("SetObjectListElement", "Type", type, "Ids", ids);
        }

        public bool SetFileDeviceElement(uint type, string path, uint deviceType, string additionalOptions,
            uint parentDeviceType, string parentAdditionalOptions, string parentPath)
        {
            return Invoke("SetFileDeviceElement", "Type", type, "DeviceType", deviceType, "AdditionalOptions", additionalOptions,
                "Path", path, "ParentDeviceType", parentDeviceType, "ParentAdditionalOptions", parentAdditionalOptions, "ParentPath", parentPath);
        }

        public bool SetIntegerElement(ulong value, uint type)
        {
            return Invoke("SetIntegerElement", "Type", type, "Integer", value);
        }

        public bool SetBooleanElement(bool value, uint type)
        {
            return Invoke("SetBooleanElement", "Type", type, "Boolean", value);
        }
    }
}
