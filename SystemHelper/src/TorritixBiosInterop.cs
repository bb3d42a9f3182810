/*
 * Reads and writes a BIOS mailbox of 48 pages of 256 bytes each, and passes SOS, BIOS Connect and
 * BC activation queries through to TorritixBiosCommands. On UEFI firmware a page is one EFI
 * variable in a fixed GUID namespace, read and written through the firmware environment variable
 * API. On other firmware the page goes through the BiosCmds NV storage buffer calls. Initializer
 * must run first: it enables the NVRAM privilege on UEFI and, when WMI is supported, stores the
 * BIOS major and minor version used by the support checks. Page errors are logged through Tracer
 * and rethrown as TorritixBiosInteropException that wraps the cause.
 */
using NativeWrapper;
using System;
using System.Runtime.InteropServices;
using LogWrapper;

namespace SystemHelper
{
    public sealed class TorritixBiosInterop
    {
        private const int mailbox_page_size = 256;
        private const int mailbox_page_num = 48;
        public const int mailbox_storage_bytes = mailbox_page_size * mailbox_page_num; //12288 bytes = 48 pages x 256 bytes

        //EFI-based DigitalGuid for AST
        private const String SupportAssistNvramGuid = "{01bd3876-1ad6-4e59-b39a-7a0b1bde20ac}";

        // EFI-based variable name template for accessing mailbox pages. Block number = 1 , Page# = 0-47;
        private const string SptAstEfiVarNameTemplate = "V{0:X1}P{1:X1}";

        //Members
        private Tracing Tracer;
        private TorritixBiosCommands BiosCmds;
        private TorritixSystemInfo SysInfo;

        /// <summary>
        /// Nothing in this class assigns this field, so SOSPageIdxMin always reads 0.
        /// </summary>
        private ushort _SOSPageIdxMin;
        private ushort _SOSNumPages = mailbox_page_num;
        private ushort _SOSPageSize = mailbox_page_size;
        /// <summary>
        /// Fills the {0} slot of the EFI variable name, so every page name begins with "V1".
        /// </summary>
        private ushort SOSBlockIndex = 1;

        /// <summary>
        /// These stay 0 unless Initializer runs with supportWMI true, and in that case both
        /// IsSupportExcaliburPreboot and IsSupportBootToSOS return false.
        /// </summary>
        private UInt32 _majorVer;
        private UInt32 _minorVer;

        internal static TorritixBiosInterop Instance
        {
            get
            {
                if (_inst != null)
                    return _inst;
                else
                    return null;
            }
        }

        /// <summary>
        /// The static initializer creates the single instance, and the constructor only picks up
        /// the other singletons. The BIOS version and NVRAM privilege are not set until Initializer
        /// is called.
        /// </summary>
        private static readonly TorritixBiosInterop _inst = new TorritixBiosInterop();
        private TorritixBiosInterop()
        {
            SystemHelperFactory.Log("TorritixBiosInterop.TorritixBiosInterop() enter");
            BiosCmds = TorritixBiosCommands.Instance;
            SysInfo = TorritixSystemInfo.Instance;
            Tracer = Tracing.Instance;
            SystemHelperFactory.Log("TorritixBiosInterop.TorritixBiosInterop() leave");
        }

        /// <summary>
        /// Must be called before the mailbox and version methods. On failure it rethrows whatever
        /// the privilege or capability calls threw.
        /// </summary>
        internal void Initializer(bool supportWMI)
        {
            SystemHelperFactory.Log("TorritixBiosInterop.Initializer() enter. supportWMI:" + supportWMI.ToString());
            try
            {
                // Windows firmware environment variable calls need the system-environment
                // privilege, so on UEFI initialization stops with an exception if it cannot be
                // enabled.
                if (SysInfo.FirmwareType == SystemHelperInterop.FIRMWARE_TYPE.UEFI)
                {
                    Boolean enabled = Win32Wrapper.EnableNVRAMPrivilege();
                    SystemHelperFactory.Log("TorritixBiosInterop.Initializer() called EnableNVRAMPrivilege enabled:" + enabled.ToString());

                    if (enabled == false)
                    {
                        throw new SystemHelperFactoryException("TorritixBiosInterop Initializer failed getting NVRAM Privilege");
                    }
                }

                if (supportWMI)
                {
                    // Fills _majorVer and _minorVer by reference. They are read later by
                    // IsSupportExcaliburPreboot, IsSupportBootToSOS and SupportAssistActive.
                    BiosCmds.GetBIOSCapsForExcalibur(ref _majorVer, ref _minorVer);
                    SystemHelperFactory.Log("TorritixBiosInterop.Initializer() called GetBIOSCapsForExcalibur Ver:" + _majorVer + "." + _minorVer);
                }
            }
            catch (System.Exception e)
            {
                throw e;
            }

            SystemHelperFactory.Log("TorritixBiosInterop.Initializer() leave");
        }

        // Supports SOS state setting and test methods
        public Boolean IsSosEnabled()
        {
            return BiosCmds.IsSosEnabled();
        }
        public Boolean SetSosEnabled(Boolean enabled)
        {
            return BiosCmds.SetSosEnabled(enabled);
        }
        public Boolean IsBiosConnectedEnabled()
        {
            LogWrapper.Logger.Info("IsBiosConnectedEnabled() begin");
            return BiosCmds.IsBiosConnectEnabled();
        }
        public Boolean SetBiosConnectedEnabled(Boolean enabled)
        {
            return BiosCmds.SetBIOSConnectEnabled(enabled);
        }
        public BCActivateState GetBCActivateState()
        {
            return BiosCmds.GetBCActivateState();
        }
        public Boolean SetBCActivateState(BCActivateState state)
        {
            return BiosCmds.SetBCActivateState(state);
        }

        /// <summary>
        /// True for any major version of 1 or above, for example 1.0 gives true and 0.9 gives
        /// false.
        /// </summary>
        public Boolean IsSupportExcaliburPreboot()
        {
            if (_majorVer < 1)
                return false;
            return true;
        }

        /// <summary>
        /// Traced by case: 0.x fails the preboot check, 1.0 matches the explicit false branch, 1.3
        /// falls through to false, and 2.0 or higher returns true. So only a major version of 2 or
        /// more passes.
        /// </summary>
        public Boolean IsSupportBootToSOS()
        {
            if (!IsSupportExcaliburPreboot())
                return false;

            if (_majorVer == 1 && _minorVer == 0)
                return false;
            else if (_majorVer >= 2)
                return true;

            return false;
        }

        // Supports Mailbox methods
        public UInt16 SOSNumPages
        {
            get { return _SOSNumPages; }
        }

        public UInt16 SOSPageIdxMin
        {
            get { return _SOSPageIdxMin; }
        }

        public UInt16 SOSPageSize
        {
            get { return _SOSPageSize; }
        }

        /// <summary>
        /// Returns a new 256-byte copy of the page, or null if a failure carries no inner
        /// exception.
        /// </summary>
        public Byte[] GetSOSMailboxPage(UInt16 MailboxPage)
        {
            Byte[] PageBuffer = null;

            //SOS page access requires BIOS >= 2.0, but page existence is not version dependent, so we pass true
            if (!SupportAssistActive(true))
                throw new TorritixBiosInteropException("GetSOSMailboxPage: BIOS does not support SOS Mailbox");

            try
            {

                // Any firmware type other than UEFI, including INVALID when the type query fails,
                // takes the NV storage buffer path.
                if (SysInfo.FirmwareType == SystemHelperInterop.FIRMWARE_TYPE.UEFI)
                {
                    PageBuffer = GetMailboxPageFEV(MailboxPage);
                }
                else
                {
                    PageBuffer = GetMailboxPageDBC(MailboxPage);
                }

            }
            catch (System.Exception e)
            {
                // Both helper methods wrap their failures with the original exception as
                // InnerException, so those failures propagate to the caller. Only an exception
                // without an inner exception turns into a null result.
                if (e.InnerException != null)
                    throw e;
                else
                    PageBuffer = null;
            }
            return PageBuffer;

        }
        /// <summary>
        /// Reads one page as EFI variable "V{block}P{page}" in hex, for example page 10 becomes
        /// "V1PA" and page 47 becomes "V1P2F". The page number is not range-checked here.
        /// </summary>
        private Byte[] GetMailboxPageFEV(UInt16 MailboxPage)
        {
            Byte[] PageBuffer = null;
            IntPtr FevBuffer = new IntPtr(0);
            try
            {
                // Unmanaged buffer sized to exactly one page. It is released in finally on every
                // path.
                FevBuffer = Marshal.AllocHGlobal(_SOSPageSize); // EFI variable is of fixed size
                if (FevBuffer != IntPtr.Zero)
                {
                    UInt32 ret = SystemHelperInterop.GetFirmwareEnvironmentVariableW(String.Format(SptAstEfiVarNameTemplate, SOSBlockIndex, MailboxPage),
                                                                                     SupportAssistNvramGuid,
                                                                                     FevBuffer,
                                                                                     _SOSPageSize);
                    // EFI variables are of fixed size and get handled by return size == requested size                                                   
                    if (ret == _SOSPageSize)    // ret never less than zero, so ==
                    {
                        // The copy is made only when the API reports exactly 256 bytes read. A
                        // return of 0, which signals failure, or any other size goes to the error
                        // branch.
                        PageBuffer = new Byte[_SOSPageSize];
                        Marshal.Copy(FevBuffer, PageBuffer, 0, _SOSPageSize);
                    }
                    else
                    {
                        // The Win32 error code is put in the message, and the catch below then
                        // logs it and wraps the exception.
                        Int32 err = Marshal.GetLastWin32Error();
                        throw new TorritixBiosInteropException(String.Format("GetFirmwareEnvironmentVariableW failed with error: {0} ", err));
                    }
                }
            }
            catch (System.Exception e)
            {
                PageBuffer = null;
                string err = String.Format("GetMailboxPageFEV Exception: '{0}'", e.Message);
                Tracer.AddLogMessage(err);
                throw new TorritixBiosInteropException("GetMailboxPageFEV failed with exception", e);
            }
            finally
            {
                if (FevBuffer != IntPtr.Zero)
                    Marshal.FreeHGlobal(FevBuffer);
            }
            return PageBuffer;
        }

        /// <summary>
        /// Rejects page numbers of 48 or more before asking BiosCmds for a buffer of one page size.
        /// </summary>
        private Byte[] GetMailboxPageDBC(UInt16 MailboxPage)
        {
            Byte[] PageBuffer = null;
            try
            {
                if (MailboxPage >= _SOSNumPages)
                    throw new TorritixBiosInteropException("GetMailboxPageDBC bad parameter");
                PageBuffer = BiosCmds.GetNVStorageBuffer(MailboxPage, _SOSPageSize);
            }
            catch (System.Exception e)
            {
                PageBuffer = null;
                string err = String.Format("GetMailboxPageDBC Exception: '{0}'", e.Message);
                Tracer.AddLogMessage(err);
                throw new TorritixBiosInteropException("GetMailboxPageDBC failed with exception", e);
            }
            return PageBuffer;
        }

        /// <summary>
        /// Both preconditions are checked before the firmware type is queried, so a buffer of the
        /// wrong length never reaches either write path.
        /// </summary>
        public void SetSOSMailboxPage(UInt16 MailboxPage, Byte[] PageBuffer)
        {
            if (!SupportAssistActive(true))
                throw new TorritixBiosInteropException("SetSOSMailboxPage: BIOS does not support SOS Mailbox");
            // A null PageBuffer throws NullReferenceException here rather than
            // TorritixBiosInteropException.
            if (PageBuffer.Length != _SOSPageSize)
                throw new TorritixBiosInteropException("SetSOSMailboxPage: PageBuffer incorrect size");

           if (SysInfo.FirmwareType == SystemHelperInterop.FIRMWARE_TYPE.UEFI)
           {
                SetMailboxPageFEV(MailboxPage, PageBuffer);
           }
           else
           {
                SetMailboxPageDBC(MailboxPage, PageBuffer);
           }   
        }

        /// <summary>
        /// Copies the caller's 256 bytes into unmanaged memory and writes them as the EFI variable
        /// of the same name used by GetMailboxPageFEV.
        /// </summary>
        private void SetMailboxPageFEV(UInt16 MailboxPage, byte[] PageBuffer)
        {
            IntPtr FevBuffer = new IntPtr(0);
            try
            {
                FevBuffer = Marshal.AllocHGlobal(_SOSPageSize);
                if (FevBuffer != IntPtr.Zero)
                {
                    // Copies a fixed _SOSPageSize bytes. This relies on SetSOSMailboxPage having
                    // already confirmed the buffer length.
                    Marshal.Copy(PageBuffer, 0, FevBuffer, _SOSPageSize);
                    Boolean res = SystemHelperInterop.SetFirmwareEnvironmentVariableW(String.Format(SptAstEfiVarNameTemplate, SOSBlockIndex, MailboxPage),
                                                                                     SupportAssistNvramGuid,
                                                                                     FevBuffer,
                                                                                     _SOSPageSize);
                    if (res == false)
                    {
                        Int32 err = Marshal.GetLastWin32Error();
                        throw new TorritixBiosInteropException(String.Format("SetFirmwareEnvironmentVariableW failed with error: {0} ", err));
                    }
                }
            }
            catch (System.Exception e)
            {
                string err = String.Format("SetMailboxPageFEV Exception: '{0}'", e.Message);
                Tracer.AddLogMessage(err);
                throw new TorritixBiosInteropException("SetMailboxPageFEV failed with exception", e);
            }
            finally
            {
                if (FevBuffer != IntPtr.Zero)
                    Marshal.FreeHGlobal(FevBuffer);
            }
        }
        /// <summary>
        /// Checks the length again and also the page range, which is 0 to 47, before handing the
        /// buffer to BiosCmds.
        /// </summary>
        private void SetMailboxPageDBC(UInt16 MailboxPage, Byte[] PageBuffer)
        {
            try
            {
                if (PageBuffer.Length != _SOSPageSize || MailboxPage >= _SOSNumPages)
                    throw new TorritixBiosInteropException("SetMailboxPageDBC bad parameter");

                BiosCmds.SetNVStorageBuffer(MailboxPage, PageBuffer);
            }
            catch (System.Exception e)
            {
                string err = String.Format("SetMailboxPageDBC Exception: '{0}'", e.Message);
                Tracer.AddLogMessage(err);
                throw new TorritixBiosInteropException("SetMailboxPageDBC failed with exception", e);
            }
        }

        /// <summary>
        /// With ignore true, as both mailbox callers pass, it returns true without looking at the
        /// version. With false it requires a BIOS major version of 2 or more.
        /// </summary>
        private  Boolean SupportAssistActive(Boolean ignore = true)
        {
            if (ignore)
                return true;

            return (_majorVer >= 2);
        }
    }

}
