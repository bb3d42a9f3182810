namespace utilities
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Management;
    using System.Diagnostics;
    using TorritixExcaliburShare;
    using System.Linq;
    using Microsoft.Win32;

    public class Volume
    {
        #region private member 
        private ulong _freeSpace;
        private ulong _totalSpace;
        private string _volumeName = null;
        private string _logicalDrive = null;
        private string _filesystem;
        private Accessiable _access;
        private List<Partition> _partitions;
        private ManagementObject _logicalDiskObject;

        private static Dictionary<char, VolEncryptStatus> _volEncStsList = null;
        private static Object _instanceLock = new Object();
        #endregion

        /// <summary>
        /// Runs the WMI encryption query once, the first time Volume is touched. A failure here is
        /// only logged, so later lookups fail until a forced refresh succeeds.
        /// </summary>
        static Volume()
        {
            RefreshSWEncSts();
        }

        /// <summary>
        /// Construct from a instance of win32_logicalDisk
        /// </summary>
        public Volume(ManagementObject logicalDiskobj)
        {
            this._logicalDiskObject = logicalDiskobj;

            //initialize the partition
            this._partitions = new List<Partition>();

            //uses the association class "Win32_LogicalDiskToPartition" to create linking objects 
            //from a logical disk, in PC's case Volume to its physical disk's Partition.
            ManagementClass asscls = new ManagementClass(Drive_Utilities.CIM_NAMESPACE + ":" + Drive_Utilities.WIN32_LOGICALDISKTOPARTITION);
            // The class definition is fetched before privileges are enabled on its scope, and
            // GetInstances below then runs with those privileges.
            asscls.Get();
            asscls.Scope.Options.EnablePrivileges = true;

            //instances of the windows class "win32_logicalDiskToPartition" are returned as a collection
            ManagementObjectCollection insts = asscls.GetInstances();

            //Construct the path which use to compare
            ManagementPath logdiskpath = this._logicalDiskObject.Path;

            //walk through the instances, enumerate the Partition objects for a Volume 
            //in PC's case Volume is a logicalDisk
            foreach (ManagementObject mob in insts)
            {
                //get the value of the dependent of the LogicalDiskToPartition instance
                if (String.Equals(logdiskpath.Path, mob["Dependent"].ToString(), StringComparison.InvariantCultureIgnoreCase))
                {
                    //RETRIEVE the associated Partition objects
                    ManagementObject antpartition = new ManagementObject(mob["Antecedent"].ToString());//Antecedent is a partition. ie partition 0 is part of disk 0 partition one is part of disk 1 Now one volume can have multiple partitions.
                    var newPartition = new Partition(antpartition);

                    //Add the Partition object to the collection of partitons the volume has
                    this._partitions.Add(newPartition);
                }
            }

        }

        public DriveType DriveType
        {
            get
            {
                DriveType driveType = DriveType.Unknown;
                string driveType_str = _logicalDiskObject["DriveType"]?.ToString();

                // WMI reports DriveType as a number. Enum.TryParse accepts the numeric string, and
                // missing or non-numeric values map to Unknown.
                if (!Enum.TryParse(driveType_str, out driveType))
                {
                    return DriveType.Unknown;
                }

                return driveType;
            }
        }

        /// <summary>
        /// Get the Read Write Access to this Volume
        /// </summary>
        /// <returns>a ENUM of Accessiable</returns>
        public Accessiable Access
        {
            get
            {
                try
                {
                    //check if any disks of partitions are readonly. if true the volume is only readable
                    if (partitions.SelectMany(par => par.Drives.Select(d => d.MsftDiskObj))
                      .Where(obj => obj != null)
                      .Any(disk => disk.IsReadOnly) == true)
                    {
                        _access = Accessiable.Readable;
                    }
                    else
                    {
                        _access = Accessiable.ReadWritable;
                    }
                    return _access;
                }
                catch (Exception)
                {
                    _access = Accessiable.Unknown;
                    throw;
                }
            }
        }

        /// <summary>
        /// Get the free space of this Volume. In byte
        /// </summary>
        public ulong freeSpace
        {
            get
            {
                try
                {
                    // FreeSpace and Size are null for drives without media, so ToString throws and
                    // the exception reaches the caller.
                    this._freeSpace = UInt64.Parse(_logicalDiskObject["FreeSpace"].ToString());

                    return this._freeSpace;
                }
                catch (Exception)
                {
                    this._freeSpace = 0;

                    throw;
                }
            }
        }

        /// <summary>
        /// Get the total space of this Volume. In byte
        /// </summary>
        public ulong totalSpace
        {
            get
            {
                try
                {
                    this._totalSpace = UInt64.Parse(_logicalDiskObject["Size"].ToString());

                    return this._totalSpace;
                }
                catch (Exception)
                {
                    this._totalSpace = 0;

                    throw;
                }
            }
        }

        /// <summary>
        /// Name of this Volume
        /// </summary>
        public string volumeName
        {
            get
            {
                try
                {
                    // VolumeName can be null for unlabeled or empty drives, in which case this
                    // getter throws instead of returning an empty string.
                    this._volumeName = _logicalDiskObject["VolumeName"].ToString();

                    return this._volumeName;
                }
                catch (Exception)
                {
                    this._volumeName = "";

                    throw;
                }
            }
        }

        /// <summary>
        /// Volume's drive letter
        /// </summary>
        public string logicalDrive
        {
            get
            {
                try
                {
                    this._logicalDrive = _logicalDiskObject["DeviceID"].ToString();

                    return this._logicalDrive;
                }
                catch (Exception)
                {
                    this._logicalDrive = "";

                    throw;
                }
            }
        }

        /// <summary>
        /// Get the filesytem of this Volume
        /// </summary>
        public string filesystem
        {
            get
            {
                try
                {
                    this._filesystem = _logicalDiskObject["FileSystem"].ToString();

                    return this._filesystem;
                }
                catch (Exception)
                {
                    this._filesystem = "";

                    throw;
                }
            }
        }

        /// <summary>
        /// Get a list of the partitions of this Volume
        /// </summary>
        public List<Partition> partitions
        {
            get
            {
                return _partitions;
            }
        }

        /// <summary>
        /// Rebuilds the drive-letter to ProtectionStatus map from the encryptable-volume WMI class.
        /// The shared field is replaced only when every instance with a letter parses. A partial or
        /// failed read keeps the old list, or null if none was ever loaded.
        /// </summary>
        private static bool RefreshSWEncSts()
        {
            LogWrapper.Logger.Info("Enter into RefreshSWEncSts");
            bool isSuccessful = false;

            // The encryptable-volume class needs elevation. Without it the method only logs, and
            // the list stays null when called from the static constructor.
            if (!Utils.IsAdministrator())
            {
                LogWrapper.Logger.Fatal("GetSWEncryptionStatus can only be called with admin's authentication!");
            }
            else
            {
                try
                {
                    ManagementPath wqlPath = new ManagementPath(Drive_Utilities.VOLENC_NAMESPACE + ":" + Drive_Utilities.CLS_WIN32_ENCVOL);
                    ManagementScope prevScope = new ManagementScope(wqlPath);
                    wqlPath.Server = Environment.MachineName;
                    ManagementClass clsPrev = new ManagementClass(prevScope, wqlPath, new ObjectGetOptions());

                    ManagementObjectCollection collInst = clsPrev.GetInstances();
                    if ((collInst == null) || (0 >= collInst.Count))
                    {
                        LogWrapper.Logger.Error("No volume was found!");
                    }
                    else
                    {
                        isSuccessful = true;

                        Dictionary<char, VolEncryptStatus> volEncStsList = new Dictionary<char, VolEncryptStatus>();
                        foreach (ManagementBaseObject obj in collInst)
                        {
                            try
                            {
                                // Only the first character of DriveLetter is kept, so "C:" becomes
                                // 'C'. A volume without a letter, such as a recovery partition, is
                                // skipped and has no entry.
                                if (obj["DriveLetter"] == null)
                                {
                                    continue;
                                }
                                char driveChar = Char.ToUpper(obj["DriveLetter"].ToString()[0]);
                                int protectStatus;
                                if (int.TryParse(obj["ProtectionStatus"].ToString(), out protectStatus))
                                {
                                    // The raw WMI integer is cast as-is, so a value with no named
                                    // VolEncryptStatus member is stored unchanged.
                                    VolEncryptStatus status = (VolEncryptStatus)protectStatus;
                                    // Add throws if two instances share a letter. That is caught
                                    // below and also abandons the refresh.
                                    volEncStsList.Add(driveChar, status);
                                    LogWrapper.Logger.Info("Drive:" + driveChar.ToString() + ", ProtectionStatus:" + status.ToString());
                                }
                                else
                                {
                                    LogWrapper.Logger.Error("Drive:" + driveChar.ToString() + ", Invalid ProtectionStatus:" + obj["ProtectionStatus"].ToString());
                                    isSuccessful = false;
                                    break;
                                }
                            }
                            catch (Exception exp)
                            {
                                LogWrapper.Logger.Error("Can't parse encryption status for vol:"
                                    + obj.ToString() + ", Exception:" + exp);
                                isSuccessful = false;
                                break;
                            }
                        }

                        if (isSuccessful)
                        {
                            // The new dictionary is fully built before the swap, so readers see
                            // either the old map or the complete new one. GetSSWEncSts reads the
                            // field without taking this lock.
                            lock (_instanceLock)
                            {
                                _volEncStsList = volEncStsList;
                                LogWrapper.Logger.Info("VolEncStsList was updated. Count:" + _volEncStsList.Count);
                            }
                        }
                    }
                }
                catch (Exception exp)
                {
                    LogWrapper.Logger.Fatal("Unknow exception in RefreshSWEncSts. Exception:" + exp);
                }
            }

            LogWrapper.Logger.Info("Leave RefreshSWEncSts. Result:" + isSuccessful);
            return isSuccessful;
        }

        public static bool GetSSWEncSts(char driveletter, out VolEncryptStatus status, bool forceRefresh=false)
        {
            // Without forceRefresh the answer comes from whatever the static constructor or the
            // last successful refresh stored. A drive added or unlocked since then is reported as
            // missing.
            bool isSuccessful = forceRefresh ? RefreshSWEncSts() : true;
            char driveChar = Char.ToUpper(driveletter);
            status = VolEncryptStatus.Error;

            // A failed refresh leaves the previous list in place, but this call still returns
            // false whenever a forced refresh was not successful. status stays Error on every
            // false return.
            if ((!isSuccessful) || (null == _volEncStsList) || (0 >= _volEncStsList.Count))
            {
                LogWrapper.Logger.Error("GetSSWEncSts failed. forceRefresh:" + forceRefresh + ", isSuccessful:" + isSuccessful
                + ", VolEncStsList:" + ((null == _volEncStsList) ? "null" : ("count=" + _volEncStsList.Count)));
                return false;
            }
            else if (!_volEncStsList.ContainsKey(driveChar))
            {
                LogWrapper.Logger.Fatal("No info for this drive:" + driveChar + ", List.Count=" + _volEncStsList.Count);
                foreach (KeyValuePair<char, VolEncryptStatus> kvp in _volEncStsList)
                {
                    LogWrapper.Logger.Info("Drive:" + kvp.Key + ", ProtectStatus:" + kvp.Value);
                }
                return false;
            }
            else
            {
                status = _volEncStsList[driveChar];
                return true;
            }
        }
        public static bool IsDDPEEncryption()
        {
            // Returns true when either the current product flag is 1, or the older product's
            // service is running and its own state value is 1. Any exception counts as false.
            bool ret = false;
            bool isSuccessful = false;
            object val = null;
            int i = 0;

            try
            {
                //1. check if DDPE is enabled
                LogWrapper.Logger.Debug("IsDDPEEncryption()");
                isSuccessful = Utils.GetLocalMachineRegistryString(RegistryContents.DDPENewRegkey,
                                                                    RegistryContents.DDPENewRegValueName,
                                                                    out val,
                                                                    RegistryView.Default);
                if (isSuccessful && (null != val) && int.TryParse(val.ToString(), out i) && (1 == i))
                {
                    ret = true;
                }

                //2. if not, check if a previous version of DDPE is active
                //a) Windows version, no CmgShieldSvc, b) UEFI version, CmgShieldSvc offline
                //sidenote: CmgShieldSvc may offline once user smart card active, because cmgshield components will influnce each other
                if (!ret)
                {
                    LogWrapper.Logger.Debug(" check if it's previous version of DDPE");
                    isSuccessful = ServiceHelper.IsServiceRunning(MainOSContents.CmgShieldServiceName);

                    // When the service is running, the decrypt-policy value is accepted only if
                    // its length equals DDPEWinValueLen. A value that is present but has a
                    // different length rejects the older-product path.
                    if (isSuccessful)
                    {
                        isSuccessful = Utils.GetLocalMachineRegistryString(RegistryContents.DDPEPreWinKey,
                            RegistryContents.DDPEWinValueName, out val, RegistryView.Default);

                        //b) To differentiate old windows version cmgdecryptpolicy key, the value of the key must have the expected length
                        if (isSuccessful && (null != val))
                        {
                            if (val.ToString().Length == RegistryContents.DDPEWinValueLen)
                            {
                                isSuccessful = true;
                            }
                            else
                            {
                                isSuccessful = false;
                            }
                        }
                    }

                    //a) CmgState = 1 or b) UEFI version GetSetting(CmgState)=1
                    if (isSuccessful
                        && Utils.GetLocalMachineRegistryString(
                        RegistryContents.CmgPreShieldRegKey, RegistryContents.CmgPreShieldRegKeyValueName,
                        out val, RegistryView.Default)
                        && (null != val)
                        && (int.TryParse(val.ToString(), out i))
                        && (1 == i))
                    {
                        ret = true;
                    }
                }
            }
            catch (Exception exp)
            {
                LogWrapper.Logger.Error("IsDDPEEncryption() meets exception: " + exp);
                ret = false;
            }

            return ret;
        }


        /// <summary>
        /// Not refresh the list, never call refresh in this function in case too many WMI calls.
        /// This function is used in reading to get locked but encrypted drives.
        /// </summary>
        public static VolEnecryptionType GetEncryptType( char volLetter )
        {
            LogWrapper.Logger.Info("Enter into GetEncryptType() with driver: " + volLetter);
            bool isSuccessful = false;

            VolEnecryptionType encrypt_type = VolEnecryptionType.ENC_NONE;

            if (!Utils.IsAdministrator())
            {
                LogWrapper.Logger.Fatal("GetSWEncryptionStatus can only be called with admin's authentication!");
            }
            else
            {
                try
                {
                    ManagementPath wqlPath = new ManagementPath(Drive_Utilities.VOLENC_NAMESPACE + ":" + Drive_Utilities.CLS_WIN32_ENCVOL);
                    ManagementScope prevScope = new ManagementScope(wqlPath);
                    wqlPath.Server = Environment.MachineName;
                    ManagementClass clsPrev = new ManagementClass(prevScope, wqlPath, new ObjectGetOptions());

                    ManagementObjectCollection collInst = clsPrev.GetInstances();
                    if ((collInst == null) || (0 >= collInst.Count))
                    {
                        LogWrapper.Logger.Error("No volume was found!");
                    }
                    else
                    {
                        isSuccessful = true;

                        foreach (ManagementObject obj in collInst)
                        {
                            try
                            {
                                char drvLetter;
                                if (obj["DriveLetter"] == null)
                                {
                                    continue;
                                }
                                drvLetter = Char.ToUpper(obj["DriveLetter"].ToString()[0]);

                                if (drvLetter == Char.ToUpper(volLetter))
                                {

                                    ////////////////////////////////////////////////////////////////////
                                    // Invoke intrinsic method to get encryption method
                                    ManagementBaseObject outEncMethod = obj.InvokeMethod("GetEncryptionMethod", null, null);
                                    // If the method call gives no EncryptionMethod, encrypt_type
                                    // stays ENC_NONE, and the break below still ends the search
                                    // for this letter.
                                    if (outEncMethod["EncryptionMethod"] != null)
                                    {

                                        var curVolEMRawVal = outEncMethod["EncryptionMethod"];
                                        LogWrapper.Logger.Info(string.Format("[GetEncryptType]The encryption method used on the volume {0} is {1}.", drvLetter, curVolEMRawVal));

                                        // check return value of the method
                                        uint ret = Convert.ToUInt32(outEncMethod.GetPropertyValue("ReturnValue"));

                                        uint iVolEMRawVal = 0;

                                        if (ret == 0)
                                        {
                                            //SUCCESS,  then display the return data
                                            iVolEMRawVal = Convert.ToUInt32(curVolEMRawVal);
                                        }
                                        else
                                        {
                                            // Invoke GetEncryptionMethod() FAILED, do not display
                                            LogWrapper.Logger.Error(string.Format("[GetEncryptType]Failed to invoke GetEncryptionMethod, error code is {0}!", ret));
                                        }

                                        ////////////////////////////////////////////////////////////////////
                                        // Invoke intrinsic method to get protection status
                                        // 0 unprotected 1 protected 2 unknown
                                        uint iPSVal = 2;
                                        ManagementBaseObject outPS = obj.InvokeMethod("GetProtectionStatus", null, null);

                                        // check return value of the method
                                        uint ret_ps = Convert.ToUInt32(outPS.GetPropertyValue("ReturnValue"));

                                        if (ret_ps == 0)
                                        {
                                            iPSVal = Convert.ToUInt32(outPS.GetPropertyValue("ProtectionStatus"));
                                        }
                                        else
                                        {
                                            LogWrapper.Logger.Error(string.Format("[GetEncryptType]Failed to invoke GetProtectionStatus, error code is {0}!", ret_ps));
                                        }

                                        // Determine the encryption type by combining "EncryptionMethod" and "ProtectionStatus"
                                        switch (iVolEMRawVal)
                                        {
                                            case 0:
                                                //check DDPE registry key to distinguish DDPE
                                                if (IsDDPEEncryption())
                                                {
                                                    encrypt_type = VolEnecryptionType.ENC_DDPE;
                                                }
                                                else
                                                {
                                                    encrypt_type = VolEnecryptionType.ENC_NONE;
                                                }
                                                break;
                                            case 1: //128-bit AES with Diffuser
                                            case 2: //256-bit AES with Diffuser
                                            case 3: //128-bit AES
                                            case 4: //256-bit AES
                                            case 6: //XTS-AES 128-bit
                                            case 7: //XTS-AES 256-bit
                                                // A software cipher is reported as BitLocker unless
                                                // protection is explicitly off. Status 2 means
                                                // unknown, which is also the value left when
                                                // GetProtectionStatus fails. A locked volume can
                                                // report that, so it still counts as BitLocker.
                                                if (iPSVal == 0)
                                                {
                                                    encrypt_type = VolEnecryptionType.ENC_NONE;
                                                }
                                                else if (iPSVal == 1)
                                                {
                                                    encrypt_type = VolEnecryptionType.ENC_BITLOCKER;
                                                }
                                                else
                                                {
                                                    LogWrapper.Logger.Warn(string.Format("[GetEncryptType]!!Current protection status on drive {0} cannot be determined." 
                                                        + "One potential cause is that the volume is in a locked state.", drvLetter));
                                                    encrypt_type = VolEnecryptionType.ENC_BITLOCKER;
                                                }
                                                break;

                                            case 5: //Hardware Encryption
                                                encrypt_type = VolEnecryptionType.ENC_HW;
                                                break;

                                            // Any method value not listed above, such as a newer
                                            // cipher id, goes through the same check for the other
                                            // product and otherwise falls back to ENC_OTHER rather
                                            // than ENC_NONE.
                                            default: //Unknown, double check if it's DDPE
                                                //check DDPE registry key to distinguish DDPE
                                                if (IsDDPEEncryption())
                                                {
                                                    encrypt_type = VolEnecryptionType.ENC_DDPE;
                                                }
                                                else
                                                {
                                                    encrypt_type = VolEnecryptionType.ENC_OTHER;
                                                }
                                                break;
                                        }

                                    }
                                    // Only the first instance whose DriveLetter matches is
                                    // examined; any later instance with the same letter is
                                    // ignored.
                                    break;
                                }
                            }
                            catch (Exception exp)
                            {
                                // A failure on one instance stops the whole search. The result
                                // is then whatever encrypt_type held before, usually ENC_NONE.
                                LogWrapper.Logger.Error("Can't parse encryption status for vol:"
                                    + obj.ToString() + ", Exception:" + exp);
                                isSuccessful = false;
                                break;
                            }
                        }
                    }
                }
                catch (Exception exp)
                {
                    LogWrapper.Logger.Fatal("Unknow exception in RefreshSWEncSts. Exception:" + exp);
                }
            }

            LogWrapper.Logger.Info(string.Format("Leave GetEncryptType. is successful:{0}, encrption type: {1}", isSuccessful, encrypt_type));
            return encrypt_type;
        }
    }
}
