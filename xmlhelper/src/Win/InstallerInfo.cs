/*
 * Describes one installer run: the installer file, inherited from FullFileInfo, together with its
 * program, command arguments, priority, estimated seconds and installer flag. The defaults are
 * priority -1 and 60 seconds. Properties cannot change after construction. The copy constructor
 * copies each field along with the base part, so the ProgramInfo reference is shared.
 */
using System.Text;
using utilities;

namespace xmlhelper.Win
{
   public class InstallerInfo : FullFileInfo
   {
      public const int DEFAULT_Priority = -1;
      public const int DEFAULT_EstimatedSeconds = 60;
      public ProgramInfo Program { get; private set; }
      public string Arguments { get; private set; }
      public int Priority { get; private set; }
      public int EstimatedSeconds { get; private set; }
      public bool IsWinInstaller { get; private set; }

      public InstallerInfo(InstallerInfo src)
         : base(src)
      {
         Program = src.Program;
         Arguments = src.Arguments;
         Priority = src.Priority;
         EstimatedSeconds = src.EstimatedSeconds;
         IsWinInstaller = src.IsWinInstaller;
      }

      public InstallerInfo(ProgramInfo program, FullFileInfo installerFile, string arguments, int estimatedSeconds = DEFAULT_EstimatedSeconds, int priority = DEFAULT_Priority, bool isInstaller = false)
         : base(installerFile)
      {
         Program = program;
         Arguments = arguments;
         Priority = priority;
         EstimatedSeconds = estimatedSeconds;
         IsWinInstaller = isInstaller;
      }

      /// <summary>
      /// Suits List.Sort as a Comparison and orders by ascending priority. For priorities 5 and -1
      /// it returns 6, so the entry with -1 sorts first.
      /// </summary>
      static public int priorityComparison(InstallerInfo x, InstallerInfo y)
      {
         return (x.Priority - y.Priority);
      }

      /// <summary>
      /// Lists each property, then the base file description, for logging.
      /// </summary>
      public override string ToString()
      {
         StringBuilder sb = new StringBuilder();
         sb.Append("Program:").Append(Program)
            .Append(", Arguments:").Append(Arguments)
            .Append(", Priority:").Append(Priority)
            .Append(", EstimatedSeconds:").Append(EstimatedSeconds)
            .Append(", IsWinInstaller:").Append(IsWinInstaller)
            .Append(", FileInfo:").Append(base.ToString());
         return sb.ToString();
      }
   }
}
