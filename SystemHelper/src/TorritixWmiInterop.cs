using System;
using System.Management;
using System.IO;
using System.Linq;

namespace SystemHelper
{
    //=============================
    //Exception classes
    //=============================
    public class TorritixWmiInteropException : Exception
    {
        public TorritixWmiInteropException() { }
        public TorritixWmiInteropException(String msg) : base(msg) { }
        public TorritixWmiInteropException(String msg, Exception inner) : base(msg, inner) { }
    }
    public class TorritixWmiInteropNotSupportWMIException : Exception
    {
        public TorritixWmiInteropNotSupportWMIException() { }
        public TorritixWmiInteropNotSupportWMIException(String msg) : base(msg) { }
        public TorritixWmiInteropNotSupportWMIException(String msg, Exception inner) : base(msg, inner) { }
    }
    //=============================
    //Main interop class
    //=============================

    public sealed class TorritixWmiInterop
    {
        private const String nsWMI = @"\\.\root\wmi";

        private const String pathClsQDat = "QDat";
        private const String pathClsWMIQry = "WMI_Query";
        private const String pathClsBDat = "BDat";
        private const String pathClsBFn = "BFn";

        // Member Varaibles
        private ManagementScope mgmtScope;
        private ObjectGetOptions optsGet;

        private ManagementPath mpathQDat = new ManagementPath(pathClsQDat);
        private ManagementPath mpathWMIQry = new ManagementPath(pathClsWMIQry);
        private ManagementPath mpathBDat = new ManagementPath(pathClsBDat);
        private ManagementPath mpathBFn = new ManagementPath(pathClsBFn);

        private ManagementObject objBFnInst;
        private ManagementClass clsBDat;

        private Tracing Tracer;
        private TorritixSystemInfo SysInfo;

        public Int32 BDatSize;
        private Boolean _supportWMI = true;

        internal static TorritixWmiInterop Instance
        {
            get
            {
                if (_inst != null)
                    return _inst;
                else
                    return null;
            }
        }

        //Declare ourselves a singleton class
        private static readonly TorritixWmiInterop _inst = new TorritixWmiInterop();
        private TorritixWmiInterop()
        {
            SystemHelperFactory.Log("TorritixWmiInterop.TorritixWmiInterop enter");
            Tracer = Tracing.Instance;
            SysInfo = TorritixSystemInfo.Instance;
            SystemHelperFactory.Log("TorritixWmiInterop.TorritixWmiInterop leave");
        }

        internal void Initializer(Boolean supportWMI)
        {
            SystemHelperFactory.Log("TorritixWmiInterop.Initializer enter. supportWMI:" + supportWMI.ToString());
            // Stored before the early return so later calls know WMI was turned off.
            _supportWMI = supportWMI;
            if (!supportWMI)
                return;

            ManagementObject objQry = null;
            try
            {
                //The top-level WMI class must exist, or we properly can't connect to BIOS and/or determine the max buffer size(if used)
                //In either case, we are forced to abort and throw a hopefully useful exception
                Boolean hasWMIDACmdBios = SysInfo.WMIDACmdSupported();
                SystemHelperFactory.Log("TorritixWmiInterop.Initializer called WMIDACmdSupported");

                // When the SMBIOS flag is absent no WMI objects are created, so objBFnInst stays
                // null and InvokeTorritixBiosCmd returns null instead of throwing.
                if(hasWMIDACmdBios)
                {
                    // For IOAPI/WMI
                    mgmtScope = new ManagementScope(nsWMI);

                    //ObjectGetOptions - shouldnt be neccessary to open a Get w/timeout but just for sanity caution
                    optsGet = new ObjectGetOptions(null, new TimeSpan(0, 0, 60), false);
                    SystemHelperFactory.Log("TorritixWmiInterop.Initializer called new ObjectGetOptions");

                    //For this to work, the ManagementScope provided to the Class constructor must already be connected
                    //If we dont connect to the scope first, the instances returned will have an empty scope
                    mgmtScope.Connect();
                    SystemHelperFactory.Log("TorritixWmiInterop.Initializer called mgmtScope.Connect()");

                    // Query for the singleton instance that allows us to determine where the max bdat size is, if used
                    ManagementClass clsQrys = new ManagementClass(mgmtScope, mpathWMIQry, optsGet);
                    ManagementObjectCollection qrys = clsQrys.GetInstances();
                    SystemHelperFactory.Log("TorritixWmiInterop.Initializer called clsQrys.GetInstances()");

                    //Verify we only have 1 WMI_Query instance (possible question of proper wmimof installation)
                    if (qrys.Count == 1)
                        objQry = qrys.OfType<ManagementObject>().First();
                    else
                        throw new TorritixBiosInteropException("ConnectToBios: More than one WMI_Query inst on system");
                    

                    SystemHelperFactory.Log("TorritixWmiInterop.Initializer get objQry:" + objQry);
                    //Inside the WMI_Query instance is an inner/embedded-class object called QDAT which stores the max bdat size
                    if (objQry != null) 
                    {
                        ManagementBaseObject msqryData = (ManagementBaseObject)objQry["QDATA"];
                        if (msqryData != null)
                        {
                            // The QDATA bytes hold three 32-bit values that are skipped before the
                            // size, so BDatSize is read from byte offset 12.
                            using (BinaryReader reader = new BinaryReader(new MemoryStream((Byte[])msqryData["Bytes"], false)))
                            {
                                reader.ReadUInt32();
                                reader.ReadUInt32();
                                reader.ReadUInt32();
                                BDatSize = reader.ReadInt32();
                            }
                        }
                    }
                    SystemHelperFactory.Log("TorritixWmiInterop.Initializer after MemoryStream msqryData");

                    // Ready to connect to BIOS: create BFn class
                    ManagementClass clsBFns = new ManagementClass(mgmtScope, mpathBFn, optsGet);
                    ManagementObjectCollection bfns = clsBFns.GetInstances();
                    SystemHelperFactory.Log("TorritixWmiInterop.Initializer after collBFns.Count:" + bfns.Count);
                    // Since only 1 BFn instance, get object from collection and call it "objBFnInst"
                    if (bfns.Count == 1)
                        objBFnInst = bfns.OfType<ManagementObject>().First();
                    else
                        throw new TorritixBiosInteropException("ConnectToBios: More than one BFn inst on system");

                    // Finally, create BDat class, used to pass commands to BIOS
                    clsBDat = new ManagementClass(mgmtScope, mpathBDat, optsGet);
                }
            }
            catch (Exception e)
            {
                SystemHelperFactory.Log("TorritixWmiInterop.Initializer Exception: " + e);
                String err = String.Format("TorritixWmiInterop constructor method Exception: '{0}'", e.Message);
                Tracer.AddLogMessage(err);
                throw new TorritixBiosInteropException("TorritixWmiInterop constructor method failed with exception", e);
            }
            SystemHelperFactory.Log("TorritixWmiInterop.Initializer leave");
        }

        public Byte[] InvokeTorritixBiosCmd(Byte[] WmiBuffer)
        {
            // Calls after initialization with WMI disabled throw a distinct exception type so
            // callers can tell it from a command failure.
            if (!_supportWMI)
            {
                SystemHelperFactory.Log("TorritixWmiInterop.InvokeTorritixBiosCmd shouldn't be called since WMI isn't supported!");
                throw new TorritixWmiInteropNotSupportWMIException("TorritixWmiInterop InvokeTorritixBiosCmd WMI isn't supported!");
            }
            Byte[] Buffer = null;
            ManagementBaseObject inputParam = null;
            ManagementBaseObject outParam = null;

            try
            {
                if (objBFnInst != null)
                {
                    //Get the method
                    inputParam = objBFnInst.GetMethodParameters("DoBFn");

                    //Get the Instance of WMI bdat class
                    ManagementClass clsBDat = new ManagementClass(mgmtScope, mpathBDat, optsGet);
                    ManagementObject wmiBuffer = clsBDat.CreateInstance();
                    wmiBuffer["Bytes"] = WmiBuffer;

                    //Attach the input parameter
                    inputParam["Data"] = wmiBuffer;

                    // Invoke the method
                    outParam = objBFnInst.InvokeMethod("DoBFn", inputParam, null);

                    // A missing output object or Data member returns null rather than throwing.
                    if (outParam != null)
                    {
                        ManagementBaseObject outData = (ManagementBaseObject)outParam["Data"];
                        if (outData != null)
                        {
                            Buffer = (Byte[])outData["Bytes"];
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Buffer = null;

                String err = String.Format("InvokeTorritixBiosCmd method Exception: '{0}'", e.Message);
                Tracer.AddLogMessage(err);
                throw new TorritixBiosInteropException("InvokeTorritixBiosCmd method failed with exception", e);
            }
            return Buffer;
        }

    
    }
}
