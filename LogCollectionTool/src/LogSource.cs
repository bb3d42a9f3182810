namespace LogCollectionTool
{
    /// <summary>
    /// A tool's log folder: SourceDirectory is relative to the main OS drive root, OutputDirectory
    /// to the collection's work folder.
    /// </summary>
    public class LogSource
    {
        public string Name { get; set; }
        public string SourceDirectory { get; set; }
        public string OutputDirectory { get; set; }
    }

    public static class LogCapturerSettingsConstants
    {
        public static readonly LogSource MAIN_OS_OSRI_TOOL_LOG = new LogSource { Name = "OSRI Tool", SourceDirectory = @"ProgramData\Torritix\OSRITool\logs", OutputDirectory = @"OSRIToolLog" };
        public static readonly LogSource MAIN_OS_DISM_TOOL_LOG = new LogSource { Name = "DISM", SourceDirectory = @"Windows\Logs\DISM", OutputDirectory = @"DismLog" };
        public static readonly LogSource MAIN_OS_RECOVERY_HELPER_LOG = new LogSource { Name = "Recovery Assistant", SourceDirectory = @"ProgramData\Torritix\RecoveryAssistant\logs", OutputDirectory = @"RecoveryAssistantLog" };
    }
}
