/*
 * Byte counts for binary size units, each 1024 times the previous one.
 */
namespace OSRIUtils
{
    public struct SizeValueConst
    {
        public const long ONE_KB = 1024;
        public const long ONE_MB = 1024 * 1024;
        public const long ONE_GB = 1024 * 1024 * 1024;
        /// <summary>
        /// The L suffixes keep this product in long, since it would overflow int arithmetic.
        /// </summary>
        public const long ONE_TB = 1024L * 1024L * 1024L * 1024L;
    };
}
