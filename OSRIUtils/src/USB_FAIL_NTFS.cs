/*
 * Result codes naming which disk step failed; No_Error is first, so it is the default zero value.
 */
namespace OSRIUtils
{
    public enum USB_FAIL_NTFS
    {
        No_Error,
        No_UnallocatedSize,
        Create_Partition_Fail,
        Format_Volume_Fail,
        Shrink_Partition_Fail,
        Size_Not_Supported,
        Others
    }
}
