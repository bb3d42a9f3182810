/*
 * Holds one installer's outcome as a record that cannot change after construction: the result
 * code, the restart flag, the program it concerns, and an optional log path, failure reason and
 * warning.
 */
using utilities;

namespace xmlhelper.Result
{
   public class InstallResultInfo
   {
      public InstallResultCode ResultCode { get; private set; } 
      public bool              ShouldRestartSystem { get; private set; }
      public ProgramInfo       ProgInfo { get; private set; }
      public string            LogFullPath { get; private set; }
      public string            Fail_reason { get; private set; }
      public string            Warning_message { get; private set; }

      /// <summary>
      /// Optional strings left null are written by GeneralInstallResultWrapper.Build as empty
      /// elements, so Parse returns them as empty strings rather than null.
      /// </summary>
      public InstallResultInfo(
         InstallResultCode resultCode,
         bool shouldRestartSystem,
         ProgramInfo progInfo, 
         string logFullPath = null,
         string fail_reason = null,
         string warning_message = null)
      {
         ResultCode = resultCode;
         ShouldRestartSystem = shouldRestartSystem;
         ProgInfo = progInfo;
         LogFullPath = logFullPath;
         Fail_reason = fail_reason;
         Warning_message = warning_message;
      }
   }
}
