/*
 * Prepares the Windows recovery environment on a target disk. ShrinkOSPartitionForRE carves or
 * enlarges a WINRETOOLS partition out of the OS partition. Build copies winre.wim and boot.sdi
 * into that partition, optionally injects the winre_util package into the mounted image, and
 * registers it with reagentc. Both methods work on the builder's own copy of the CloudOSRIPar
 * given to the constructor, so a letter assigned by ShrinkOSPartitionForRE becomes the WinRE path
 * that a later Build on the same instance uses. Progress goes through the optional callback under
 * CREATE_SOS_BUILD_WINRE: 5 to 50 from the shrink and 55 to 90 from Build.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using Microsoft.Win32;
using System.Security.Cryptography;
using System.Management;
using utilities;
using Microsoft.Dism;
using TorritixExcaliburShare;
using LogWrapper;

namespace OSRIUtils
{
    public class WinreBuilder
    {
        /// <summary>
        /// Builder-owned copy of the partition paths (CloudOSRIPar is a struct), so the
        /// csWinrePartition update in ShrinkOSPartitionForRE is seen by this instance's Build but
        /// not by the caller.
        /// </summary>
        private CloudOSRIPar _partitions;
        /// <summary>
        /// When set, Build reads boot.sdi from csImageFile and looks for winre_util.zip under
        /// csDsPartition instead of using the boot-mode paths.
        /// </summary>
        private bool _selfUpdate;
        /// <summary>
        /// Accumulates the text appended by OutputDataHandler.
        /// </summary>
        private StringBuilder _processOutput;
        /// <summary>
        /// Optional progress callback taking a message tag, a step and a percentage; every call
        /// site checks it for null first.
        /// </summary>
        private Action<CloudOSRIMsgTag, CloudOSRIStepNames, double> _progressUpdate;
        /// <summary>
        /// True when the redirection utility must be left out of the image. It is set once in the
        /// constructor and read by Build to tolerate a missing zip and to skip the mount, inject,
        /// bootmenu.xml and boot shell link steps.
        /// </summary>
        private bool _isRedirectionUtilExcluded = false;

        /// <summary>
        /// check if the winre utility is excluded
        /// </summary>
        /// <returns>result of the winre utility excluded</returns>
        private bool IsWinReUtilityExcluded()
        {
            // The setting is trimmed and logged as read; a blank value short-circuits to false
            // just below.
            string excaliburAppExcludedList = CloudSystemSetting.GetInstace().GetValue(SysSettingsConstants.FEATURE_OSRI_APPS_EXCLUEDED, string.Empty).Trim();
            Logger.Debug("[WinRE_Builder]: =======excaliburAppExcludedList='" + excaliburAppExcludedList + "'");

            if (string.IsNullOrWhiteSpace(excaliburAppExcludedList))
            {
                return false;
            }

            // Splits on the shared separator set and drops empty pieces, so repeated or trailing
            // separators yield no blank names; the count check covers a value made only of
            // separators.
            List<string> excaliburAppExcludedNamesList = excaliburAppExcludedList.Split(SysSettingsConstants.FEATURE_OSRI_APPS_EXCLUEDED_VARIABLE_SEPARATORs, StringSplitOptions.RemoveEmptyEntries).ToList();
            if ((null == excaliburAppExcludedNamesList) || (0 >= excaliburAppExcludedNamesList.Count))
            {
                return false;
            }

            foreach (string appName in excaliburAppExcludedNamesList)
            {
                // Whole-name, case-insensitive match: any entry equal to
                // ExcaliburAppType.WinreUtility in any casing excludes the utility, and all other
                // names are ignored.
                if (string.Equals(appName, ExcaliburAppType.WinreUtility, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// progressUpdate may be null, in which case nothing is reported. The exclusion decision is
        /// made here: with no WINRETOOLS partition present the utility is always treated as
        /// excluded, otherwise the excluded-apps setting decides.
        /// </summary>
        public WinreBuilder(CloudOSRIPar par, bool selfUpdate = false, Action<CloudOSRIMsgTag, CloudOSRIStepNames, double> progressUpdate = null)
        {
            _partitions = par;
            _selfUpdate = selfUpdate;

            _processOutput = new StringBuilder();
            _progressUpdate = progressUpdate;

            if (OSRIPartitionWrapper.HasPartition(TorritixExcaliburShareWinRE.PartitionType.WINRETOOLS))
            {
                _isRedirectionUtilExcluded = this.IsWinReUtilityExcluded();
            }
            else
            {
                // No WINRETOOLS partition forces exclusion regardless of the setting.
                _isRedirectionUtilExcluded = true;
            }

            if (_isRedirectionUtilExcluded)
            {
                Logger.Info("[WinRE_Builder]: WinRE redireciton utility will NOT be added into Win RE image file.");
            }
        }

        /// <summary>
        /// Appends each non-empty line of redirected process output to _processOutput, preceded by
        /// a newline, so the buffer starts with a newline once anything has been added.
        /// </summary>
        private void OutputDataHandler(object sendingProcess,
            System.Diagnostics.DataReceivedEventArgs outLine)
        {
            if (!String.IsNullOrEmpty(outLine.Data))
            {
                _processOutput.Append(Environment.NewLine + outLine.Data);
            }
        }

        /// <summary>
        /// Opens the BCD store at BCDPath through WMI and finds the boot manager object whose id
        /// equals the fixed GUID. It returns the Id of that object's element with the fixed element
        /// id, or an empty string when the object or the element is absent.
        /// </summary>
        private string GetDefaultOSLoaderID(string BCDPath)
        {
            string defaultOSLoader = String.Empty;
            // A missing store file is only logged; the WMI store is still opened below.
            if (!File.Exists(BCDPath))
            {
                Logger.Error("Fail to locate BCD store file");
            }
            WmiBcdstore store = new WmiBcdstore(BCDPath);
            BCDObject[] list = store.EnumerateObjects(BCDObjectType.BOOTMGR);
            BCDObject bootmgrObj = null;
            foreach (BCDObject obj in list)
            {
                // The third argument makes the GUID comparison case-insensitive, so either casing
                // of the stored id matches.
                if (String.Compare(obj.Id, "{9DEA862C-5CDD-4E70-ACC1-F32B344D4795}", true) == 0)
                {
                    bootmgrObj = obj;
                    break;
                }
            }
            if (bootmgrObj == null)
            {
                Logger.Error("Can't find Windows Boot Manager");
                return defaultOSLoader;
            }
            // The element is fetched by its fixed id and cast; only a non-null result replaces the
            // empty default.
            BcdObjectElement osloaderElemt = (BcdObjectElement)bootmgrObj.GetElement(0x23000003u);
            if (osloaderElemt != null)
            {
                defaultOSLoader = osloaderElemt.Id;
            }
            return defaultOSLoader;
        }

        /// <summary>
        /// Builds WinRE on the WinRE partition and registers it with reagentc, returning true only
        /// if every copy, mount and unmount step succeeds without an exception. csOsPartition,
        /// csEspPartition, csWinrePartition and a resolved target path must all be non-empty;
        /// otherwise it logs and returns false without touching the disk.
        /// </summary>
        public bool Build()
        {
            Logger.Info("[WinRE_Builder]: Build begins.");
            string targetPath = String.Empty;
            // The source of boot.sdi depends on the boot mode: USB boot uses csUSBBootDrive, DS
            // boot uses csDsPartition, and memory boot uses the drive mapped to the SOS RAM disk
            // device. Any other mode leaves targetPath empty, which fails the precondition check
            // below unless self-update sets it.
            if (SOSCore.SOSUtils.SOSBootMode == SOSCore.SOSBootMode.USBBoot)
            {
                targetPath = _partitions.csUSBBootDrive;
            }
            else if (SOSCore.SOSUtils.SOSBootMode == SOSCore.SOSBootMode.DSBoot)
            {
                targetPath = _partitions.csDsPartition;
            }
            else if (SOSCore.SOSUtils.SOSBootMode == SOSCore.SOSBootMode.MemoryBoot)
            {
                // Memory boot needs the RAM disk's drive path, and failing to resolve it ends the
                // build at once.
                targetPath = diskmgmt.PartitionUtils.GetDrivePath("\\device\\SOSRamDisk");
                if (String.IsNullOrEmpty(targetPath))
                {
                    Logger.Error("Failed to find the Ramdisk drive");
                    return false;
                }
                Logger.Debug("Ramdisk Path is " + targetPath);
            }
            // Self-update overrides whatever the boot mode chose, including a RAM disk path found
            // above.
            if (_selfUpdate)
            {
                targetPath = _partitions.csImageFile;
            }
            if (!String.IsNullOrEmpty(_partitions.csOsPartition)
                && !String.IsNullOrEmpty(targetPath)
                && !String.IsNullOrEmpty(_partitions.csEspPartition)
                && !String.IsNullOrEmpty(_partitions.csWinrePartition))
            {
                if (null != _progressUpdate)
                    _progressUpdate(CloudOSRIMsgTag.CreateLocalSOS, CloudOSRIStepNames.CREATE_SOS_BUILD_WINRE, 55);

                #region Build WinRE

                try
                {
                    // The utility zip is looked for under the root of the running system's drive,
                    // e.g. C:\ when System32 is C:\Windows\System32, or under csDsPartition during
                    // self-update.
                    string sosAppRoot = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.System));
                    if (_selfUpdate) sosAppRoot = _partitions.csDsPartition;

                    string srcWinRE_Util_ZipFile = Path.Combine(sosAppRoot, "apps\\bin\\osri\\winre\\winre_util.zip");
                    // A missing zip is fatal only when the utility is to be added; when it is
                    // excluded the build continues without it.
                    if (!File.Exists(srcWinRE_Util_ZipFile))
                    {
                        Logger.Error("Could not find WinRE redirection utility package: winre_util.zip");
                        if (!_isRedirectionUtilExcluded)
                        {
                            return false;
                        }
                    }
                    else
                    {
                        Logger.Info("[WinRE_Builder]: Found WinRE redirection utility package '" + srcWinRE_Util_ZipFile + "'.");
                    }

                    string wimFileName = "winre.wim";
                    // The source is the OS image's own winre.wim, and the destination is
                    // recovery\windowsre on the WinRE partition, the folder reagentc is later
                    // pointed at.
                    string wimOriginalFilePath = Path.Combine(_partitions.csOsPartition, "Windows\\System32\\Recovery", wimFileName);
                    string wimRelativeFolderPath = @"recovery\windowsre";
                    string wimFinalFilePath = Path.Combine(_partitions.csWinrePartition, wimRelativeFolderPath, wimFileName);

                    // If the OS has no winre.wim, the copy is skipped and the build goes on with
                    // whatever image is already on the WinRE partition.
                    if (File.Exists(wimOriginalFilePath))
                    {
                        if (File.Exists(wimFinalFilePath))
                        {
                            
                            // The existing target's attributes are saved, and hidden, system,
                            // read-only and not-content-indexed are cleared so the overwrite can
                            // proceed. The saved set is restored only after a successful copy.
                            var srcAttributes = File.GetAttributes(wimFinalFilePath);
                            var fileInfo = new FileInfo(wimFinalFilePath);
                            fileInfo.Attributes &= ~FileAttributes.Hidden & ~FileAttributes.System
                                                        & ~FileAttributes.ReadOnly & ~FileAttributes.NotContentIndexed;
                            Logger.Info("Set winre.wim file atttributes:" + wimFinalFilePath + " -h -s - r -i");
    
                            if (!FileUtils.CopyFileQuietly(wimOriginalFilePath, wimFinalFilePath))
                            {
                                Logger.Error("Copy winre.wim file failed.");
                                return false;
                            }
    
                            //Restore the original file attributes
                            File.SetAttributes(wimFinalFilePath, srcAttributes);
                            Logger.Info("Set winre.wim file atttributes:" + wimFinalFilePath);
                        }
                        else
                        {
                            if (!FileUtils.CopyFileQuietly(wimOriginalFilePath, wimFinalFilePath))
                            {
                                Logger.Error("Copy winre.wim file failed.");
                                 return false;
                             }
                        }
                    }


                    //Copy boot.sdi
                    string sdiFileName = "boot.sdi";
                    // boot.sdi comes from the sources folder of targetPath, which in self-update
                    // is csImageFile. Unlike winre.wim, the source is not checked for existence;
                    // the copy result alone decides.
                    string sdiSourcePath = Path.Combine(targetPath, "sources", sdiFileName);
                    string sdiTargetPath = Path.Combine(_partitions.csWinrePartition, wimRelativeFolderPath, sdiFileName);
                    // Same save, clear, copy and restore sequence as for winre.wim.
                    if (File.Exists(sdiTargetPath))
                    {
                        var srcAttributes = File.GetAttributes(sdiTargetPath);
                        var fileInfo = new FileInfo(sdiTargetPath);
                        fileInfo.Attributes &= ~FileAttributes.Hidden & ~FileAttributes.System
                                                        & ~FileAttributes.ReadOnly & ~FileAttributes.NotContentIndexed;
                        Logger.Info("Set boot.sdi file atttributes:" + sdiTargetPath + " -h -s - r -i");

                        if (!FileUtils.CopyFileQuietly(sdiSourcePath, sdiTargetPath))
                        {
                            Logger.Error("Copy boot.sdi file failed.");
                            return false;
                        }
    
                        //Restore the original file attributes
                        File.SetAttributes(sdiTargetPath, srcAttributes);
                        Logger.Info("Set boot.sdi file atttributes:" + sdiTargetPath);
                    }
                    else
                    {
                        if (!FileUtils.CopyFileQuietly(sdiSourcePath, sdiTargetPath))
                        {
                            Logger.Error("Copy boot.sdi file failed.");
                            return false;
                        }
                    }
                    
                    if (null != _progressUpdate)
                        _progressUpdate(CloudOSRIMsgTag.CreateLocalSOS, CloudOSRIStepNames.CREATE_SOS_BUILD_WINRE, 65);

                    string winreMountPath = null;
                    string winreContainerPath = null;
                    string winreUtilPath = null;
                    // Injection path: mount the copied wim under a time-stamped folder, extract
                    // the zip next to it, copy the extracted tree into the mounted image, then
                    // unmount. Each failure after mounting unmounts with false and removes the
                    // container before returning false.
                    if (false == _isRedirectionUtilExcluded)
                    {
                        //Mount
                        winreContainerPath = Path.Combine(_partitions.csOsPartition,
                                                       MainOSContents.ExcaliburDataFolder.Substring(3),
                                                       "osri" + (DateTime.Now).ToString("yyyyMMddhhmmss"));
                        winreMountPath = Path.Combine(winreContainerPath, "winre");
                        if (!FileUtils.CreateDirQuietly(winreMountPath, true))
                        {
                            Logger.Error("Failed to create winre mount folder.");
                            return false;
                        }
                        // The mounted image is the copy on the WinRE partition (wimFinalFilePath),
                        // not the OS original, so the injected files land in the image that
                        // reagentc registers.
                        if (false == DismUtils.Instance.MountImage(wimFinalFilePath, winreMountPath))
                        {
                            FileUtils.DeleteDirQuietly(winreContainerPath, true);
                            return false;
                        }

                        if (null != _progressUpdate)
                            _progressUpdate(CloudOSRIMsgTag.CreateLocalSOS, CloudOSRIStepNames.CREATE_SOS_BUILD_WINRE, 70);

                        // The zip is extracted into a sibling of the mount folder, outside the
                        // image, and its contents are then copied in.
                        winreUtilPath = Path.Combine(winreContainerPath, "winre_util");
                        if (!FileUtils.CreateDirQuietly(winreUtilPath))
                        {
                            Logger.Error("Failed to create folder for winre util.");
                            DismUtils.Instance.UnmountImage(winreMountPath, false);
                            FileUtils.DeleteDirQuietly(winreContainerPath, true);
                            return false;
                        }

                        //Extract winre_util.zip
                        new ZipCompress().ExtractZipFile(srcWinRE_Util_ZipFile, winreUtilPath);

                        //Copy Redirection Utility & Tools
                        if (!FileUtils.CopyDirectory(winreUtilPath, winreMountPath))
                        {
                            Logger.Error("Failed to copy winre stuffs.");
                            DismUtils.Instance.UnmountImage(winreMountPath, false);
                            FileUtils.DeleteDirQuietly(winreContainerPath, true);
                            return false;
                        }

                        if (null != _progressUpdate)
                            _progressUpdate(CloudOSRIMsgTag.CreateLocalSOS, CloudOSRIStepNames.CREATE_SOS_BUILD_WINRE, 75);

                        //Unmount
                        if (false == DismUtils.Instance.UnmountImage(winreMountPath, true))
                        {
                            FileUtils.DeleteDirQuietly(winreContainerPath, true);
                            return false;
                        }

                        Logger.Info("[WinRE_Builder]: WinRE redirection utility has been added into Win RE image file mount point '" + winreMountPath + "'.");

                        if (null != _progressUpdate)
                            _progressUpdate(CloudOSRIMsgTag.CreateLocalSOS, CloudOSRIStepNames.CREATE_SOS_BUILD_WINRE, 80);
                    }
                    else
                    {
                        Logger.Info("[WinRE_Builder]: WinRE redireciton utility is excluded and not added into WinRE image file.");
                    }

                    //Get the default boot id on ESP
                    string defaultOSLoader = String.Empty;
                    // The loader id from the ESP's BCD feeds reagentc /enable /osguid at the end;
                    // a failed lookup is logged but does not stop the build.
                    defaultOSLoader = GetDefaultOSLoaderID(Path.Combine(_partitions.csEspPartition, "EFI\\Microsoft\\Boot\\BCD"));
                    if (!String.IsNullOrWhiteSpace(defaultOSLoader))
                    {
                        Logger.Info("Succeed in finding the osguid by WMI BCD: " + defaultOSLoader);
                    }
                    else
                    {
                        Logger.Error("Fail to find the osguid by WMI BCD");
                    }

                    //set the winre image
                    string winReAgentCMDPath = Path.Combine(_partitions.csOsPartition + "Windows\\System32\\reagentc.exe");
                    // Points the target OS at recovery\WindowsRE on the WinRE partition, where
                    // winre.wim and boot.sdi were just placed.
                    string arguments = "/setreimage /path " + Path.Combine(_partitions.csWinrePartition, @"recovery\WindowsRE") + " /target " + Path.Combine(_partitions.csOsPartition, "Windows");

                    ProcessHelper.LaunchApp(winReAgentCMDPath, arguments, 0, null, ".", System.Diagnostics.ProcessWindowStyle.Hidden, true);
                    if (null != _progressUpdate)
                        _progressUpdate(CloudOSRIMsgTag.CreateLocalSOS, CloudOSRIStepNames.CREATE_SOS_BUILD_WINRE, 85);

                    string recoveryFolder = Path.Combine(_partitions.csOsPartition, "Recovery\\OEM");
                    string recoveryConfigFile = Path.Combine(_partitions.csOsPartition, @"Recovery\OEM\bootmenu.xml");
                    // Recovery\OEM is created on the OS partition if it is missing; a failure here
                    // is only logged.
                    if (Directory.Exists(recoveryFolder) == false)
                    {
                        Logger.Info("The Recovery\\OEM folder does not exist, so we create it!");
                        if (FileUtils.CreateDirQuietly(recoveryFolder) == false)
                        {
                            Logger.Error("Fail to Create the Recovery\\OEM folder");
                        }
                    }

                    // An existing bootmenu.xml is kept. A copy from the extracted package is made
                    // only when none exists and the utility was added, since winreUtilPath is null
                    // otherwise.
                    if (false == _isRedirectionUtilExcluded && File.Exists(recoveryConfigFile) == false)
                    {
                        Logger.Info("There's no bootmenu.xml in the target folder, we need to copy to create it");
                        Logger.Debug("winreUtilPath is set to " + winreUtilPath);
                        Logger.Debug("BootMenuFullPath is set to " + recoveryConfigFile);

                        if (FileUtils.CopyFileQuietly(Path.Combine(winreUtilPath, "bootmenu\\bootmenu.xml"), recoveryConfigFile) == false)
                        {
                            Logger.Error("Fail to Create the Recovery\\OEM folder");
                        }
                    }

                    if (false == _isRedirectionUtilExcluded)
                    {
                        // Registers the package's bootmenu.xml with reagentc and then removes the
                        // whole container (mount folder and extracted files), so this must come
                        // after every read of winreUtilPath.
                        arguments = "/setbootshelllink /configfile " + Path.Combine(winreUtilPath, "bootmenu\\bootmenu.xml") + " /target " + Path.Combine(_partitions.csOsPartition, "Windows");
                        ProcessHelper.LaunchApp(winReAgentCMDPath, arguments, 0, null, ".", System.Diagnostics.ProcessWindowStyle.Hidden, true);

                        FileUtils.DeleteDirQuietly(winreContainerPath, true);

                        Logger.Info("[WinRE_Builder]: WinRE redireciton utility related entry has been added into WinRE Reset and Restore page in the boot menu.");
                    }
                    else
                    {
                        Logger.Info("[WinRE_Builder]: WinRE redireciton utility related entry is not added to WinRE Reset and Restore page in the boot menu.");
                    }

                    // Enables WinRE for the loader id found on the ESP; this runs last, after the
                    // image path and the boot menu link are set.
                    arguments = "/enable /osguid " + defaultOSLoader;
                    ProcessHelper.LaunchApp(winReAgentCMDPath, arguments, 0, null, ".", System.Diagnostics.ProcessWindowStyle.Hidden, true);

                    if (null != _progressUpdate)
                        _progressUpdate(CloudOSRIMsgTag.CreateLocalSOS, CloudOSRIStepNames.CREATE_SOS_BUILD_WINRE, 90);

                }
                catch (Exception e)
                {
                    // Any exception from the file, WMI, DISM or process calls lands here and turns
                    // the build into a failure.
                    Logger.Info("Build winre exception: " + e);
                    return false;
                }

                #endregion

                Logger.Info("[WinRE_Builder]: Build end.");
                return true;
            }

            // Reached only when one of the required paths is empty.
            Logger.Error("WINRETOOLS cannot be built.");
            return false;
        }

        /// <summary>
        /// Makes room for WinRE on disk targetDiskNumber by shrinking the OS partition and then
        /// creating WINRETOOLS, or deleting it and recreating it larger. Returns the WinRE drive
        /// root to use: the incoming csWinrePartition when nothing changed or a step failed, a new
        /// "X:\" root when a letter was assigned, or an empty string when an existing partition was
        /// deleted and not replaced with a lettered one.
        /// </summary>
        public string ShrinkOSPartitionForRE(int? targetDiskNumber)
        {
            Logger.Info("[WinRE_Builder]: Start try to shrink WinRE partition from OS partition.");
            string strWinreLetter = _partitions.csWinrePartition;

            // A null or negative disk number or an unknown OS partition returns the current WinRE
            // path unchanged without doing anything.
            if (!targetDiskNumber.HasValue || targetDiskNumber.Value < 0 || String.IsNullOrEmpty(_partitions.csOsPartition))
            {
                Logger.Error("[WinRE_Builder]: failed in ShrinkWinREPartitionFromOS() as no target disk selected or no os partition found.");
                return strWinreLetter;
            }

            try
            {
                //1. Check the winre.wim file path
                ulong totalDisksize = diskmgmt.DiskUtils.GetDiskTotalSizeInBytes((uint)targetDiskNumber.Value);
                // A zero size means the disk size could not be read, and the size rules below
                // depend on it.
                if (totalDisksize < 1)
                {
                    Logger.Error("[WinRE_Builder]: failed in ShrinkWinREPartitionFromOS() as cannot get target disk size.");
                    return strWinreLetter;
                }

                //Update the progress info
                if (_progressUpdate != null)
                {
                    _progressUpdate(CloudOSRIMsgTag.CreateLocalSOS, CloudOSRIStepNames.CREATE_SOS_BUILD_WINRE, 5);
                }

                Int64 iWinReSize = 0;
                Int64 OS_PARTITION_SHRINK_SIZE = 0;
                // Disks over 128 GiB (128UL keeps the product in ulong) get a fixed 990 MiB WinRE
                // size, while smaller disks size it from winre.wim.
                if (totalDisksize > 128UL * 1024 * 1024 * 1024)
                {
                    iWinReSize = 990 * 1024 * 1024;
                    Logger.Info(string.Format("[WinRE_Builder]: The target disk size is {0} which is larger than 128GB, WINRE partition size would be fixed to 990MB.", totalDisksize));
                }
                else
                {
                    Logger.Info(string.Format("[WinRE_Builder]: The target disk size is {0} which is less than 128GB, WINRE partition size will be calculated base on the winre.wim file size.", totalDisksize));
                    string wimFileName = "winre.wim";
                    string wimFilePath = Path.Combine(_partitions.csOsPartition, "Windows\\System32\\Recovery", wimFileName);
                    if (!File.Exists(wimFilePath))
                    {
                        Logger.Error("[WinRE_Builder]: failed in ShrinkWinREPartitionFromOS() as the file " + wimFilePath + " is not existed.");
                        return strWinreLetter;
                    }
                    FileInfo fileInfo = new FileInfo(wimFilePath);
                    Logger.Info(string.Format("[WinRE_Builder]: Get the winre.wim file size is {0}.", fileInfo.Length));

                    //ENSURE winre partition size is multiple of 1MB
                    Int64 iValidWinreWimSize = 0;
                    // Floors the wim size to whole ONE_MB units; taking ONE_MB as 1 MiB, as the
                    // log text states, a 450.3 MiB file becomes 450 MiB.
                    if (fileInfo.Length % SizeValueConst.ONE_MB == 0)
                    {
                        iValidWinreWimSize = fileInfo.Length;
                    }
                    else
                    {
                        iValidWinreWimSize = (fileInfo.Length / SizeValueConst.ONE_MB) * SizeValueConst.ONE_MB;
                    }

                    // The floored size must exceed one ONE_MB, so a file under two units fails
                    // here instead of producing a tiny partition.
                    if (iValidWinreWimSize > SizeValueConst.ONE_MB)
                    {
                        Logger.Info(string.Format("[WinRE_Builder]: Fix the winre.wim file size to {0} for partition shrink size alignment.", iValidWinreWimSize));
                    }
                    else
                    {
                        Logger.Error(string.Format("[WinRE_Builder]: failed in ShrinkWinREPartitionFromOS() as the winre file fix size {0} is less than 1MB.", iValidWinreWimSize));
                        return strWinreLetter;
                    }

                    //modify the winretool size based on size of winre.wim
                    //WIM file size                             partition size = file + offset
                    //0             < size <= 1 to 500 MB   (x)         + win re tools default 100M
                    //500 MB         < size <= 1G           (x)         + winre tools default  370M
                    //1G            < size                 (x)         + winre tools default 1050M
                    if (fileInfo.Length < (500 * 1024 * 1024))
                    {
                        iWinReSize = iValidWinreWimSize + 100 * 1024 * 1024;
                    }
                    else if (fileInfo.Length >= (500 * 1024 * 1024) && fileInfo.Length <= (1000 * 1024 * 1024))
                    {
                        iWinReSize = iValidWinreWimSize + 370 * 1024 * 1024;
                    }
                    else
                    {
                        iWinReSize = iValidWinreWimSize + 1050 * 1024 * 1024;
                    }
                    Logger.Info(string.Format("[WinRE_Builder]: winre partition size should be {0}.", iWinReSize));
                }
                
                // Guards against a size that stayed at zero.
                if (iWinReSize < 1)
                {
                    Logger.Error("[WinRE_Builder]: failed in ShrinkWinREPartitionFromOS() as cannot make sure winretools partition size.");
                    return strWinreLetter;
                }

                //Update the progress info
                if (_progressUpdate != null)
                {
                    _progressUpdate(CloudOSRIMsgTag.CreateLocalSOS, CloudOSRIStepNames.CREATE_SOS_BUILD_WINRE, 15);
                }

                //2. Shrink partition
                OSRIPartitionCollection partitionCollection = new OSRIPartitionCollection((uint)targetDiskNumber.Value);
                // Partitions on the chosen disk are looked up by name, and the OS partition must
                // be among them.
                if (!partitionCollection.ContainsPartition("OS"))
                {
                    Logger.Error(string.Format("[WinRE_Builder]: failed in ShrinkWinREPartitionFromOS() as cannot find the os parition on disk {0}.", targetDiskNumber.Value));
                    return strWinreLetter;
                }

                // By default the OS partition gives up the whole WinRE size. This shrinks only
                // when a WinRE letter is known and WINRETOOLS exists: to zero if that partition is
                // big enough, otherwise to the shortfall floored to ONE_MB plus one ONE_MB, e.g.
                // 550 MiB needed and 500 MiB present gives 50 + 1 = 51 MiB.
                OS_PARTITION_SHRINK_SIZE = iWinReSize;
                if (!String.IsNullOrEmpty(strWinreLetter) && partitionCollection.ContainsPartition("WINRETOOLS"))
                {
                    if (partitionCollection["WINRETOOLS"].Size >= iWinReSize)
                    {
                        OS_PARTITION_SHRINK_SIZE = 0;
                        Logger.Info("[WinRE_Builder]: no need to shrink space for winre partition as it is existed and big enough.");
                    }
                    else
                    {
                        OS_PARTITION_SHRINK_SIZE = (iWinReSize - partitionCollection["WINRETOOLS"].Size) / SizeValueConst.ONE_MB * SizeValueConst.ONE_MB + SizeValueConst.ONE_MB;
                        Logger.Info(string.Format("[WinRE_Builder]: need to shrink {0} bytes for existed winre partition as it is not big enough.", OS_PARTITION_SHRINK_SIZE));
                    }
                }

                // The OS partition, addressed by its index, is shrunk by OS_PARTITION_SHRINK_SIZE
                // bytes, and only when that amount is positive.
                if (OS_PARTITION_SHRINK_SIZE > 0 && !diskmgmt.PartitionUtils.ShrinkPartition(targetDiskNumber.Value, partitionCollection["OS"].PartitionIndex, (ulong)OS_PARTITION_SHRINK_SIZE))
                {
                    Logger.Error(string.Format("[WinRE_Builder]: failed in ShrinkWinREPartitionFromOS() as cannot shrink the size {0} for winretools.", OS_PARTITION_SHRINK_SIZE));
                    return strWinreLetter;
                }

                //Update the progress info
                if (_progressUpdate != null)
                {
                    _progressUpdate(CloudOSRIMsgTag.CreateLocalSOS, CloudOSRIStepNames.CREATE_SOS_BUILD_WINRE, 20);
                }

                //3. create winretools partition or expand it
                diskmgmt.Partition winTools = null;
                // An existing WINRETOOLS is reused as-is when no space was freed; otherwise it is
                // deleted and recreated at its old size plus the freed space, floored to ONE_MB,
                // e.g. 500 + 51 = 551 MiB. Without a known letter the existing partition always
                // takes the recreate path, because the shrink then equals the full WinRE size.
                if (partitionCollection.ContainsPartition("WINRETOOLS"))
                {
                    winTools = partitionCollection["WINRETOOLS"];
                    if (OS_PARTITION_SHRINK_SIZE > 0)
                    {
                        Int64 iNewWinReSize = (winTools.Size + OS_PARTITION_SHRINK_SIZE) / SizeValueConst.ONE_MB * SizeValueConst.ONE_MB;
                        Logger.Info(string.Format("[WinRE_Builder]: need delete the existed winretools {0} to recreate it with new size {1}.", winTools.DriveLetter, iNewWinReSize));

                        if (!winTools.Delete())
                        {
                            Logger.Error(string.Format("[WinRE_Builder]: failed in ShrinkWinREPartitionFromOS() as cannot delete the winretools to recreate it with new size {0}", iNewWinReSize));
                            return string.Empty;
                        }

                        // The old letter no longer applies once the partition is gone, so the path
                        // is blanked and a fresh letter is assigned further down.
                        strWinreLetter = string.Empty;
                        winTools = diskmgmt.PartitionUtils.CreateRecoveryPartition((uint)targetDiskNumber.Value, (ulong)iNewWinReSize, true, 0);
                    }
                }
                else
                {
                    // With no WINRETOOLS yet, a recovery partition of exactly the computed size is
                    // created.
                    winTools = diskmgmt.PartitionUtils.CreateRecoveryPartition((uint)targetDiskNumber.Value, (ulong)iWinReSize, true, 0);
                }

                if (winTools == null)
                {
                    Logger.Error("[WinRE_Builder]: failed in ShrinkWinREPartitionFromOS() as cannot create winretools partition.");
                    return strWinreLetter;
                }

                //Update the progress info
                if (_progressUpdate != null)
                {
                    _progressUpdate(CloudOSRIMsgTag.CreateLocalSOS, CloudOSRIStepNames.CREATE_SOS_BUILD_WINRE, 30);
                }

                // Only a created or re-created partition is formatted. An existing partition that
                // was big enough keeps its contents.
                if (OS_PARTITION_SHRINK_SIZE > 0)
                {
                    winTools.Format(diskmgmt.FileSystem.NTFS, "WINRETOOLS", true);
                }
                
                // Only a partition without a known letter gets one: the next free letter is
                // assigned and stored both in the returned path and in this builder's
                // csWinrePartition, e.g. "R" becomes "R:\". With no free letter the partition
                // exists but the method returns an empty path.
                if (String.IsNullOrEmpty(strWinreLetter))
                {
                    string freeLetter = diskmgmt.PartitionUtils.GetNextAvailableDriveLetter();
                    if (!String.IsNullOrEmpty(freeLetter))
                    {
                        winTools.AssignLetter(freeLetter);
                        _partitions.csWinrePartition = freeLetter + @":\";
                        strWinreLetter = _partitions.csWinrePartition;
                    }
                    else
                    {
                        Logger.Warn("[WinRE_Builder]: failed in ShrinkWinREPartitionFromOS() as cannot find a free letter for the new created partition.");
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged and swallowed; the method still reports 50 and returns
                // whatever path strWinreLetter held at that point.
                Logger.Error(string.Format("[WinRE_Builder]: failed in ShrinkWinREPartitionFromOS() with exception {0}.", ex));
            }

            Logger.Info("[WinRE_Builder]: Shrink WinRE partition from OS partition end.");

            //Update the progress info
            if (_progressUpdate != null)
            {
                // The 50 report is sent after success or a caught exception, but not after the
                // early-return failures above.
                _progressUpdate(CloudOSRIMsgTag.CreateLocalSOS, CloudOSRIStepNames.CREATE_SOS_BUILD_WINRE, 50);
            }

            return strWinreLetter;
        }
    }
}
