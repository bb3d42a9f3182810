/*
 * Builds, sends and decodes BIOS command buffers over a WMI interop layer, and looks up SMBIOS
 * tokens to choose the location each token command targets. DACmdWmiBuffer serializes a command
 * header, an argument-attribute word, a data length and optional data into a fixed-size byte
 * array. TorritixBiosCommands sends that array through WmiInterop.InvokeTorritixBiosCmd and, when
 * the reply's status slot equals DACmdStatus.Success, hands the reply to a result struct that
 * unpacks the result slots. The singleton keeps PwdInstalled and CmdKey, which InitializeAccess
 * fills from the password-properties and verify commands. Constant classes hold token IDs, SMBIOS
 * record types, status codes and command class/select numbers.
 */
using System;
using System.Linq;
using System.IO;
using System.Collections.Generic;
using SystemHelper;


using LogWrapper;
using System.Runtime.InteropServices;
using System.Text;
using NativeWrapper;

namespace SystemHelper
{
    #region TorritixAcpiWmiBlock Implementation

    /// <summary>
    /// Pack = 1 places the fields back to back with no padding. The offset BufferOffset reports for
    /// BufferData is therefore the header size plus two 4-byte words, which is exactly where
    /// GetByteArray writes the payload bytes. GetByteArray and GetObj write and read this layout
    /// field by field, and they place the array's bytes inline after the length word.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct DACmdWmiBuffer
    {
        /// <summary>
        /// Header holding the class, select, four arguments and four result slots. Every caller in
        /// this class reads the reply status from cbRes1, and the result structs take their values
        /// from cbRes2 and cbRes3.
        /// </summary>
        public DACmdBuffer CmdBuffer;
        /// <summary>
        /// Raw DACmdArgAttribs value. Callers pair ArgTypePtr with BufferOffset in arg1, and
        /// Arg3IsPtr with BufferOffset in arg3.
        /// </summary>
        public uint ArgAttributes;
        /// <summary>
        /// Number of payload bytes after the length word. The constructor sets it from
        /// Buffer.Length, and GetObj reads it back from a reply.
        /// </summary>
        public uint RemainObjLength;
        /// <summary>
        /// Optional payload; null whenever RemainObjLength is 0.
        /// </summary>
        public byte[] BufferData;

        /// <summary>
        /// Callers pass this value as a command argument so it gives the payload's position in the
        /// serialized buffer.
        /// </summary>
        public static int BufferOffset
        {
            get
            {
                return Marshal.OffsetOf(typeof(DACmdWmiBuffer), "BufferData").ToInt32();
            }
        }
        /// <summary>
        /// Fills the header from the class, select and up to four arguments, clears result slots 2
        /// to 4, and records the payload and its length. A null Buffer means no payload and a
        /// length of 0. The token methods use class 0, select 0 to read the token at arg1, and
        /// class 1, select 0 to write arg2 to it.
        /// </summary>
        public DACmdWmiBuffer(UInt16 daciClass, UInt16 select, byte[] Buffer = null,
            DACmdArgAttribs ArgAttribs = DACmdArgAttribs.NoArgPtr,
            UInt32 arg1 = 0, UInt32 arg2 = 0, UInt32 arg3 = 0, UInt32 arg4 = 0)
        {
            this.CmdBuffer.cbClass = daciClass;
            this.CmdBuffer.cbSelect = select;

            this.CmdBuffer.cbArg1 = arg1;
            this.CmdBuffer.cbArg2 = arg2;
            this.CmdBuffer.cbArg3 = arg3;
            this.CmdBuffer.cbArg4 = arg4;
            // Presets the status slot to a non-success code. If a reply leaves this slot
            // untouched, GetReturnCode reads CmdNotSupported rather than Success.
            this.CmdBuffer.cbRes1 = DACmdStatus.CmdNotSupported;
            this.CmdBuffer.cbRes2 = this.CmdBuffer.cbRes3 = this.CmdBuffer.cbRes4 = 0;

            this.ArgAttributes = (uint)ArgAttribs;
            this.BufferData = Buffer;

            // A null payload yields length 0, so GetByteArray then writes nothing after the length
            // word.
            if (Buffer != null)
                RemainObjLength = (uint)Buffer.Length;
            else
                RemainObjLength = 0;
        }

        /// <summary>
        /// Serializes into a zero-filled array of arraySize bytes: the header via StructureToPtr,
        /// then ArgAttributes, RemainObjLength and the payload. It builds these in unmanaged memory
        /// and copies them out. arraySize must be at least totalBufSize or the final copy throws,
        /// and bytes past totalBufSize stay zero. Example: a 16-byte payload gives totalBufSize =
        /// header size + 4 + 4 + 16.
        /// </summary>
        public byte[] GetByteArray(int arraySize)
        {
            byte[] Buffer;
            IntPtr hBuf;
            IntPtr head;
            int totalBufSize;

            Buffer = new byte[arraySize];
            totalBufSize = Marshal.SizeOf(CmdBuffer) +
                Marshal.SizeOf(ArgAttributes) +
                Marshal.SizeOf(RemainObjLength) +
                (int)RemainObjLength;
            hBuf = Marshal.AllocHGlobal(totalBufSize);

            head = hBuf;

            Marshal.StructureToPtr(CmdBuffer, head, true);
            // Each advance moves the write position exactly one field, matching the packed layout
            // that GetObj reads back.
            head += Marshal.SizeOf(typeof(DACmdBuffer));

            Marshal.WriteInt32(head, (int)ArgAttributes);
            head += Marshal.SizeOf(typeof(Int32));

            Marshal.WriteInt32(head, (int)RemainObjLength);
            head += Marshal.SizeOf(typeof(Int32));

            // Without a payload nothing is copied, so BufferData may be null here.
            if (RemainObjLength != 0)
            {
                Marshal.Copy(BufferData, 0, head, (int)RemainObjLength);
            }

            // Copies only the used totalBufSize bytes; the rest of the array remains padding.
            Marshal.Copy(hBuf, Buffer, 0, totalBufSize);
            Marshal.FreeHGlobal(hBuf);
            return Buffer;
        }

        /// <summary>
        /// Copies only the header from the front of a reply and returns cbRes1, the status slot.
        /// Every caller in this class compares it to DACmdStatus.Success. Buffer must hold at least
        /// the size of DACmdBuffer, or Marshal.Copy throws.
        /// </summary>
        public static int GetReturnCode(byte[] Buffer)
        {
            IntPtr hBuf;
            DACmdBuffer commBuffer;
            int intSize = Marshal.SizeOf(typeof(DACmdBuffer));

            hBuf = Marshal.AllocHGlobal(intSize);
            Marshal.Copy(Buffer, 0, hBuf, intSize);
            commBuffer = (DACmdBuffer)Marshal.PtrToStructure(hBuf, typeof(DACmdBuffer));
            Marshal.FreeHGlobal(hBuf);
            return commBuffer.cbRes1;
        }

        /// <summary>
        /// Reverses GetByteArray: it copies the whole reply into unmanaged memory, then reads the
        /// header, the attribute word and the length word in the order they were written. The
        /// length word from the reply decides how many payload bytes are copied, not Buffer.Length.
        /// Trailing padding in the fixed-size reply is therefore ignored.
        /// </summary>
        public static DACmdWmiBuffer GetObj(byte[] Buffer)
        {
            DACmdWmiBuffer obj = new DACmdWmiBuffer();
            IntPtr hBuf, head;

            hBuf = Marshal.AllocHGlobal(Buffer.Length);
            head = hBuf;
            Marshal.Copy(Buffer, 0, hBuf, Buffer.Length);

            obj.CmdBuffer = (DACmdBuffer)Marshal.PtrToStructure(hBuf, typeof(DACmdBuffer));
            head += Marshal.SizeOf(typeof(DACmdBuffer));

            obj.ArgAttributes = (uint)Marshal.ReadInt32(head);
            head += Marshal.SizeOf(typeof(Int32));

            obj.RemainObjLength = (uint)Marshal.ReadInt32(head);
            head += Marshal.SizeOf(typeof(Int32));

            // A reply carrying length 0 yields a null BufferData, so callers that copy from
            // BufferData must handle null.
            if (obj.RemainObjLength != 0)
            {
                obj.BufferData = new byte[obj.RemainObjLength];
                Marshal.Copy(head, obj.BufferData, 0, (int)obj.RemainObjLength);
            }
            else
            {
                obj.BufferData = null;
            }

            Marshal.FreeHGlobal(hBuf);
            return obj;

        }
    }

    #endregion TorritixAcpiWmiBlock Implementation

    #region Torritix Commands Interfaces Resutl

    /// <summary>
    /// DA command structure of 
    /// Admin Passwprd GetProperties
    /// </summary>
    public struct DACmdPasswordProps
    {
        public int Result;
        public PwdInstallFlag InstallFlag;
        /// <summary>
        /// InitializeAccess uses this value as the size of the password buffer it passes to
        /// VerifyPassword.
        /// </summary>
        public byte MaximumLength;
        public byte MinimumLength;
        public PwdCharacteristics Characteristics;

        public byte MinimumAlpha;
        public byte MinimumNumeric;
        public byte MinimumSpecial;
        public byte MaximumRepeat;

        /// <summary>
        /// Callers build this only after the status check. cbRes2 and cbRes3 each pack four
        /// one-byte fields, which BitConverter.GetBytes splits in machine byte order. Example on a
        /// little-endian machine: cbRes2 = 0x00042001 gives InstallFlag 0x01, MaximumLength 0x20
        /// (32), MinimumLength 4 and Characteristics 0.
        /// </summary>
        public DACmdPasswordProps(byte [] byteBuffer)
        {
            byte[] temp;
            DACmdWmiBuffer dacmdWmiBuffer = DACmdWmiBuffer.GetObj(byteBuffer);
            this.Result = dacmdWmiBuffer.CmdBuffer.cbRes1;

            temp = BitConverter.GetBytes(dacmdWmiBuffer.CmdBuffer.cbRes2);

            this.InstallFlag = (PwdInstallFlag)temp[0];
            this.MaximumLength = temp[1];
            this.MinimumLength = temp[2];
            this.Characteristics = (PwdCharacteristics)temp[3];

            // cbRes3 carries the four character-count limits, split in the same byte order as
            // cbRes2.
            temp = BitConverter.GetBytes(dacmdWmiBuffer.CmdBuffer.cbRes3);

            this.MinimumAlpha = temp[0];
            this.MinimumNumeric = temp[1];
            this.MinimumSpecial = temp[2];
            this.MaximumRepeat = temp[3];
        }
    }

    /// <summary>
    /// DA command structure of 
    /// Admin Passwprd verify
    /// </summary>
    public struct DACmdPasswordVerify
    {
        public int Result;
        public uint SecurityKey;

        /// <summary>
        /// The cbRes2 of a successful verify reply is kept as SecurityKey, and InitializeAccess
        /// stores it in CmdKey.
        /// </summary>
        public DACmdPasswordVerify(byte[] byteBuffer)
        {
            DACmdWmiBuffer dacmdWmiBuffer = DACmdWmiBuffer.GetObj(byteBuffer);
            this.Result = dacmdWmiBuffer.CmdBuffer.cbRes1;
            this.SecurityKey = dacmdWmiBuffer.CmdBuffer.cbRes2;
        }
    }

    /// <summary>
    /// DA command structure of 
    /// NVStorage properties command
    /// </summary>
    public struct DACmdNVStorageProps
    {
        public int Result;
        public uint NumOfPages;
        public uint PageSize;

        /// <summary>
        /// cbRes2 is taken as the page count and cbRes3 as the page size, both unchanged.
        /// </summary>
        public DACmdNVStorageProps(byte[] byteBuffer)
        {
            DACmdWmiBuffer dacmdWmiBuffer = DACmdWmiBuffer.GetObj(byteBuffer);
            this.Result = dacmdWmiBuffer.CmdBuffer.cbRes1;
            this.NumOfPages = dacmdWmiBuffer.CmdBuffer.cbRes2;
            this.PageSize = dacmdWmiBuffer.CmdBuffer.cbRes3;
        }
    }

    /// <summary>
    /// DA command structure of 
    /// ServiceOS Enabled/Disabled
    /// </summary>
    public struct DACmdSosEnabledProps
    {
        public int Result;
        public bool Enabled;

        /// <summary>
        /// Any nonzero cbRes2 counts as enabled; for example, 2 gives true just as 1 does.
        /// IsBiosConnectEnabled and IsSosEnabled both decode through this struct.
        /// </summary>
        public DACmdSosEnabledProps(byte[] byteBuffer)
        {
            DACmdWmiBuffer dacmdWmiBuffer = DACmdWmiBuffer.GetObj(byteBuffer);
            this.Result = dacmdWmiBuffer.CmdBuffer.cbRes1;
            UInt32 boolValue = dacmdWmiBuffer.CmdBuffer.cbRes2;
            this.Enabled = boolValue == 0 ? false : true;
        }
    }

    /// <summary>
    /// DA command structure of 
	/// BiosConnect Activate state
    /// </summary>
    public struct DACmdBCActivateStateProps
    {
        public int Result;
        public UInt32 State;

        /// <summary>
        /// State keeps the raw cbRes2 value. GetBCActivateState casts it to BCActivateState without
        /// a range check, so values that match no enum member pass through.
        /// </summary>
        public DACmdBCActivateStateProps(byte[] byteBuffer)
        {
            var dacmdWmiBuffer = DACmdWmiBuffer.GetObj(byteBuffer);
            this.Result = dacmdWmiBuffer.CmdBuffer.cbRes1;
            this.State = dacmdWmiBuffer.CmdBuffer.cbRes2;
        }
    }

    /// <summary>
    /// DA command structure of 
    /// BIOS supported caps for excalibur
    /// </summary>
    public struct BIOSCapsForExcaliburProps
    {
        public int Result;
        public UInt32 MajorVer;
        public UInt32 MinorVer;

        /// <summary>
        /// Splits the low 16 bits of cbRes2 into bits 8 to 15 for MajorVer and bits 0 to 7 for
        /// MinorVer, and drops any higher bits. Example: cbRes2 = 0x00010201 gives MajorVer 2 and
        /// MinorVer 1.
        /// </summary>
        public BIOSCapsForExcaliburProps(byte[] byteBuffer)
        {
            DACmdWmiBuffer dacmdWmiBuffer = DACmdWmiBuffer.GetObj(byteBuffer);
            this.Result = dacmdWmiBuffer.CmdBuffer.cbRes1;
            this.MajorVer = ((dacmdWmiBuffer.CmdBuffer.cbRes2 >> 8) & 0xFF);
            this.MinorVer = (dacmdWmiBuffer.CmdBuffer.cbRes2 & 0xFF);
        }
    }

    #endregion Torritix Commands Interfaces Result


    #region Exceptions

    /// <summary>
    /// exception logic of Torritix biosCommands
    /// </summary>
    public class TorritixBiosCommandsException : Exception
    {
        /// <summary>
        /// The NV storage methods throw this on a non-success status. GetNVStorageBuffer catches
        /// its own throw and returns null, while SetNVStorageBuffer passes it to the caller.
        /// </summary>
        public TorritixBiosCommandsException() : base()
        {

        }

        public TorritixBiosCommandsException(string msg) : base(msg)
        {

        }

        public TorritixBiosCommandsException(string msg, Exception inner) : base(msg, inner)
        {

        }
    }
    #endregion Exceptions
    #region Class TorritixBiosCommands Implementation

    /// <summary>
    /// provide functions of read/write torritix bios command token
    /// </summary>
    public sealed class TorritixBiosCommands
    {
        /// <summary>
        /// Created once during type initialization through the private constructor. Instance
        /// returns this single object, so PwdInstalled and CmdKey are shared by every caller of
        /// Instance.
        /// </summary>
        private static readonly TorritixBiosCommands _inst = new TorritixBiosCommands();

        internal static TorritixBiosCommands Instance
        {

            get { return _inst != null ? _inst : null; }
        }

        /// <summary>
        /// torritix bios indetify tag
        /// </summary>
        byte[] OutBufferTag = new byte[] { (int)'D', (int)'S', (int)'C', (int)'I' };

        /// <summary>
        /// Source of SMBIOS records and DA tokens. Each token method looks up its token here and
        /// returns early, before sending any command, when the token is absent.
        /// </summary>
        SMBiosTableReader smbReader;
        Tracing Tracer = Tracing.Instance;
        TorritixWmiInterop WmiInterop;

        /// <summary>
        /// Set by InitializeAccess from the password-properties reply. It keeps its previous value
        /// when that reply is null.
        /// </summary>
        bool PwdInstalled;
        /// <summary>
        /// Set only after a successful password verification. It stays unchanged when no password
        /// is installed, Pwd is null or empty, or verification returns null.
        /// </summary>
        uint CmdKey;

        /// <summary>
        /// Ctor for init
        /// </summary>
        private TorritixBiosCommands()
        {
            // Binds the shared SMBIOS reader, tracer and WMI interop singletons that every command
            // method uses.
            smbReader = SMBiosTableReader.Instance;
            Tracer = Tracing.Instance;
            WmiInterop = TorritixWmiInterop.Instance;
        }

        /// <summary>
        /// needed to call before any other torritix bios function is called
        /// </summary>
        /// <param name="Pwd">the bios InitializeAccess Pwd</param>
        internal void InitializeAccess(string Pwd)
        {
            // The password-properties command runs first because its MaximumLength sizes the
            // buffer for the verify command. Verification is attempted only when a password is
            // installed and Pwd is non-empty; otherwise CmdKey is left as it was.
            DACmdPasswordProps? PwdProp = null;
            DACmdPasswordVerify? PwdVerify = null;
            byte MaxPwdLength = 0;
            try
            {
                PwdProp = GetPasswordProperties();
                if (PwdProp.HasValue)
                {
                    PwdInstalled = (PwdProp.Value.InstallFlag == PwdInstallFlag.Installed) ? true : false;
                    MaxPwdLength = PwdProp.Value.MaximumLength;
                }

                if ((PwdInstalled == true) && !string.IsNullOrEmpty(Pwd))
                {
                    PwdVerify = VerifyPassword(Pwd, MaxPwdLength);
                    if (PwdVerify.HasValue)
                    {
                        CmdKey = PwdVerify.Value.SecurityKey;
                    }
                }                
            }
            catch (TorritixWmiInteropNotSupportWMIException e)
            {
                // Only WMI-not-supported is caught here. Exceptions that the two commands rethrow
                // because they carry an inner exception reach the caller unchanged.
                SystemHelperFactory.Log("TorritixBiosCommands.InitializeAccess can't be called since WMI isn't supported! exception: " + e);
                throw e;
            }
        }

        /// <summary>
        /// get supported torritix bios function
        /// </summary>
        /// <returns>uint store the supported function of torritix bios systems</returns>
        public uint GetSupportedClassCmds()
        {
            // Reads the first SMBIOS record of type DAToken. It skips a 16-bit token id and one
            // opcode byte, then returns the next 32-bit value, or 0 when no such record exists. A
            // record with fewer than 7 data bytes makes BinaryReader throw EndOfStreamException,
            // which nothing here catches.
            uint supportedFunctions = 0;
            IReadOnlyCollection<SMBiosRecord> records = null;

            records = smbReader.GetRecordsOfTypeID(SMBIOSRecordType.DAToken);
            if (records != null && records.Count > 0)
            {
                // Only the first record is read, even when several of this type exist.
                using (BinaryReader reader = new BinaryReader(new MemoryStream(records.ElementAt(0).RecordData, false)))
                {
                    UInt16 tokenId;
                    byte opcode;
                    tokenId = reader.ReadUInt16();
                    opcode = reader.ReadByte();
                    supportedFunctions = reader.ReadUInt32();
                }
            }

            return supportedFunctions;
        }

        /// <summary>
        /// is torritix bios enabled BIOSConnect function
        /// valid only for platforms C + S
        /// </summary>
        /// <returns>if bios connect invalid bios return false</returns>
        public bool IsBiosConnectEnabled()
        {
            LogWrapper.Logger.Info("enter IsBiosConnectEnabled()");
            // A missing BiosConnectEnabled token returns false before any command is sent. After
            // that, a failed status or any exception other than WMI-not-supported also gives
            // false, while WMI-not-supported is rethrown.
            SMBiosDAToken? token = smbReader.GetDATokenInstance(DAToken.BiosConnectEnabled);
            if (!token.HasValue)
            {
                LogWrapper.Logger.Info("DAToken.HasValue did not have value");
                return false;
            }

            DACmdSosEnabledProps? BcEnabled = null;
            try
            {
                // Read command: class 0, select 0, the token location in arg1 and no payload.
                DACmdWmiBuffer dacmdWmiBuffer = new DACmdWmiBuffer((ushort)0, (ushort)0, null,
                    DACmdArgAttribs.NoArgPtr, token.Value.TokenLocation);
                // The request is padded to WmiInterop.BDatSize, the fixed size handed to the WMI
                // call.
                byte[] queryBuf = WmiInterop.InvokeTorritixBiosCmd(dacmdWmiBuffer.GetByteArray(WmiInterop.BDatSize));
                LogWrapper.Logger.Info("IsBiosConnectEnabled() get the value" + queryBuf.Length);
                if (queryBuf != null && queryBuf.Length > 0 && DACmdWmiBuffer.GetReturnCode(queryBuf) == DACmdStatus.Success)
                {
                    BcEnabled = new DACmdSosEnabledProps(queryBuf);
                    IsSosEnabled();
                }
            }
            catch (TorritixWmiInteropNotSupportWMIException e)
            {
                SystemHelperFactory.Log("TorritixBiosCommands.IsSosEnabled can't be called since WMI isn't supported! exception: " + e);
                throw e;
            }
            catch (Exception e)
            {
                SystemHelperFactory.Log("TorritixBiosCommands.IsSosEnabled failed! Exception: " + e);
                return false;
            }
            LogWrapper.Logger.Info("enter IsBiosConnectEnabled()" + (BcEnabled.HasValue && BcEnabled.Value.Enabled));
            // A null BcEnabled, meaning an empty reply or a non-success status, reads as disabled.
            return BcEnabled == null ? false : BcEnabled.Value.Enabled;
        }

        /// <summary>
        /// set torritix bios connect enabled or not
        /// valid only for platforms C + S
        /// </summary>
        /// <param name="enabled">enabled or not</param>
        /// <returns>if failed return false</returns>
        public bool SetBIOSConnectEnabled(bool enabled)
        {
            // Writing uses a separate token per direction, BiosConnectEnabled or
            // BiosConnectDisbled, together with value 1 or 0.
            uint value = (uint)(enabled == true ? 1 : 0);
            ushort tokenid = enabled == true ? DAToken.BiosConnectEnabled : DAToken.BiosConnectDisbled;

            SMBiosDAToken? token = smbReader.GetDATokenInstance(tokenid);
            if (!token.HasValue)
            {
                return false;
            }

            bool ret = false;

            try
            {
                // Write command: class 1, select 0, the token location in arg1 and the value in
                // arg2.
                DACmdWmiBuffer dacmdWmiBuffer = new DACmdWmiBuffer((ushort)1, (ushort)0, null,
                    DACmdArgAttribs.NoArgPtr, token.Value.TokenLocation, value);
                byte[] queryBuf = WmiInterop.InvokeTorritixBiosCmd(dacmdWmiBuffer.GetByteArray(WmiInterop.BDatSize));

                if (queryBuf != null && queryBuf.Length > 0 && DACmdWmiBuffer.GetReturnCode(queryBuf) == DACmdStatus.Success)
                {
                    ret = true;
                }
            }
            catch (TorritixWmiInteropNotSupportWMIException e)
            {
                // Both catch blocks swallow the exception and the method returns false, even for
                // WMI-not-supported.
                SystemHelperFactory.Log("TorritixBiosCommands.SetSosEnabled can't be called since WMI isn't supported! exception: " + e);
            }
            catch (Exception e)
            {
                SystemHelperFactory.Log("TorritixBiosCommands.SetSosEnabled failed! Exception: " + e);
            }

            return ret;
        }

        /// <summary>
        /// get torritix bios connect activate state
        /// </summary>
        /// <returns>bios connect activate state</returns>
        public BCActivateState GetBCActivateState()
        {
            // A missing token, a non-success status or any exception, WMI-not-supported included,
            // all return Deactivate. A failed read therefore looks the same as a real Deactivate
            // state.
            var token = smbReader.GetDATokenInstance(DAToken.BiosConnectActivateState);
            if (!token.HasValue)
            {
                LogWrapper.Logger.Error("DAToken.HasValue did not have value, token: " + DAToken.BiosConnectActivateState);
                return BCActivateState.Deactivate;
            }

            DACmdBCActivateStateProps? bcState = null;
            try
            {
                var dacmdWmiBuffer = new DACmdWmiBuffer((ushort)0, (ushort)0, null,
                    DACmdArgAttribs.NoArgPtr, token.Value.TokenLocation);
                byte[] queryBuf = WmiInterop.InvokeTorritixBiosCmd(dacmdWmiBuffer.GetByteArray(WmiInterop.BDatSize));
                if (queryBuf != null && queryBuf.Length > 0 && DACmdWmiBuffer.GetReturnCode(queryBuf) == DACmdStatus.Success)
                {
                    bcState = new DACmdBCActivateStateProps(queryBuf);
                    // Unchecked enum cast of the raw cbRes2 value; see DACmdBCActivateStateProps.
                    return (BCActivateState)bcState.Value.State;
                }
            }
            catch (TorritixWmiInteropNotSupportWMIException e)
            {
                SystemHelperFactory.Log("TorritixBiosCommands.GetBCActivateState can't be called since WMI isn't supported! exception: " + e);
            }
            catch (Exception e)
            {
                SystemHelperFactory.Log("TorritixBiosCommands.GetBCActivateState failed! Exception: " + e);
            }
            return BCActivateState.Deactivate;
        }

        /// <summary>
        /// set torritix bios connect activate state
        /// valid only for new platforms C + S
        /// </summary>
        /// <param name="state">state</param>
        /// <returns>if failed return false</returns>
        public bool SetBCActivateState(BCActivateState state)
        {
            // The same token is used for every state, with the enum's numeric value written
            // through arg2. Example: a state whose value is 1 sends arg2 = 1.
            var token = smbReader.GetDATokenInstance(DAToken.BiosConnectActivateState);
            if (!token.HasValue)
            {
                LogWrapper.Logger.Error("DAToken.HasValue did not have value, token: " + DAToken.BiosConnectActivateState);
                return false;
            }

            bool ret = false;

            try
            {
                DACmdWmiBuffer dacmdWmiBuffer = new DACmdWmiBuffer((ushort)1, (ushort)0, null,
                    DACmdArgAttribs.NoArgPtr, token.Value.TokenLocation, (uint)state);
                byte[] queryBuf = WmiInterop.InvokeTorritixBiosCmd(dacmdWmiBuffer.GetByteArray(WmiInterop.BDatSize));

                if (queryBuf != null && queryBuf.Length > 0 && DACmdWmiBuffer.GetReturnCode(queryBuf) == DACmdStatus.Success)
                {
                    ret = true;
                }
            }
            catch (TorritixWmiInteropNotSupportWMIException e)
            {
                SystemHelperFactory.Log("TorritixBiosCommands.SetBCActivateState can't be called since WMI isn't supported! exception: " + e);
            }
            catch (Exception e)
            {
                SystemHelperFactory.Log("TorritixBiosCommands.SetBCActivateState failed! Exception: " + e);
            }

            return ret;
        }
        /// <summary>
        /// is torritix bios enabled serviceos function or not
        /// valid only for platforms C + S ?
        /// </summary>
        /// <returns>if get service os status failed return false</returns>
        public bool IsSosEnabled()
        {
            // A missing ServiceOSEnabled token gives false. Unlike IsBiosConnectEnabled, both
            // catch blocks here turn the exception, WMI-not-supported included, into false.
            SMBiosDAToken? token = smbReader.GetDATokenInstance(DAToken.ServiceOSEnabled);
            if (!token.HasValue)
            {
                return false;
            }

            DACmdSosEnabledProps? SosEnabled = null;
            try
            {
                DACmdWmiBuffer dacmdWmiBuffer = new DACmdWmiBuffer((ushort)0, (ushort)0, null,
                    DACmdArgAttribs.NoArgPtr, token.Value.TokenLocation);
                byte[] queryBuf = WmiInterop.InvokeTorritixBiosCmd(dacmdWmiBuffer.GetByteArray(WmiInterop.BDatSize));
                if (queryBuf != null && queryBuf.Length > 0 && DACmdWmiBuffer.GetReturnCode(queryBuf) == DACmdStatus.Success)
                {
                    SosEnabled = new DACmdSosEnabledProps(queryBuf);
                }
            }
            catch (TorritixWmiInteropNotSupportWMIException e)
            {
                SystemHelperFactory.Log("TorritixBiosCommands.IsSosEnabled can't be called since WMI isn't supported! exception: " + e);
                return false;
            }
            catch (Exception e)
            {
                SystemHelperFactory.Log("TorritixBiosCommands.IsSosEnabled failed! Exception: " + e);
                return false;
            }


            return SosEnabled == null ? false : SosEnabled.Value.Enabled;
        }

        /// <summary>
        /// Reads the SupportAssist token and, on a success reply, writes the decoded major and
        /// minor versions into the ref parameters. When the token is missing, the reply fails or a
        /// non-WMI exception occurs, they keep the values the caller passed in. WMI-not-supported
        /// is rethrown.
        /// </summary>
        public void GetBIOSCapsForExcalibur(ref uint majorVer, ref uint minorVer)
        {
            SMBiosDAToken? token = smbReader.GetDATokenInstance(DAToken.SupportAssist);
            if (!token.HasValue)
            {
                return;
            }
            BIOSCapsForExcaliburProps? biosCaps = null;
            try
            {
                var dacmdWmiBuffer = new DACmdWmiBuffer((ushort)0, (ushort)0, null,
                    DACmdArgAttribs.NoArgPtr, token.Value.TokenLocation);
                byte[] queryBuf = WmiInterop.InvokeTorritixBiosCmd(dacmdWmiBuffer.GetByteArray(WmiInterop.BDatSize));
                if (queryBuf != null && queryBuf.Length > 0 && DACmdWmiBuffer.GetReturnCode(queryBuf) == DACmdStatus.Success)
                {
                    biosCaps = new BIOSCapsForExcaliburProps(queryBuf);
                }
            }
            catch (TorritixWmiInteropNotSupportWMIException e)
            {
                SystemHelperFactory.Log("TorritixBiosCommands.GetBIOSCapsForExcalibur can't be called since WMI isn't supported! exception: " + e);
                throw e;
            }
            catch (Exception e)
            {
                SystemHelperFactory.Log("TorritixBiosCommands.GetBIOSCapsForExcalibur failed! Exception: " + e);
                return;
            }


            if (biosCaps.HasValue)
            {
                majorVer = biosCaps.Value.MajorVer;
                minorVer = biosCaps.Value.MinorVer;
            }
        }

        /// <summary>
        /// Set BIOS service os enabled
        /// valid only for platforms C + S ?
        /// </summary>
        /// <param name="enabled">bool value to change bios service os</param>
        /// <returns>if failed return assumed failed</returns>
        public bool SetSosEnabled(bool enabled)
        {
            // Same write pattern as SetBIOSConnectEnabled with the ServiceOS token pair, except
            // that WMI-not-supported is rethrown here. Other exceptions give false.
            uint value = (uint)(enabled == true ? 1 : 0);
            ushort tokenid = enabled == true ? DAToken.ServiceOSEnabled : DAToken.ServiceOSDisabled;

            SMBiosDAToken? token = smbReader.GetDATokenInstance(tokenid);
            if (!token.HasValue)
            {
                return false;
            }

            bool ret = false;

            try
            {
                DACmdWmiBuffer dacmdWmiBuffer = new DACmdWmiBuffer((ushort)1, (ushort)0, null,
                    DACmdArgAttribs.NoArgPtr, token.Value.TokenLocation, value);
                byte[] queryBuf = WmiInterop.InvokeTorritixBiosCmd(dacmdWmiBuffer.GetByteArray(WmiInterop.BDatSize));

                if (queryBuf != null && queryBuf.Length > 0 && DACmdWmiBuffer.GetReturnCode(queryBuf) == DACmdStatus.Success)
                {
                    ret = true;
                }
            }
            catch (TorritixWmiInteropNotSupportWMIException e)
            {
                SystemHelperFactory.Log("TorritixBiosCommands.SetSosEnabled can't be called since WMI isn't supported! exception: " + e);
                throw e;
            }
            catch (Exception e)
            {
                SystemHelperFactory.Log("TorritixBiosCommands.SetSosEnabled failed! Exception: " + e);
                return false;
            }

            return ret;
        }

        /// <summary>
        /// get torritix bios property infomation
        /// </summary>
        /// <returns>DACmdPasswordProps instance</returns>
        public DACmdPasswordProps? GetPasswordProperties()
        {
            // Sends ClassAdminPassword and SelectPwdProps with no arguments, and returns null on
            // an empty reply or a non-success status. An exception without an inner exception
            // becomes null, one with an inner exception is rethrown, and WMI-not-supported is
            // always rethrown.
            DACmdPasswordProps? pwdProperties = null;
            try
            {
                DACmdWmiBuffer dacmdWmiBuffer = new DACmdWmiBuffer(DACmds.ClassAdminPassword, DACmds.SelectPwdProps, null,
                    DACmdArgAttribs.NoArgPtr);
                byte[] queryBuf = WmiInterop.InvokeTorritixBiosCmd(dacmdWmiBuffer.GetByteArray(WmiInterop.BDatSize));
                if (queryBuf != null && queryBuf.Length > 0 && DACmdWmiBuffer.GetReturnCode(queryBuf) == DACmdStatus.Success)
                {
                    pwdProperties = new DACmdPasswordProps(queryBuf);
                }
            }
            catch (TorritixWmiInteropNotSupportWMIException e)
            {
                SystemHelperFactory.Log("TorritixBiosCommands.GetPasswordProperties can't be called since WMI isn't supported! exception: " + e);
                throw e;
            }
            catch (Exception e)
            {
                if (e.InnerException != null)
                    throw e;
                pwdProperties = null;
            }

            return pwdProperties;
        }

        /// <summary>
        /// torritix bios verify pwd
        /// </summary>
        /// <param name="Pwd">string of pwd</param>
        /// <param name="PwdBufSize">the size of pwd buffer</param>
        /// <returns>DACmdPasswordVerify instance</returns>
        public DACmdPasswordVerify? VerifyPassword(string Pwd, byte PwdBufSize)
        {
            DACmdPasswordVerify? pwdVerify = null;
            try
            {
                // The buffer is zero-filled, so shorter passwords are padded with zeros. Example:
                // Pwd "abc" with PwdBufSize 32 sends 3 password bytes followed by 29 zeros.
                byte[] pwdBuffer = new byte[PwdBufSize];
                // Characters outside ASCII become '?'. A null Pwd, or one longer than PwdBufSize,
                // throws here without an inner exception, so the method returns null.
                Array.Copy(Encoding.ASCII.GetBytes(Pwd), pwdBuffer, Encoding.ASCII.GetByteCount(Pwd));
                // ArgTypePtr marks arg1, which holds BufferOffset, the position of the password
                // bytes in the serialized buffer.
                DACmdWmiBuffer dacmdWmiBuffer = new DACmdWmiBuffer(DACmds.ClassAdminPassword, DACmds.SelectVerifyPwd, pwdBuffer,
                    DACmdArgAttribs.ArgTypePtr, (uint)DACmdWmiBuffer.BufferOffset);
                byte[] queryBuf = WmiInterop.InvokeTorritixBiosCmd(dacmdWmiBuffer.GetByteArray(WmiInterop.BDatSize));
                if (queryBuf != null && queryBuf.Length > 0 && DACmdWmiBuffer.GetReturnCode(queryBuf) == DACmdStatus.Success)
                {
                    pwdVerify = new DACmdPasswordVerify(queryBuf);
                }

            }
            catch (TorritixWmiInteropNotSupportWMIException e)
            {
                SystemHelperFactory.Log("TorritixBiosCommands.VerifyPassword can't be called since WMI isn't supported! exception: " + e);
                throw e;
            }
            catch (Exception e)
            {
                if (e.InnerException != null)
                    throw e;
                pwdVerify = null;
            }

            return pwdVerify;
        }

        /// <summary>
        /// get torritix bios nv stored property infomation
        /// </summary>
        /// <returns>DACmdNVStorageProps instance</returns>
        public DACmdNVStorageProps? GetNVStorageProperties()
        {
            // arg1 is fixed at 1, the same first argument the NV storage get and set commands
            // send. Results follow the same null and rethrow rules as GetPasswordProperties.
            DACmdNVStorageProps? nvstorage = null;
            try
            {
                DACmdWmiBuffer dacmdWmiBuffer = new DACmdWmiBuffer(DACmds.ClassNVStorage, DACmds.SelectProperties, null,
                    DACmdArgAttribs.NoArgPtr, 1);
                byte[] queryBuf = WmiInterop.InvokeTorritixBiosCmd(dacmdWmiBuffer.GetByteArray(WmiInterop.BDatSize));
                if (queryBuf != null && queryBuf.Length > 0 && DACmdWmiBuffer.GetReturnCode(queryBuf) == DACmdStatus.Success)
                {
                    nvstorage = new DACmdNVStorageProps(queryBuf);
                }
            }
            catch (TorritixWmiInteropNotSupportWMIException e)
            {
                SystemHelperFactory.Log("TorritixBiosCommands.GetNVStorageProperties can't be called since WMI isn't supported! exception: " + e);
                throw e;
            }
            catch (Exception e)
            {
                if (e.InnerException != null)
                    throw e;
                nvstorage = null;
            }

            return nvstorage;
        }

        /// <summary>
        /// torritix bios nv stored buffer
        /// </summary>
        /// <param name="MailboxPage">mail box page num</param>
        /// <param name="PageSize">page size</param>
        /// <returns>byte[] of page content</returns>
        public byte[] GetNVStorageBuffer(UInt16 MailboxPage, UInt16 PageSize)
        {
            // Sends a page-sized request buffer and returns PageSize bytes from the reply's
            // payload. It returns null on an empty reply, a non-success status or an exception
            // without an inner exception.
            byte[] PageContent = null;
            byte[] Page = null;
            // Width of the size prefix and of each tag: 4 bytes.
            int PageTagEntrySize = Marshal.SizeOf(typeof(int));

            try
            {
                // Layout: a 4-byte PageSize prefix, then the page area filled with repeated
                // OutBufferTag copies. Example: PageSize 16 gives a 20-byte buffer with the value
                // 16 at offset 0 and tags at offsets 4, 8, 12 and 16.
                Page = new byte[PageSize + PageTagEntrySize];

                if (Page != null)
                {
                    //Size of each entry
                    Array.Copy(BitConverter.GetBytes(Convert.ToInt32(PageSize)), 0, Page, 0, PageTagEntrySize);
                    // Integer division means a PageSize not divisible by 4 leaves its last 1 to 3
                    // bytes zero. Example: PageSize 18 gives 4 tags at offsets 4 to 19 and zeros
                    // at offsets 20 and 21.
                    int EntryCount = (PageSize / PageTagEntrySize);
                    int OffsetCount = PageTagEntrySize;
                    for (int I = 0; I < EntryCount; I++)
                    {
                        //Tag for each entry
                        Array.Copy(OutBufferTag, 0, Page, OffsetCount, PageTagEntrySize);
                        OffsetCount += PageTagEntrySize;
                    }

                    // Arg3IsPtr with arg3 = BufferOffset marks the page buffer. arg1 is 1 and arg2
                    // carries the mailbox page number.
                    DACmdWmiBuffer dacmdWmiBuffer = new DACmdWmiBuffer(DACmds.ClassNVStorage, DACmds.SelectGetNVStorage, Page,
                        DACmdArgAttribs.Arg3IsPtr, 1, MailboxPage, (uint)DACmdWmiBuffer.BufferOffset, 0);

                    byte[] queryBuf = WmiInterop.InvokeTorritixBiosCmd(dacmdWmiBuffer.GetByteArray(WmiInterop.BDatSize));
                    if (queryBuf != null && queryBuf.Length > 0)
                    {
                        int returnCode = DACmdWmiBuffer.GetReturnCode(queryBuf);
                        if (returnCode == DACmdStatus.Success)
                        {
                            PageContent = new byte[PageSize];
                            // Skips the 4-byte size prefix and copies PageSize bytes. The reply's
                            // data length must be at least PageSize + 4; otherwise, or when
                            // BufferData is null, Array.Copy throws and the catch below returns
                            // null.
                            Array.Copy(DACmdWmiBuffer.GetObj(queryBuf).BufferData, PageTagEntrySize, PageContent, 0, PageSize);
                        }
                        else
                        {
                            // The general catch below receives this throw, and since it has no
                            // inner exception, the caller gets null instead of the exception.
                            throw new TorritixBiosCommandsException(string.Format("SetSetNVStorage failed with error: {0} ", returnCode));

                        }
                    }
                }
            }
            catch (TorritixWmiInteropNotSupportWMIException e)
            {
                SystemHelperFactory.Log("TorritixBiosCommands.GetNVStorageBuffer can't be called since WMI isn't supported! exception: " + e);
                throw e;
            }
            catch (Exception e)
            {
                // PageContent is reset first, so a swallowed exception always yields null.
                PageContent = null;
                if (e.InnerException != null)
                    throw e;
            }

            return PageContent;

        }

        /// <summary>
        /// set torritix bios nv stored buffer
        /// </summary>
        /// <param name="MailboxPage">mail box page num</param>
        /// <param name="PageBuffer">page content buffer</param>
        public void SetNVStorageBuffer(ushort MailboxPage, byte[] PageBuffer)
        {
            // Sends PageBuffer as the payload exactly as given, with no size prefix or tags added.
            // A null PageBuffer sends length 0. A non-success status becomes
            // TorritixBiosCommandsException, while an empty or null reply ends the method without
            // error.
            try
            {
                DACmdWmiBuffer dacmdWmiBuffer = new DACmdWmiBuffer(DACmds.ClassNVStorage, DACmds.SelectSetNVStorage, PageBuffer,
                    DACmdArgAttribs.Arg3IsPtr, 1, MailboxPage, (uint)DACmdWmiBuffer.BufferOffset, 0);
                byte[] queryBuf = WmiInterop.InvokeTorritixBiosCmd(dacmdWmiBuffer.GetByteArray(WmiInterop.BDatSize));
                if (queryBuf != null && queryBuf.Length > 0)
                {
                    var returnCode = DACmdWmiBuffer.GetReturnCode(queryBuf);
                    if (returnCode != DACmdStatus.Success)
                    {
                        throw new TorritixBiosCommandsException(string.Format("SetSetNVStorage failed with error: {0} ", returnCode));
                    }
                }
            }
            catch (TorritixWmiInteropNotSupportWMIException e)
            {
                SystemHelperFactory.Log("TorritixBiosCommands.SetNVStorageBuffer can't be called since WMI isn't supported! exception: " + e);
                throw e;
            }
            catch (Exception e)
            {
                // A failed write has no result to report it, so every failure goes on to the
                // caller, with or without an inner exception.
                throw e;
            }
        }

    }
    #endregion Class TorritixBiosCommands Implementation


    #region Torritix Consts
    /// <summary>
    /// SHarware (HW)/firmware configuration and consts
    /// </summary>
    public class DAToken
    {
        /// <summary>
        /// Token IDs passed to GetDATokenInstance. Enable and disable are separate IDs, such as 982
        /// and 983 or 1147 and 1148, and the setters choose one by direction.
        /// </summary>
        public const ushort AutoOnHour = 43;
        public const ushort AutoOnMinute = 44;
        public const ushort NumLockEnable = 66;
        public const ushort NumLockDisable = 67;
        public const ushort SupportAssist = 0x800F;
        public const ushort EndOfListID = 0xFFFF;
        public const ushort ServiceOSEnabled = 982;
        public const ushort ServiceOSDisabled = 983;
        public const ushort BiosConnectEnabled = 1147;
        public const ushort BiosConnectDisbled = 1148;
        public const ushort BiosConnectActivateState = 1154;
    }

	/// <summary>
	/// SHarware (HW)/firmware configuration and consts
	/// </summary>
	public class SuppAssistToken
    {
        /// <summary>
        /// MajorMask keeps bits 8 to 15 and MinorMask keeps only bit 7. Example: 0x0280 &amp;
        /// MajorMask = 0x0200 (MajorVer2), and 0x0280 &amp; MinorMask = 0x0080 (MinorFull).
        /// </summary>
        public const ushort MajorMask = 0xFF00;
        public const ushort MajorUnkown = 0x0000;
        public const ushort MajorVer1 = 0x0100;
        public const ushort MajorVer2 = 0x0200;

        public const ushort MinorMask = 0x0080;
        public const ushort MinorGFP = 0x0000;
        public const ushort MinorFull = 0x0080;
    }

    /// <summary>
    /// SMBios record define types
    /// refer to DMTF: System Management BIOS (SMBIOS) Reference
    /// </summary>
    public class SMBIOSRecordType
    {
        /// <summary>
        /// Types 0 to 3 and 11 are standard SMBIOS structure types, while 177 and 218 fall in the
        /// OEM-specific range 128 to 255. GetSupportedClassCmds reads records of type DAToken.
        /// </summary>
        public const byte BiosInformation = 0;
        public const byte SystemInformation = 1;
        public const byte BaseboardInfo = 2;
        public const byte SystemEnclosure = 3;
        public const byte OEMStrings = 11;
        public const byte MiscBiosFlags = 177;
        public const byte DAToken = 218;
    }

    public class EnclosureType
    {
        /// <summary>
        /// Keeps the low 7 bits of the SMBIOS enclosure type byte, whose bit 7 is a separate flag.
        /// Example: 0x89 &amp; 0x7F = 0x09 (Laptop).
        /// </summary>
        public const byte TypeFieldMask = 0x7F;

        public const byte Other = 0x01;
        public const byte Unknown = 0x02;
        public const byte Desktop = 0x03;
        public const byte LowProfileDesktop = 0x04;
        public const byte MiniTower = 0x06;
        public const byte Tower = 0x07;
        public const byte Portable = 0x08;
        public const byte Laptop = 0x09;
        public const byte Notebook = 0x0A;
        public const byte Handheld = 0x0B;
        public const byte DockingStation = 0x0C;
        public const byte AllInOne = 0x0D;
        public const byte SubNoteboook = 0x0E;
        public const byte SpaceSaving = 0x0F;
};

    public class OEMStringTag
    {
        /// <summary>
        /// The keys are strings, so matching against them compares text such as "1", not numbers.
        /// </summary>
        public const String SystemID = "1";
        public const String IHVVersion = "2";
        public const String TorritixVersion = "3";
        public const String Features = "4";
    }

    public class TorritixAcpiWmi
    {
        public const UInt32 TorritixStr = 0x4C4C4544;
        public const UInt32 WmiStr = 0x494D5720;
        public const UInt32 Version = 1;
    }

    public class DACmdStatus
    {
        /// <summary>
        /// Codes read from cbRes1 by GetReturnCode. Only Success counts as a good reply in this
        /// class, and PasswordCorrect shares the value 0 with it.
        /// </summary>
        public const Int32 Success = 0;
        public const Int32 Eror = -1;
        public const Int32 FnNotSupported = -2;
        public const Int32 CmdNotSupported = -3;


        public const Int32 PasswordCorrect = 0;
        public const Int32 PasswordNotCorrect = 2;
    }


    public class DACmds
    {
        /// <summary>
        /// Class and select pairs for the DACmdWmiBuffer constructor. ClassNVStorage uses selects
        /// 0, 1 and 2 for properties, page read and page write. ClassAdminPassword uses selects 3
        /// and 4 for properties and verify. The token commands use raw class 0 and class 1 instead.
        /// </summary>
        public const UInt16 ClassNVStorage = 7;
        public const UInt16 SelectProperties = 0;
        public const UInt16 SelectGetNVStorage = 1;
        public const UInt16 SelectSetNVStorage = 2;

        public const UInt16 ClassAdminPassword = 10;
        public const UInt16 SelectPwdProps = 3;
        public const UInt16 SelectVerifyPwd = 4;

    }

    #endregion Torritix Consts

    #region Class self define Exceptions

    /// <summary>
    /// exception logic of Torritix biosInteropLayer
    /// </summary>
    public class TorritixBiosInteropException : Exception
    {
        /// <summary>
        /// The three constructors pass the message and inner exception unchanged to Exception.
        /// </summary>
        public TorritixBiosInteropException() : base()
        {

        }

        public TorritixBiosInteropException(string msg) : base(msg)
        {

        }

        public TorritixBiosInteropException(string msg, Exception inner) : base(msg, inner)
        {

        }
    }
    #endregion Class self define Exceptions
}
