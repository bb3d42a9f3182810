/*
 * Names the partition kinds, numbered upward from 1, so MainOS is 7.
 */
namespace xmlhelper
{
   public enum PartitionType
   {
      TorritixSupport = 1,
      ESP,
      Windows,
      SOSWIM,
      WINREWIM,
      Unknown,
      MainOS
   }
}
