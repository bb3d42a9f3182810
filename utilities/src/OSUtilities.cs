/*
 * Static helpers that coordinate shutdown and reboot with subscribers, rewrite Boot Configuration
 * Data through the WMI BcdObject class and a store wrapper, read and write UEFI firmware
 * variables, and query battery, partition, version and administrator-group state. Shutdown and
 * Reboot raise SystemChanged to every registered handler on a worker task, wait up to a timeout
 * for them, and then ask WMI to shut down or restart. BootToRecovery and SetBootToDSP first
 * replace the boot manager's boot sequence using GetElement, DeleteElement and
 * SetObjectListElement. The firmware readers share ReadUEFIVariable, which enables the needed
 * privilege and returns the number of bytes read, and the boot-entry readers treat BootOrder as a
 * list of 16-bit option numbers. Shared static state is a shutdown-in-progress flag, a
 * recovery-reboot flag, the last good battery readings and a lock-guarded cache of the OS drive
 * root.
 */
using System;
using System.Text;
using System.Management;
using System.Diagnostics;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using Microsoft.Win32;
using System.IO;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Security.Principal;
using NativeWrapper;
using System.ServiceProcess;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace utilities
{
    /// <summary>
    /// Every member is static, so all callers in the process share the shutdown flags, the battery
    /// caches, the drive-root cache and the SystemChanged subscriber list.
    /// </summary>
    public class OSUtilities
    {
        /// <summary>
        /// Set by Shutdown and Reboot before they wait, and cleared only when the WMI call in
        /// Win32ShutdownTracker throws. The battery queries also read it and log their failures at
        /// debug level once it is set.
        /// </summary>
        private static volatile bool _isShutdownInitiated = false;
        /// <summary>
        /// whether or not we need to set boot sequence to go Windows Recovery entry when rebooting
        /// </summary>
        static volatile bool _goWinRecovery = false;

        /// <summary>
        /// Last percentage that getBatteryRemaining returned without an exception. It is returned
        /// again when a later query throws, and it stays 0 until the first reading succeeds.
        /// </summary>
        static ushort _batteryPercent = 0;

        /// <summary>
        /// Last status that GetBatteryStatus returned without an exception. It is returned again
        /// when a later query throws, and it starts as Undefined.
        /// </summary>
        static BatteryStatus _batteryStatus = BatteryStatus.Undefined;

        /// <summary>
        /// Id of the BCD object that BootToRecovery and SetBootToDSP open in the system store to
        /// change its boot sequence.
        /// </summary>
        const string winbootmanagerGUID = "{9dea862c-5cdd-4e70-acc1-f32b344d4795}";
        /// <summary>
        /// Passed unchanged as the Flags argument of the WMI Win32ShutdownTracker call; Shutdown
        /// uses this value and Reboot uses the next one.
        /// </summary>
        const int Win32ShutdownTrackerFlagShutdown = 5;
        const int Win32ShutdownTrackerFlagReboot = 6;

        /// <summary>
        /// BCD element type codes. The three boot-manager codes are given to GetElement,
        /// DeleteElement and SetObjectListElement, and the OS device code is written by
        /// AddSOSBootEntry.
        /// </summary>
        const uint BcdOSLoaderDevice_OSDevice = 553648129; //0x21000001
        const uint BcdBootMgrObjectList_BootSequence = 603979778; //0x24000002
        const uint BcdBootMgrObject_DefaultObject = 587202563;//0x23000003
        const uint BcdLibraryObjectList_RecoverySequence = 335544328;//0x14000008.

        const string ExcaliburLogAvailableName = "ExcaliburLogAvailable";
        const string ExcaliburLogAvailableGuid = "{99C1E09D-FFAA-4213-B21C-80CCB6F4A527}";
        const string BasicGPTGUID = "{EBD0A0A2-B9E5-4433-87C0-68B6B72699C7}";

        const string Win10Prefix = "Windows 10";
        const string Win10BaseVersion = "10.0.0.0";

        /// <summary>
        /// Variable read by GetEPSAVersion. The read buffer is 20 bytes, and at most the first 7
        /// non-zero characters are returned.
        /// </summary>
        const string UefiVar_Epsa = "ePSAVersion";
        const int UefiVar_Epsa_LengthMax = 20;
        const int UefiVar_Epsa_Length = 7;
        const string UefiVar_Epsa_Guid = "{66b36b33-8094-424d-ba45-e876d62c45c1}";

        /// <summary>
        /// Staging variable under its own vendor GUID. GetUser reads up to 200 bytes, and SetUser
        /// writes at most 200.
        /// </summary>
        const string UefiVar_User = "cSOSStaging";
        const string UefiVar_User_Guid = "{65cbd9d9-ab77-4a61-b288-2763405d588a}";
        const int UefiVar_User_LengthMax = 200;

        const string UefiVar_BcURL = "csosbaseurl";
        const string UefiVar_BcURL_Guid = "{65cbd9d9-ab77-4a61-b288-2763405d588a}";
        /// <summary>
        /// This limit also sizes the buffer in the two-argument ReadUEFIVariable, so reads of
        /// BootOrder, BootNext and every Boot#### variable are capped at 2048 bytes.
        /// </summary>
        const int UefiVar_BcURL_LengthMax = 2048;

        /// <summary>
        /// Private, so subscribers can only add or remove themselves through the two methods below.
        /// Shutdown and Reboot raise it on a worker task and run the handlers in parallel.
        /// </summary>
        private static event SystemChangedEventHandler SystemChanged;

        public static void RegisterSystemChangedEvent(SystemChangedEventHandler handler)
        {
            // The same handler added twice is invoked twice, once for each entry in the invocation
            // list.
            SystemChanged += handler;
        }

        public static void UnRegisterSystemChangedEvent(SystemChangedEventHandler handler)
        {
            // Removing a handler that was never added leaves the list unchanged.
            SystemChanged -= handler;
        }
        /// <summary>
        /// Binds to the local root\cimv2 namespace through a WMI moniker that asks for the Shutdown
        /// privilege. It then late-binds ExecQuery and calls Win32ShutdownTracker on each
        /// Win32_OperatingSystem instance it gets back. delaySecs is the WMI timeout in seconds,
        /// and both callers pass 0 because they have already waited.
        /// </summary>
        public static void Win32ShutdownTracker(int Flags, int delaySecs = 0)
        {
            try
            {
                String result = string.Empty;
                // "." names the local computer in the moniker path.
                String computer = ".";
                object wmiObj = Marshal.BindToMoniker("winmgmts:{impersonationLevel=impersonate,(Shutdown)}!\\\\" + computer + "\\root\\cimv2");

                foreach (var os in (System.Collections.IEnumerable)wmiObj.GetType().InvokeMember(
                    "ExecQuery",
                    System.Reflection.BindingFlags.InvokeMethod,
                    null, wmiObj, new object[] { "Select * from Win32_OperatingSystem" }))
                {
                    // Arguments are timeout, comment, reason code and flags. A failure is logged and
                    // clears the shutdown flag; callers cannot tell whether the machine is going down.
                    os.GetType().InvokeMember(
                        "Win32ShutdownTracker",
                        System.Reflection.BindingFlags.InvokeMethod,
                        null, os, new object[] { delaySecs, result, 0, Flags });
                }
            }
            catch(Exception ex)
            {
                LogWrapper.Logger.Error("Failed when calling Win32ShutdownTracker. Error: " + ex.Message);
                _isShutdownInitiated = false;
            }
        }

        /// <summary>
        /// Replaced on every Shutdown or Reboot that goes ahead. The worker task sets it once all
        /// handlers have returned, which lets the caller stop waiting early.
        /// </summary>
        static ManualResetEvent manualEvent;
        /// <summary>
        /// Default wait in seconds for Shutdown, Reboot and BootToRecovery.
        /// </summary>
        const int SYSTEMSHUTDOWN_TIMEOUTSECOND = 4;
        /// <summary>
        /// Notifies subscribers with status Shutdown, waits, and then requests the shutdown through
        /// WMI. With the default of 4 it first sleeps 4 s unconditionally and then waits up to 4 s
        /// more for the handlers, so the total wait is between 4 and 8 s.
        /// </summary>
        public static void Shutdown(int delaySecs = SYSTEMSHUTDOWN_TIMEOUTSECOND)
		{
            // The flag is cleared only when the WMI shutdown call fails, so once a Shutdown, Reboot
            // or BootToRecovery request goes ahead, later calls return at once.
            if (_isShutdownInitiated)
            {
                return;
            }
            _isShutdownInitiated = true;
            manualEvent = new ManualResetEvent(false);
            LogWrapper.Logger.Info("Shutdown request raised");

            // With no subscribers nothing sets the event, so the WaitOne below runs to its full
            // timeout.
            if (SystemChanged != null)
            {
                Task.Run(() => 
                {
                    // Each handler gets its own event-args object and runs on a thread-pool
                    // thread. If a handler throws, Set is never reached, so the caller waits out
                    // the full timeout before shutting down.
                    Parallel.ForEach(SystemChanged.GetInvocationList(), d => { d.DynamicInvoke(new SystemChangedEventArgs(SystemChangedEventArgs.SystemStatus.Shutdown)); });
                    manualEvent.Set();
                });
            }

            // The sleep always runs first, even when the handlers finish sooner. After it, WaitOne
            // returns at once if the event is already set.
            Thread.Sleep(delaySecs * 1000);
            manualEvent.WaitOne(delaySecs * 1000);

            Win32ShutdownTracker(Win32ShutdownTrackerFlagShutdown, 0);
        }

        /// <summary>
        /// Same sequence as Shutdown, but it uses the reboot flag value. Subscribers are told
        /// Reboot2WinRecovery instead of Reboot when BootToRecovery has set _goWinRecovery.
        /// </summary>
        public static void Reboot(int delaySecs = SYSTEMSHUTDOWN_TIMEOUTSECOND)
        {
            if (_isShutdownInitiated)
            {
                return;
            }
            _isShutdownInitiated = true;
            manualEvent = new ManualResetEvent(false);
            LogWrapper.Logger.Info("Reboot request raised");

            if (SystemChanged != null)
            {
                Task.Run(() =>
                {
                    SystemChangedEventArgs.SystemStatus status = SystemChangedEventArgs.SystemStatus.Reboot;
                    // The flag is read inside the task, after BootToRecovery has set it. Nothing
                    // here clears it, so every later reboot in this process is also reported as a
                    // recovery reboot.
                    if (_goWinRecovery)
                    {
                        status = SystemChangedEventArgs.SystemStatus.Reboot2WinRecovery;
                    }
                    Parallel.ForEach(SystemChanged.GetInvocationList(), d => { d.DynamicInvoke(new SystemChangedEventArgs(status)); });
                    manualEvent.Set();
                });
            }

            Thread.Sleep(delaySecs * 1000);
            manualEvent.WaitOne(delaySecs * 1000);

            Win32ShutdownTracker(Win32ShutdownTrackerFlagReboot, 0);
        }

        /// <summary>
        /// Calls the WMI DeleteElement method on the given BCD object and turns ReturnValue into a
        /// bool. There is no catch, so WMI exceptions reach the caller. The type is logged in hex,
        /// for example 603979778 prints as 24000002.
        /// </summary>
        public static bool DeleteElement(ManagementObject windowsBootManObj, uint Type)
        {
            LogWrapper.Logger.Info("Enter DeleteElement");
            LogWrapper.Logger.Info(string.Format("Type : {0:X}", Type));

            ManagementBaseObject deleteElementParams = null;
            deleteElementParams = windowsBootManObj.GetMethodParameters("DeleteElement");
            deleteElementParams["Type"] = Type;
            ManagementBaseObject DeleteElementResult = windowsBootManObj.InvokeMethod("DeleteElement", deleteElementParams, null);

            LogWrapper.Logger.Info("Leave DeleteElement");
            return Convert.ToBoolean(DeleteElementResult.Properties["ReturnValue"].Value);
        }

        /// <summary>
        /// Replaces the object-list element of the given type with Ids through WMI and returns
        /// ReturnValue as a bool. Exceptions are not caught here.
        /// </summary>
        public static bool SetObjectListElement(ManagementObject windowsBootManObj, string[] Ids, uint Type)
        {
            LogWrapper.Logger.Info("Enter SetObjectListElement");
            LogWrapper.Logger.Info(string.Format("Type : {0:X}", Type));

            ManagementBaseObject setSetObjectListElementParam = null;
            setSetObjectListElementParam = windowsBootManObj.GetMethodParameters("SetObjectListElement");
            setSetObjectListElementParam["Ids"] = Ids;
            setSetObjectListElementParam["Type"] = Type;
            ManagementBaseObject setResult = windowsBootManObj.InvokeMethod("SetObjectListElement", setSetObjectListElementParam, null);

            LogWrapper.Logger.Info("Leave SetObjectListElement");
            return Convert.ToBoolean(setResult.Properties["ReturnValue"].Value);
        }

        /// <summary>
        /// Reads one element of the given type through WMI. Any exception is logged and reported as
        /// false with Element left null, so callers that ignore the result can receive a null
        /// element.
        /// </summary>
        public static bool GetElement(ManagementObject windowsBootManObj, uint Type, out ManagementBaseObject Element)
        {
            LogWrapper.Logger.Info("Enter GetElement");
            LogWrapper.Logger.Info(string.Format("Type : {0:X}", Type));

            bool isCommandSuccessful = false;
            Element = null;
            try
            {
                ManagementBaseObject getParam = null;
                getParam = windowsBootManObj.GetMethodParameters("GetElement");
                getParam["Type"] = Type;
                ManagementBaseObject getResult = windowsBootManObj.InvokeMethod("GetElement", getParam, null);
                // The element is taken before ReturnValue is checked, so a call that reports
                // failure can still fill Element with whatever WMI returned.
                Element = (ManagementBaseObject)getResult.Properties["Element"].Value;
                isCommandSuccessful = Convert.ToBoolean(getResult.Properties["ReturnValue"].Value);
            }
            catch (Exception ex)
            {
                isCommandSuccessful = false;
                LogWrapper.Logger.Fatal(string.Format("Failed to Get Element with Type {0:x} with exception : {1}", Type, ex.ToString()));
            }

            LogWrapper.Logger.Info("Leave GetElement with return value : " + isCommandSuccessful.ToString());
            return isCommandSuccessful;
        }

        /// <summary>
        /// Sets the next boot to go to the recovery sequence of the default OS entry and then
        /// reboots. It reads the boot manager's default object, reads that object's recovery
        /// sequence, and writes the first id of that sequence as the boot manager's boot sequence.
        /// Every failure, including an empty recovery list, is logged and returns without
        /// rebooting.
        /// </summary>
        public static void BootToRecovery(int delaySecs = SYSTEMSHUTDOWN_TIMEOUTSECOND)
        {
            try
            {
                ConnectionOptions connectionOptions = new ConnectionOptions();
                connectionOptions.Impersonation = ImpersonationLevel.Impersonate;
                connectionOptions.EnablePrivileges = true;
                ManagementScope managementScope = new ManagementScope(@"root\WMI", connectionOptions);
                // An empty StoreFilePath selects the system BCD store.
                ManagementPath managementPath = new ManagementPath(@"root\WMI:" + "BcdObject.Id=\"" + winbootmanagerGUID + "\",StoreFilePath=\"\"");
                ManagementObject windowsBootManObj = new ManagementObject(managementScope, managementPath, null);

                //retrieve default boot device
                ManagementBaseObject getParam = null;
                // This read does not go through GetElement, so a failure throws straight into the
                // catch below.
                getParam = windowsBootManObj.GetMethodParameters("GetElement");
                getParam["Type"] = BcdBootMgrObject_DefaultObject;
                ManagementBaseObject getResult = windowsBootManObj.InvokeMethod("GetElement", getParam, null);
                ManagementBaseObject defaultBootDevice = (ManagementBaseObject)getResult.Properties["Element"].Value;
                string defaultBootDeviceID = (string)defaultBootDevice.GetPropertyValue("Id");
                LogWrapper.Logger.Info("Got default boot device id in BCD : " + defaultBootDeviceID);

                //retrieve default boot device boot recovery settings
                ManagementBaseObject defaultBootDeviceRecoverySettings;
                ManagementObject defaultBootDeviceWmi = new ManagementObject(managementScope, new ManagementPath(@"root\WMI:BcdObject.Id=""" + defaultBootDeviceID + @""",StoreFilePath=""""") ,null);
                // The bool result is ignored. If the read fails, defaultBootDeviceRecoverySettings
                // is null, the next line throws, and the catch logs it without rebooting.
                GetElement(defaultBootDeviceWmi, BcdLibraryObjectList_RecoverySequence, out defaultBootDeviceRecoverySettings);
                string[] ids = (string[])defaultBootDeviceRecoverySettings.GetPropertyValue("Ids");
                string recoverySequenceID = string.Empty;
                // Only the first id of the recovery sequence is used. With a list of two ids, the
                // second is ignored.
                if(ids.Length > 0)
                {
                    recoverySequenceID = ids.ElementAt(0);
                }
                else
                {
                    LogWrapper.Logger.Fatal("Can't find the recoverysequenceID from default boot device settings");
                    return;
                }
                LogWrapper.Logger.Info("Got recovery sequnce variable in default boot device settings : " + recoverySequenceID);

                var BootMgrObjectRecBootSequenceTypeIds = new string[] { recoverySequenceID };
                ManagementBaseObject BootMgrObjectBootSequence;
                bool hasBootSequence = GetElement(windowsBootManObj, BcdBootMgrObjectList_BootSequence, out BootMgrObjectBootSequence);
                // Any existing boot sequence is deleted first, so the sequence written next
                // contains only the recovery id.
                if (hasBootSequence)
                {
                    DeleteElement(windowsBootManObj, BcdBootMgrObjectList_BootSequence);
                }
                SetObjectListElement(windowsBootManObj, BootMgrObjectRecBootSequenceTypeIds, BcdBootMgrObjectList_BootSequence);
                // Set before Reboot so that the notification task reports Reboot2WinRecovery. If a
                // shutdown is already under way, Reboot returns at once, but the BCD change made
                // above remains.
                _goWinRecovery = true;
                Reboot(delaySecs);
            }
            catch (Exception ex)
            {
                LogWrapper.Logger.Fatal("[BootToRecovery] Failed to set boot sequence variable in windows boot manager BCD settings : " + ex.ToString());
            }
        }

        /// <summary>
        /// Makes sure an OS loader with the fixed id exists in the system store, creating it
        /// through AddSOSBootEntry when it is missing. It then makes that loader the only entry in
        /// the boot manager's boot sequence. It does not reboot, and it returns the WMI result of
        /// that write, or false on a failed creation or any exception.
        /// </summary>
        public static bool SetBootToDSP()
        {
            bool commandResult = false;
            try
            {
                var connectionOptions = new ConnectionOptions();
                connectionOptions.Impersonation = ImpersonationLevel.Impersonate;
                connectionOptions.EnablePrivileges = true;
                var managementScope = new ManagementScope(@"root\WMI", connectionOptions);
                var managementPath = new ManagementPath(@"root\WMI:" + "BcdObject.Id=\"" + winbootmanagerGUID + "\",StoreFilePath=\"\"");
                var windowsBootManObj = new ManagementObject(managementScope, managementPath, null);

                var WMIBCDStore = new WmiBcdstore("");
                var entries = WMIBCDStore.EnumerateObjects(BCDObjectType.BCDAPPLICATION_OSLOADER);
                // Same fixed loader id that AddSOSBootEntry creates and CreateSOSBootEntry
                // deletes.
                var sosBootEntry = entries.FirstOrDefault(obj => obj.Id.Equals("{09c405cc-9ec4-11e5-9b46-5ce0c5654d7a}"));

                if(sosBootEntry == null)
                {
                    // An existing loader is reused as it is. Only CreateSOSBootEntry rebuilds it
                    // against the current partition.
                    if (!AddSOSBootEntry(WMIBCDStore))
                    {
                        return false;
                    }
                }

                ManagementBaseObject BootMgrObjectBootSequence;
                bool hasBootSequence = GetElement(windowsBootManObj, BcdBootMgrObjectList_BootSequence, out BootMgrObjectBootSequence);
                if (hasBootSequence)
                {
                    DeleteElement(windowsBootManObj, BcdBootMgrObjectList_BootSequence);
                }

                var SOSEntryIds = new string[] { "{09c405cc-9ec4-11e5-9b46-5ce0c5654d7a}" };
                commandResult = SetObjectListElement(windowsBootManObj, SOSEntryIds, BcdBootMgrObjectList_BootSequence);

                var resultStr = commandResult ? "successful" : "failed";
                LogWrapper.Logger.Info("Set boot requence in BCD settings result: " + resultStr);
            }
            catch (Exception ex)
            {
                LogWrapper.Logger.Fatal("[BootToDSP] Failed to set boot sequence variable in windows boot manager BCD settings : " + ex.ToString());
                commandResult = false;
            }
            return commandResult;
        }
        /// <summary>
        /// Always rebuilds the entry. Any loader with the fixed id is deleted, with its device
        /// options object, and then re-added, so it points at the partition as found now.
        /// path == null means the system store, the same as "".
        /// </summary>
        public static bool CreateSOSBootEntry(string path= null)
        {
            bool ret = false;
            try
            {
                var WMIBCDStore = new WmiBcdstore(path == null? string.Empty: path);
                var entries = WMIBCDStore.EnumerateObjects(BCDObjectType.BCDAPPLICATION_OSLOADER);
                // The null-conditional treats a null enumeration like an empty one, so the entry
                // is simply added.
                var sosBootEntry = entries?.FirstOrDefault(obj => obj.Id.Equals("{09c405cc-9ec4-11e5-9b46-5ce0c5654d7a}"));
                if (sosBootEntry != null)
                {
                    // The device options object created by AddSOSBootEntry is deleted together
                    // with the loader, so the following add can create both ids again. The results
                    // of the deletes are not checked.
                    WMIBCDStore.DeleteObject("{09c405cc-9ec4-11e5-9b46-5ce0c5654d7a}");
                    WMIBCDStore.DeleteObject("{492933ee-cd0d-11e1-9b66-d4bed91b7fc5}");
                }
                ret = AddSOSBootEntry(WMIBCDStore);
                LogWrapper.Logger.Info("CreateSOSBootEntry :" + ret.ToString());
            }
            catch (Exception ex)
            {
                LogWrapper.Logger.Error("CreateSOSBootEntry error: " + ex);
            }
            return ret;
        }
        /// <summary>
        /// Creates the device options object and then the OS loader that refers to it, both with
        /// fixed ids, using the one matching support partition as the device. It returns true only
        /// when both objects were created and configured. A partition count other than one, a
        /// missing link target, a null object or an exception all give false.
        /// </summary>
        static bool AddSOSBootEntry(WmiBcdstore wmiBcdStore)
        {
            LogWrapper.Logger.Debug("Entering AddSOSBootEntry");
            try
            {
                var dspPartitions = SymlnkBroker.FindPartitions(SOSProfile.TORRITIX_SUPPORT_RECOVERY_GUID, SOSProfile.dellsupport_crit_paths[SOSProfile.SOSBASE.WINPE], "DELLSUPPORT");
                // Zero matches and two or more matches are both rejected, because the entry must
                // point at a single partition.
                if (dspPartitions.Count != 1)
                {
                    LogWrapper.Logger.Error("Failed to find correct TorritixSupport partition! DSP counts: " + dspPartitions.Count);
                    return false;
                }

                // Resolves the partition's symbolic link to the device path that the BCD partition
                // elements below take.
                var dspDevice = PartitionHelper.GetSymbolicLinkTarget(dspPartitions[0]);
                if (dspDevice == null)
                {
                    LogWrapper.Logger.Error("Failed to find the symbolic link target");
                    LogWrapper.Logger.Debug("Leaving AddSOSBootEntry with false");
                    return false;
                }

                string winloadFile = @"\windows\system32\winload.efi";
                string osDescription = "Torritix SupportAssist";
                string msgLocale = "en-US";
                string sdiPath = @"\sources\boot.sdi";
                string wimPath = @"\sources\sos.wim";
                string systemRoot = @"\Windows";

                // The object type and the element types that follow are given as raw numbers. The
                // SDI path and the partition set on this object are what the loader's device
                // elements refer to by this id.
                var SOSDevice = wmiBcdStore.CreateObject("{492933ee-cd0d-11e1-9b66-d4bed91b7fc5}", 805306368);
                if (SOSDevice != null)
                {
                    SOSDevice.SetStringElement(sdiPath, 838860804);
                    SOSDevice.SetPartitionDeviceElement(dspDevice, 822083587, "", (uint)WmiBcdstore.BCDDeviceType.Partition);

                    //Create new SOS loader object 
                    var SOSLoader = wmiBcdStore.CreateObject("{09c405cc-9ec4-11e5-9b46-5ce0c5654d7a}", (uint)BCDObjectType.BCDAPPLICATION_OSLOADER);
                    // If the loader cannot be created, control falls through to the false return,
                    // and the device object created above stays in the store.
                    if (SOSLoader != null)
                    {

                        SOSLoader.SetStringElement(winloadFile, 301989890);
                        SOSLoader.SetStringElement(osDescription, 301989892);
                        SOSLoader.SetStringElement(msgLocale, 301989893);
                        // Attaches a one-item object list under the fixed id shown, with an
                        // element type given as a raw number.
                        SOSLoader.SetObjectListElement(new string[] { "{6EFB52BF-1766-41DB-A6B3-0EE5EFF72BD7}" }, 335544326);

                        //Configure SOS loader
                        SOSLoader.SetFileDeviceElement((uint)WmiBcdstore.BuiltinElementType.BcdLibraryDevice_ApplicationDevice, wimPath, 0x04, "{492933ee-cd0d-11e1-9b66-d4bed91b7fc5}", (uint)WmiBcdstore.BCDDeviceType.Partition, "", dspDevice);
                        SOSLoader.SetFileDeviceElement(BcdOSLoaderDevice_OSDevice, wimPath, 0x04, "{492933ee-cd0d-11e1-9b66-d4bed91b7fc5}", (uint)WmiBcdstore.BCDDeviceType.Partition, "", dspDevice);
                        // The remaining elements are written with raw type codes. Their return
                        // values are not checked, so the method reports true once the loader
                        // exists.
                        SOSLoader.SetStringElement(systemRoot, 570425346);
                        SOSLoader.SetIntegerElement(0x0, 620757024);
                        SOSLoader.SetIntegerElement(0x1, 620757186);
                        SOSLoader.SetBooleanElement(true, 637534242);
                        LogWrapper.Logger.Debug("Leaving AddSOSBootEntry with true");
                        return true;
                    }
                }
            }
            catch(Exception e)
            {
                LogWrapper.Logger.Fatal("Exception occurred in AddSOSBootEntry function, ex : " + e);
            }
            LogWrapper.Logger.Debug("Leaving AddSOSBootEntry with false");
            return false;
        }

        /// <summary>
        /// Set a EFI firmware variable (only for UEFI)
        /// </summary>
        /// <param name="name">name of the EFI variable</param>
        /// <param name="buffer">buffer to data</param>
        /// <returns>true for success</returns>
        public static bool SetUEFIVariable(String name, byte[] buffer)
        {
            // Enables the firmware-environment privilege on this process token before every write.
            ProcessHelper.AdjustProcessTokenPrivileges(NativeWrapper.WinAPI.GetCurrentProcess(), "SeSystemEnvironmentPrivilege");
            //UEFI's bootnext global variable GUID is 8BE4DF61-93CA-11D2-AA0D-00E098032B8C
            bool ret = NativeWrapper.WinAPI.SetFirmwareEnvironmentVariable(name, "{8BE4DF61-93CA-11D2-AA0D-00E098032B8C}", buffer, (uint)buffer.Length);
            // A failed write throws InvalidOperationException rather than returning false, so a
            // caller such as SetBootNext only ever sees true.
            if (ret)
            {
                LogWrapper.Logger.Info(string.Format("{0} has been set as {1}", name, buffer.ToString()));
                return ret;
            }
            else
            {
                throw new InvalidOperationException("Unable to set variable");
            }
        }
        /// <summary>
        /// Read a UEFI global variable.
        /// </summary>
        /// <param name="name">UEFI Variable name</param>
        /// <param name="buffer">buffer to save variable</param>
        /// <returns>length of read data</returns>
        public static uint ReadUEFIVariable(string name, ref byte[] buffer)
        {
            ProcessHelper.AdjustProcessTokenPrivileges(NativeWrapper.WinAPI.GetCurrentProcess(), "SeSystemEnvironmentPrivilege");
            //UEFI's bootnext global variable GUID is 8BE4DF61-93CA-11D2-AA0D-00E098032B8C
            buffer = new byte[UefiVar_BcURL_LengthMax];
            // The caller's buffer is discarded and replaced with a new array of
            // UefiVar_BcURL_LengthMax bytes. The return value is the number of bytes the firmware
            // call wrote, and 0 when the read fails.
            return NativeWrapper.WinAPI.GetFirmwareEnvironmentVariable(name, "{8BE4DF61-93CA-11D2-AA0D-00E098032B8C}", buffer, (uint)buffer.Length);
        }

        /// <summary>
        /// Read the UEFI variable
        /// </summary>
        /// <param name="name">name of the EFI variable</param>
        /// <param name="buffer">buffer to data</param>
        /// <returns></returns>
        public static uint ReadUEFIVariable(string name, string guid, int length, ref byte[] buffer)
        {
            ProcessHelper.AdjustProcessTokenPrivileges(NativeWrapper.WinAPI.GetCurrentProcess(), "SeSystemEnvironmentPrivilege");
            // Same as the overload above, but the caller chooses the vendor GUID and the buffer
            // size. For example, a length of 20 makes a 20-byte array.
            buffer = new byte[length];
            return NativeWrapper.WinAPI.GetFirmwareEnvironmentVariable(name, guid, buffer, (uint)buffer.Length);
        }

        /// <summary>
        /// Sets the bootnext efi variable
        /// </summary>
        /// <param name="nextboot">boot option id</param>
        /// <returns>true for success</returns>
        public static bool SetBootNext(UInt16 nextboot)
        {
            // The option number becomes two bytes in machine byte order, so on a little-endian CPU
            // option 3 is written as 03 00.
            byte[] buffer = BitConverter.GetBytes(nextboot);
            return SetUEFIVariable("BootNext", buffer);
        }
        /// <summary>
        /// Gets the bootnext efi variable
        /// </summary>
        /// <returns>bootnext option id</returns>
        public static UInt16 GetBootNext() 
        {
            byte[] buffer = null;
            uint ret = ReadUEFIVariable("BootNext", ref buffer);
            // Only the first two bytes are used, and the read length is not checked. Bytes 03 00
            // give option 3.
            return BitConverter.ToUInt16(buffer, 0);
        }
        /// <summary>
        /// Checks if UEFI is supported.
        /// </summary>
        /// <returns></returns>
        public static bool IsUEFISupported()
        {
            WinAPI.FirmwareType firmwareType = 0;
            // The call's return value is ignored, and the result depends only on the value it left
            // in firmwareType.
            WinAPI.GetFirmwareType(ref firmwareType);
            if (firmwareType == WinAPI.FirmwareType.Uefi)
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// Get all EFI BootOrder entries
        /// </summary>
        /// <returns></returns>
        public static List<EFIBootEntry> GetEFIBootEntries()
        {
            // Not-UEFI gives null, while a read or parse failure gives a list, so callers must
            // handle both.
            if (!IsUEFISupported())
            {
                return null;
            }
            byte[] buffer = null;
            List<EFIBootEntry> entryList = new List<EFIBootEntry>();
            try
            {
                uint retLen = ReadUEFIVariable("BootOrder", ref buffer);
                // BootOrder is a packed array of 16-bit option numbers. The bytes 01 00 03 00 give
                // options 1 and 3, which are read from Boot0001 and then Boot0003.
                using (BinaryReader reader = new BinaryReader(new MemoryStream(buffer, 0, (int)retLen)))
                {
                    // An odd byte count makes the last ReadUInt16 throw. The catch then returns
                    // the entries collected before it.
                    while (reader.BaseStream.Position != reader.BaseStream.Length)
                    {
                        var optionId = reader.ReadUInt16();
                        var entry = GetBootEntry(optionId);
                        // The id is set after parsing because the parsed entry comes only from the
                        // Boot#### bytes.
                        entry.Id = optionId;
                        entryList.Add(entry);
                    }
                }
               
            }
            catch (Exception ex)
            {
                // The list is returned even after a failure, so it may hold only the entries read
                // before the exception.
                LogWrapper.Logger.Fatal("Failed to fetch EFI boot entries : " + ex.ToString());
            }

            return entryList;
        }
        public static string GetUser()
        {
            string retStr = string.Empty;
            byte[] buffer = null;
            try
            {
                uint ret = ReadUEFIVariable(UefiVar_User, UefiVar_User_Guid, UefiVar_User_LengthMax, ref buffer);
                if (ret > 0)
                {
                    // The whole 200-byte buffer is decoded, so the string is always 200 characters
                    // long and taking 7 stays in range. A shorter value is followed by NUL
                    // characters.
                    string value = System.Text.Encoding.ASCII.GetString(buffer);
                    LogWrapper.Logger.Debug(String.Format("length:{0}, content:{1}", ret, value));
                    retStr = value.Substring(0, 7);
                }
            }
            catch (Exception ex)
            {
                LogWrapper.Logger.Fatal("Failed to get the userInfo : " + ex.ToString());
            }

            return retStr;
        }
        /// <summary>
        /// The privilege is adjusted, then the variable is written under its own GUID. There is no
        /// catch, and a failed write throws instead of returning false.
        /// </summary>
        public static bool SetUser(byte[] byteArray)
        {
            ProcessHelper.AdjustProcessTokenPrivileges(NativeWrapper.WinAPI.GetCurrentProcess(), "SeSystemEnvironmentPrivilege");
            // The size passed is byteArray.Length, at most 200 bytes.
            bool ret = NativeWrapper.WinAPI.SetFirmwareEnvironmentVariable(UefiVar_User, UefiVar_User_Guid, byteArray, (uint)Math.Min(byteArray.Length, UefiVar_User_LengthMax));
            if (ret)
            {
                LogWrapper.Logger.Info(string.Format("{0} has been set as {1}", UefiVar_User, byteArray.ToString()));
                LogWrapper.Logger.Info("cSOSStaging has been set as " + byteArray.ToString());
                return ret;
            }
            else
            {
                throw new InvalidOperationException("Unable to set variable");
            }
        }
        public static string GetBcURL()
        {
            string retStr = string.Empty;
            byte[] buffer = null;
            try
            {
                uint ret = ReadUEFIVariable(UefiVar_BcURL, UefiVar_BcURL_Guid, UefiVar_BcURL_LengthMax, ref buffer);
                if (ret > 0)
                {
                    // The whole 2048-byte buffer is decoded, and the result is cut at the first
                    // NUL. Bytes "abc" followed by zeros give "abc". A value that fills the buffer
                    // with no zero byte gives an empty string.
                    string value = Encoding.UTF8.GetString(buffer);
                    int index = value.IndexOf('\0');
                    if (index >= 0)
                    {
                        retStr = value.Substring(0, index);
                    }
                    LogWrapper.Logger.Debug(String.Format("length:{0}, content:{1}", ret, retStr));
                }
            }
            catch (Exception ex)
            {
                LogWrapper.Logger.Fatal("Failed to get the Bcurl : " + ex.ToString());
            }
            return retStr;
        }
        public static bool SetBcURL(byte[] byteArray)
        {
            // Unlike SetUser, this method reports every failure as false and never throws. A null
            // array, a failed write and an exception all return false.
            if(byteArray == null)
            {
                return false;
            }

            bool ret = false;
            ProcessHelper.AdjustProcessTokenPrivileges(NativeWrapper.WinAPI.GetCurrentProcess(), "SeSystemEnvironmentPrivilege");
            try
            {
                // The size passed is byteArray.Length, at most 2048 bytes.
                ret = NativeWrapper.WinAPI.SetFirmwareEnvironmentVariable(UefiVar_BcURL, UefiVar_BcURL_Guid, byteArray, (uint)Math.Min(byteArray.Length, UefiVar_BcURL_LengthMax));
                if (!ret)
                {
                    LogWrapper.Logger.Error("Cannot set uefi variable csosbaseurl");
                }
            }
            catch (Exception ex)
            {
                LogWrapper.Logger.Error("Failed to set uefi variable csosbaseurl exception: " + ex);
            }
            return ret;
        }

        public static string GetEPSAVersion()
        {
            string retStr = "Unknown";
            byte[] buffer = null;
            try
            {
                uint ret = ReadUEFIVariable(UefiVar_Epsa, UefiVar_Epsa_Guid, UefiVar_Epsa_LengthMax, ref buffer);
                if (ret > 0)
                {
                    // For UEFI variable, get current epsa version(from SBIOS) , variable ernum size is 20.
                    // Actually maximum length of epsa is 7, so we just need get first 7 part of variable buffer.
                    byte[] content = buffer.Where(d => d > 0).ToArray();
                    // Zero bytes are removed wherever they appear, not only at the end. For
                    // example, nine non-zero bytes give their first 7 characters and five give all
                    // 5. A read of all zeros gives an empty string rather than "Unknown".
                    retStr = System.Text.Encoding.ASCII.GetString(content).Substring(0, content.Length > UefiVar_Epsa_Length ? UefiVar_Epsa_Length : content.Length);
                    LogWrapper.Logger.Debug(String.Format("length:{0}, content:{1}", ret, retStr));
                }
            }
            catch (Exception ex)
            {
                LogWrapper.Logger.Fatal("Failed to fetch EFI boot entries : " + ex.ToString());
            }
            return retStr;
        }
        /// <summary>
        /// Get boot entry information
        /// </summary>
        /// <param name="optionId">boot entry id</param>
        /// <returns>EFIBootEntry</returns>
        public static EFIBootEntry GetBootEntry(UInt16 optionId)
        {
            byte[] buffer = null;
            uint ret = 0;
            // The variable name is the option number in four uppercase hex digits. Option 10
            // becomes Boot000A. The returned length tells ParseBuffer how much of the 2048-byte
            // buffer is real data.
            ret = ReadUEFIVariable(string.Format("Boot{0:X4}", optionId), ref buffer);
            return EFIBootEntry.ParseBuffer(buffer, (int)ret);
        }
        /// <summary>
        /// Determines whether the partition with specified driveletter is Excalibur OS image native partition
        /// </summary>
        /// <param name="driveLetter"></param>
        /// <returns></returns>
        public static bool IsPartitionwithOsImage(string driveLetter)
        {
            var isIt = false;
            if (string.IsNullOrWhiteSpace(driveLetter))
            {
                return false;
            }

            try
            {
                var systemVersion = HardwareInfo.GetMainOSVersion(driveLetter);
                // Major, minor and build must all be present, but only the major number is
                // checked. For example "10", "0", "1234" passes, while "6", "3", "1234" or a
                // non-numeric major fails.
                if (!string.IsNullOrEmpty(systemVersion?.CurrentMajorVersionNumber) &&
                    !string.IsNullOrEmpty(systemVersion?.CurrentMinorVersionNumber) &&
                    !string.IsNullOrEmpty(systemVersion?.CurrentBuildNumber))
                {
                    int mainver = 0;
                    if (int.TryParse(systemVersion.CurrentMajorVersionNumber, out mainver) && mainver == 10)
                    {
                        isIt = true;
                    }
                }
            }
            catch (Exception ex)
            {
                LogWrapper.Logger.Error("IsOsImagePartition error: " + ex);
            }
            LogWrapper.Logger.Info(driveLetter + " is win10 image parition from Registry: " + isIt);
            return isIt;
        }

        #region GetMainOSPartitionLetter
        /// <summary>
        /// Cache for GetMainOSPartitionLetter, guarded by _obj. It is filled only when a drive
        /// matches, so an empty result is looked up again on the next call.
        /// </summary>
        private static bool _cachedOSLetter = false;
        private static string _OSDriveRoot = string.Empty;
        private static object _obj = new object();
        /// <summary>
        /// GetMainOSPartitionLetter
        /// </summary>
        /// <returns>drive letter, return empty string if not found</returns>
        public static string GetMainOSPartitionLetter()
        {
            // The whole lookup runs under the lock, including the cache check. Concurrent callers
            // therefore wait, and at most one of them fills the cache.
            Monitor.Enter(_obj);
            LogWrapper.Logger.Debug("GetMainOSPartitionLetter enter");
            try
            {
                if (_cachedOSLetter)
                {
                    LogWrapper.Logger.Debug("GetMainOSPartitionLetter from cached value:" + _OSDriveRoot);
                    return _OSDriveRoot;
                }

                var WMIBCDStore = new WmiBcdstore("");
                var entries = WMIBCDStore.EnumerateObjects(BCDObjectType.BCDAPPLICATION_OSLOADER);

                // A null enumeration returns empty without caching. The finally block still
                // releases the lock.
                if (entries == null)
                {
                    LogWrapper.Logger.Info("GetMainOSPartitionLetter the collection of BCD objects is null.");
                    return string.Empty;
                }

                foreach (var bcdObject in entries)
                {
                    // Any element value that is not a device element becomes null through the "as"
                    // cast and the loader is skipped. Loaders are tried in enumeration order, and
                    // the first one that matches a drive wins.
                    var bcdDeviceElement = bcdObject.elementsDict[WmiBcdstore.BuiltinElementType.BcdLibraryDevice_ApplicationDevice] as BcdDeviceElement;
                    if (bcdDeviceElement != null)
                    {
                        if (bcdDeviceElement.Device?.DeviceType == (uint)WmiBcdstore.BCDDeviceType.Partition)
                        {
                            string deviceDesc = bcdDeviceElement.Device.Path; //get DOS device name, such as "\Device\HarddiskVolume5"

                            // Each root such as "C:\" has its trailing backslash removed before
                            // QueryDosDevice, which then returns an NT name like the one in the
                            // comment above. The drive is chosen by comparing that name with the
                            // loader's device path, ignoring case.
                            string[] logicalDrives = System.IO.Directory.GetLogicalDrives();
                            StringBuilder sb = new StringBuilder(250);
                            foreach (string logicalDrive in logicalDrives)
                            {
                                //get associated dos device name
                                WinAPI.QueryDosDevice(logicalDrive.TrimEnd(new char[] { '\\' }), sb, 249);

                                if (string.Equals(deviceDesc, sb.ToString(), StringComparison.OrdinalIgnoreCase))
                                {
                                    LogWrapper.Logger.Debug("GetMainOSPartitionLetter find main os letter:" + logicalDrive + ", needs to check it");
                                    // The returned value keeps the trailing backslash, for example
                                    // "C:\".
                                    _OSDriveRoot = logicalDrive;
                                    _cachedOSLetter = true;
                                    return logicalDrive;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception clears the cache, so the next call searches again.
                _OSDriveRoot = string.Empty;
                _cachedOSLetter = false;
                LogWrapper.Logger.Fatal("Exception occurred when fetch MainOS's partition: " + ex);
            }
            finally
            {
                Monitor.Exit(_obj);
            }
            LogWrapper.Logger.Debug("GetMainOSPartitionLetter exit with empty value");
            return string.Empty;
        }
        #endregion
        #region Battery Methods
        /// <summary>
        /// GetBatteryStatus casts the Win32_Battery BatteryStatus property straight to this enum,
        /// so these numbers must stay as they are. IsPowerAcConnected also depends on the range
        /// from Charging to ChargingAndCritical.
        /// </summary>
        public enum BatteryStatus : ushort
        {
            Discharging = 1, //The battery is discharging.
            AcConnected = 2, //The system has access to AC so no battery is being discharged.However,the battery is not necessarily charging.
            FullyCharged = 3,//Fully charged
            Low = 4,         //Low
            Critical = 5,    //Critical
            Charging = 6,    //Charging
            ChargingAndHigh = 7, //Charging and High
            ChargingAndLow = 8,  //Charging and Low
            ChargingAndCritical = 9, //Charging and Critical
            Undefined = 10,      //Undefined
            PartiallyCharged = 11, //Partially Charged
        }
        /// <summary>
        /// Counts Win32_Battery instances, and any count other than zero means a battery is
        /// present. A query exception returns false, and IsPowerAcConnected then treats the machine
        /// as on AC.
        /// </summary>
        public static bool isBatteryPresent()
        {
            //Win32_Battery only present on battery powered platforms
            try
            {
                ManagementObjectSearcher searcher = new ManagementObjectSearcher("select * from Win32_Battery");

                if (0 == searcher.Get().Count)
                {
                    LogWrapper.Logger.Info("There is no battery installed on this platform.");
                    return false;
                }
                else
                {
                    LogWrapper.Logger.Info("There is a battery installed on this platform.");
                    return true;
                }
            }
            catch (Exception ex)
            {
                if (!_isShutdownInitiated) {
                    LogWrapper.Logger.Error(ex.Message);
                }
                else
                {
                    LogWrapper.Logger.Debug("isBatteryPresented(): " + ex.Message);
                }
                return false;
            }
        }

        /// <summary>
        /// Get the estimated remaining battery charge in percent
        /// </summary>
        /// <returns></returns>
        public static ushort getBatteryRemaining()
        {
            ushort remain = 0;
            try
            {
                ManagementObjectSearcher searcher = new ManagementObjectSearcher("select * from Win32_Battery");

                foreach (ManagementObject mo in searcher.Get())
                {
                    remain = (ushort)mo["EstimatedChargeRemaining"];
                    LogWrapper.Logger.Info(string.Format("There is {0}% captain remained in battery on this platform.", remain));
                    break;
                }
            }
            catch (Exception ex)
            {
                if (!_isShutdownInitiated)
                {
                    LogWrapper.Logger.Error(ex.Message);
                }
                else
                {
                    LogWrapper.Logger.Debug("getBatteryRemaining(): " + ex.Message);
                }
                // A failed query returns the last good reading instead of 0, and leaves the cache
                // unchanged.
                return _batteryPercent;
            }

            if (remain > 100)
            {
                remain = 100;
            }
            _batteryPercent = remain;
            return remain;
        }

        /// <summary>
        /// Get Battery Status
        /// </summary>
        /// <returns>current battery status</returns>
        public static BatteryStatus GetBatteryStatus()
        {
            BatteryStatus batteryStatus = BatteryStatus.Undefined;
            try
            {
                ManagementObjectSearcher searcher = new ManagementObjectSearcher("select * from Win32_Battery");

                foreach (ManagementObject mo in searcher.Get())
                {
                    batteryStatus = (BatteryStatus)mo["BatteryStatus"];
                    LogWrapper.Logger.Info(string.Format("Current battery status is {0}.", batteryStatus));
                    break;
                }
            }
            catch (Exception ex)
            {
                if (!_isShutdownInitiated)
                {
                    LogWrapper.Logger.Error(ex.Message);
                }
                else
                {
                    LogWrapper.Logger.Debug("GetBatteryStatus(): " + ex.Message);
                }
                return _batteryStatus;
            }
            _batteryStatus = batteryStatus;
            return batteryStatus;
        }
        public static bool IsPowerAcConnected()
        {
            // No battery, or a failed presence query, counts as mains power.
            if (!isBatteryPresent())
            {
                return true;
            }
            var batteryStatus = GetBatteryStatus();
            // Statuses 2 and 6 to 9 count as AC. FullyCharged (3), PartiallyCharged (11),
            // Discharging, Low, Critical and Undefined all give false.
            if (batteryStatus == BatteryStatus.AcConnected ||
                (batteryStatus >= BatteryStatus.Charging && batteryStatus <= BatteryStatus.ChargingAndCritical))
            {
                return true;
            }
            return false;
        }
        #endregion

        /// <summary>
        /// Check if we need to get Excalibur Diags Log from FW.
        /// </summary>
        /// <returns></returns>
        public static bool IsExcaliburLogAvailable()
        {
            // A fresh 4-byte buffer starts as zeros. A shorter value is padded by them, so a
            // single byte 01 still reads as 1.
            Byte[] buffer = new byte[4];
            ProcessHelper.AdjustProcessTokenPrivileges(NativeWrapper.WinAPI.GetCurrentProcess(), "SeSystemEnvironmentPrivilege");
            if (NativeWrapper.WinAPI.GetFirmwareEnvironmentVariable(ExcaliburLogAvailableName, ExcaliburLogAvailableGuid, buffer, (uint)buffer.Length) != 0)
            {
                // Only a value of exactly 1 counts as available. The bytes 01 00 00 00 give 1, and
                // any other value, including 2, gives false.
                if (BitConverter.ToInt32(buffer, 0) == 1)
                {
                    return true;
                }
            }
            else
            {
                int res = NativeWrapper.WinAPI.GetLastError();
                LogWrapper.Logger.Info(string.Format("Can't get the Firmware Environment Variable for Excalibur Diags Log, the error code is {0}.", res));
            }
            return false;
        }

        /// <summary>
        /// Compares only the major, minor and build numbers, so "10.0.1234.1" and "10.0.1234.2"
        /// match. A missing build is -1, so "10.0" matches "10.0" but not "10.0.0". If either
        /// string cannot be parsed, exact string equality is used instead.
        /// </summary>
        public static bool CompareOSVersionWithoutRevision(string firstVersion, string secondVersion)
        {
            try
            {
                Version version1 = new Version(firstVersion);
                Version version2 = new Version(secondVersion);

                if (version1.Major == version2.Major &&
                    version1.Minor == version2.Minor &&
                    version1.Build == version2.Build)
                {
                    return true;
                }

                return false;
            }
            catch (Exception)
            {
                return firstVersion.Equals(secondVersion);
            }
        }

        /// <summary>
        /// list the count of domain admin members
        /// caution: not applicable if use local admin
        /// </summary>
        public static int ListDomainAdminCount()
        {
            int domainadmincount = 0;
            String machinName = Environment.MachineName;
            using (DirectoryEntry machine = new DirectoryEntry("WinNT://" + machinName))
            {
                using (DirectoryEntry group = machine.Children.Find("Administrators", "Group"))
                {
                    String schemaClassName = null;
                    foreach (object member in (System.Collections.IEnumerable)group.Invoke("Members", null))
                    {
                        DirectoryEntry de = new DirectoryEntry(member);
                        schemaClassName = de.SchemaClassName;
                        if (schemaClassName == null || !schemaClassName.Equals("User", StringComparison.CurrentCultureIgnoreCase))
                        {
                            //not a user, might be a group inside administrators group
                            de.Close();
                            continue;
                        }
                        String delimiterStr = "/" + machinName + "/";
                        string strPath = de.Path;
                        if (strPath == null || strPath.Contains(delimiterStr))
                        {
                            //skip local admin account
                            de.Close();
                            continue;
                        }

                        // The first objectsid value is read as a binary SID and converted to its
                        // S-1-5-... string form for the prefix and suffix checks below.
                        string sid = new SecurityIdentifier(de.Properties["objectsid"][0] as byte[], 0).Value;
                        
                        //note local administraotr's SID is always end with -500, and has format "S-1-5-21-710428943-1281801210-1950917634-500"
                        //here we use that filter to exclude local admin if it's member of domain admin group.
                        if (sid.StartsWith("S-1-5-21") && !sid.EndsWith("-500"))
                        {
                            domainadmincount++;
                        }

                        de.Close();
                    }
                }
            }
            LogWrapper.Logger.Info("list domain admin count: " + domainadmincount);
            return domainadmincount;
        }

        /// <summary>
        /// GetMainSOSVersion
        /// </summary>
        /// <returns>version string, caller need to check return string is null or not</returns>
        public static string GetMainSOSVersion()
        {
            string retVersion = string.Empty;
            string mountPoint = Path.Combine(TorritixExcaliburShare.MainOSContents.ExcaliburDataFolder, "dellsupportTestGetVersion");
            LogWrapper.Logger.Info("Begin get mainsos version");
            try
            {
                // A failed mount skips the read, but the finally block still calls unmount on the
                // mount point.
                if (PartitionHelper.TryMountPartition(PartitionHelper.CompID.SOS, mountPoint))
                {
                    string mainUiFile = Path.Combine(mountPoint, "apps\\bin\\mainui.exe");
                    LogWrapper.Logger.Debug("MainUI.exe path: " + mainUiFile);
                    FileInfo fileInfo = new System.IO.FileInfo(mainUiFile);
                    if (fileInfo != null && fileInfo.Exists)
                    {
                        // ProductVersion can be null when the file has no version resource, and in
                        // that case null is returned.
                        retVersion = FileVersionInfo.GetVersionInfo(mainUiFile).ProductVersion;
                        LogWrapper.Logger.Debug("MainUI.exe version is " + retVersion);
                    }
                    else
                    {
                        LogWrapper.Logger.Error("MainUI.exe does not exist, path: " + mainUiFile);
                    }
                }
            }
            catch (Exception e)
            {
                LogWrapper.Logger.Error("GetMainSOSVersion from " + mountPoint+ " exception:" + e);
            }
            finally
            {
                // Runs on every path so that the partition never stays mounted after this call.
                PartitionHelper.TryUnmountPartition(PartitionHelper.CompID.SOS, mountPoint);
                LogWrapper.Logger.Info("End get mainsos version " + retVersion);
            }
            return retVersion;
        }

        /// <summary>
        /// Set Boot Entry
        /// </summary>
        /// <returns></returns>
        public static bool SetNewBootEntry(string optionId, byte[] byteArray)
        {
            // Writes the bytes as given, with their full length and no cap, to the global variable
            // named by optionId. A null array gives false and nothing is written.
            if (byteArray == null)
            {
                return false;
            }

            bool ret = false;
            // Unlike SetUEFIVariable, a failed write is logged and returned as false instead of
            // throwing.
            ProcessHelper.AdjustProcessTokenPrivileges(NativeWrapper.WinAPI.GetCurrentProcess(), "SeSystemEnvironmentPrivilege");
            try
            {
                //UEFI's bootnext global variable GUID is 8BE4DF61-93CA-11D2-AA0D-00E098032B8C
                ret = NativeWrapper.WinAPI.SetFirmwareEnvironmentVariable(optionId, "{8BE4DF61-93CA-11D2-AA0D-00E098032B8C}", byteArray, (uint)byteArray.Length);
                if (!ret)
                {
                    LogWrapper.Logger.Error("Cannot set uefi variable csosbaseurl");
                }
            }
            catch (Exception ex)
            {
                LogWrapper.Logger.Error("Failed to set uefi variable csosbaseurl exception: " + ex);
            }
            return ret;
        }

        /// <summary>
        /// Remove Boot Entry
        /// </summary>
        /// <returns></returns>
        public static bool RemoveBootEntry(string optionId)
        {
            byte[] byteArray = new byte[0];
            bool ret = false;

            try
            {
                // This read only logs a warning when the variable is absent. The delete below is
                // still attempted.
                if (0 == ReadUEFIVariable(optionId, ref byteArray))
                {
                    LogWrapper.Logger.Warn("RemoveBootEntry: " + optionId + " not existed and stop remove from option entry list.");
                }

                // The read above replaced the array with a 2048-byte buffer, so a new empty array
                // is needed to make the write zero-length.
                byteArray = new byte[0];
                ProcessHelper.AdjustProcessTokenPrivileges(NativeWrapper.WinAPI.GetCurrentProcess(), "SeSystemEnvironmentPrivilege");
                //UEFI's bootnext global variable GUID is 8BE4DF61-93CA-11D2-AA0D-00E098032B8C
                ret = NativeWrapper.WinAPI.SetFirmwareEnvironmentVariable(optionId, "{8BE4DF61-93CA-11D2-AA0D-00E098032B8C}", byteArray, (uint)byteArray.Length);
                LogWrapper.Logger.Warn(string.Format("RemoveBootEntry: {0} remove from option entry list result ={1}", optionId, ret));

            }
            catch (Exception ex)
            {
                LogWrapper.Logger.Error("Failed to set uefi variable " + optionId + " exception: " + ex);
            }

            return ret;
        }

        /// <summary>
        /// Family:			GetFirmwareBootMgrOptions
        /// Version:		1.0.0
        /// Description:	Get boot manager entry from UEFI settings.
        /// Return:			boot manager entries
        /// Remark:
        /// </summary>
        /// <returns>EFI boot entries from CBIOS</returns>
        public static List<EFIBootEntry> GetFirmwareBootMgrOptions()
        {
            byte[] buffer = null;
            List<EFIBootEntry> results = null;
            try
            {
                int retLen = (int)ReadUEFIVariable("BootOrder", ref buffer);

                // ToArray forces every Boot#### read to happen here inside the try. Any failure is
                // therefore caught, and null is returned instead of a partial list.
                results = Enumerable.Range(0, retLen / 2)
                .Select(x => BitConverter.ToUInt16(buffer, x * 2))
                .Select(optionId =>
                        new EFIBootEntry
                        {
                            Id = optionId,
                            Description = GetFWBootEntryDescription(optionId)
                        })
                .ToArray().ToList();

            }
            catch(Exception ex)
            {
                LogWrapper.Logger.Error("GetEntries: error happen and exception:"+ex);
            }


            return results;
        }

        /// <summary>
        /// Family:			GetFWBootEntryDescription
        /// Version:		1.0.0
        /// Description:	Get boot manager entry description from UEFI settings.
        /// Input:			<DescParam name="optionId"> EFI file Id</DescParam>
        /// Return:			EFI file description
        /// Remark:
        /// </summary>
        /// <returns>return EFI file description</returns>
        public static string GetFWBootEntryDescription(UInt16 optionId)
        {
            string description = string.Empty;
            byte[] buffer = null;
            //since the exact size of EFI settings dumped from BIOS can be different . we can not define a fix size.
            //set a big buffer for variable read.
            //Refer to GetBootEntry for buffer size.
            int retLen = (int)ReadUEFIVariable(string.Format("Boot{0:X4}", optionId), ref buffer);

            // ReadUEFIVariable always replaces the buffer with a 2048-byte array, so both checks
            // pass even when the read returned 0 bytes.
            if (buffer != null)
            {
                // In a UEFI load option the first six bytes are a 32-bit attributes field and a
                // 16-bit file-path-list length, so the UTF-16 description begins at offset 6. It
                // is cut at its first NUL character, and a read of 0 bytes gives an empty
                // description.
                if (buffer.Length >= 6)
                    description = new string(Encoding.Unicode.GetString(buffer, 6, retLen)
                                    .TakeWhile(x => x != '\0')
                                    .ToArray());
            }
            return description;
        }

    }
}
