/*
 * Lists the outcome codes one install step can report. SUCCESS is zero and each later member
 * counts up by one, which is what the trailing numbers show.
 */
namespace xmlhelper.Result
{
   public enum InstallResultCode
   {
      /// <summary>
      /// The result XML stores these codes by member name, such as "SUCCESS", and reads them back
      /// by name or number, so renaming a member makes existing result files unreadable.
      /// </summary>
      SUCCESS = 0x00000000,
      FAIL_USER_REJECT,                // 1
      FAIL_NO_ENOUGH_SPACE,            // 2
      FAIL_AUTHORITY_ERROR,          // 3
      FAIL_FILE_ACCESS_DENY,          // 4
      FAIL_LACK_DEPENDENCY,            // 5
      FAIL_LACK_FILE,                      // 6
      FAIL_INVALID_SIGNATURE,            // 7
      FAIL_CHECKSUM_ERROR,                // 8    
      FAIL_UNINSTALL_FAILED,          // 9    
      FAIL_WRONG_PARAMETER, //10    
      FAIL_SOS_PARTITION_MOUNT,       // 11
      FAIL_SOS_PARTITION_UNMOUNT,   // 12
      FAIL_WINRE_PARTITION_MOUNT,   // 13
      FAIL_WINRE_PARTITION_UNMOUNT, // 14
      FAIL_MOUNT_WIM,                   // 15
      FAIL_UNMOUNT_WIM,                   // 16
      FAIL_CREATE_PROCESS,           // 17
      RETRY_AFTER_30M,                    // 18
      RETRY_AFTER_60M,                    // 19
      RETRY_AFTER_120M,                    // 20
      FAIL_UNKNOWN,                      // 21
      WINDOWS_RECEIVED_CALL_TO_ABORT,    // 22
      REBOOT_NEEDED                      // 23
   };
}
