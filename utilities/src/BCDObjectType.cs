namespace utilities
{
    /// <summary>
    /// BCD object types (BcdStore.EnumerateObjects Type values).
    /// </summary>
    public enum BCDObjectType : uint
    {
        BOOTMGR = 0x10100002,
        BCDAPPLICATION_OSLOADER = 0x10200003
    }
}
