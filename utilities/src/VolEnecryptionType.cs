/*
 * Names five encryption kinds a volume can be classed under, with none first.
 */
namespace utilities
{
    public enum VolEnecryptionType
    {
        ENC_NONE,
        ENC_BITLOCKER,
        ENC_HW,
        ENC_DDPE,
        ENC_OTHER
    }
}
