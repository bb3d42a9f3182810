using System;
using System.Runtime.InteropServices;

namespace SystemHelper
{
    /// <summary>
    /// The DA command block passed to the BIOS: class and select pick the command, four
    /// arguments go in, four result slots come back (slot 1 is the DACmdStatus).
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct DACmdBuffer
    {
        public ushort cbClass;
        public ushort cbSelect;
        public uint cbArg1;
        public uint cbArg2;
        public uint cbArg3;
        public uint cbArg4;
        public int cbRes1;
        public uint cbRes2;
        public uint cbRes3;
        public uint cbRes4;
    }

    /// <summary>
    /// Which argument holds an offset into the data sent with the command: ArgTypePtr marks
    /// argument 1, Arg3IsPtr argument 3.
    /// </summary>
    public enum DACmdArgAttribs : uint
    {
        NoArgPtr = 0,
        ArgTypePtr = 1,
        Arg3IsPtr = 4
    }

    public enum PwdInstallFlag : byte
    {
        NotInstalled = 0,
        Installed = 1
    }

    [Flags]
    public enum PwdCharacteristics : byte
    {
        None = 0
    }

    /// <summary>
    /// Mailbox.DiagDriverBridge.BCActivateState casts to and from these values one to one.
    /// </summary>
    public enum BCActivateState
    {
        Deactivate = 0,
        Launchpad = 1,
        Full = 2
    }
}
