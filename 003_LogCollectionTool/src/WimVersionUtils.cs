using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace LogCollectionTool
{
    /// <summary>
    /// Records the image information (name, version, build, languages) of a WIM file as DISM reports it.
    /// </summary>
    public class WimVersionUtils
    {
        /// <summary>
        /// Appends "dism /Get-WimInfo /Index:1" output for wimPath to outFile. Throws when the WIM is
        /// missing or DISM cannot be started.
        /// </summary>
        public void Collectwimversion(string outFile, string wimPath)
        {
            if (!File.Exists(wimPath))
            {
                throw new FileNotFoundException("WIM file not found", wimPath);
            }
            ProcessStartInfo info = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "dism.exe"),
                "/English /Get-WimInfo /WimFile:\"" + wimPath + "\" /Index:1");
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            info.CreateNoWindow = true;
            using (Process p = Process.Start(info))
            {
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                File.AppendAllText(outFile, "WimFile:" + wimPath + "\r\nExitCode:" + p.ExitCode + "\r\n" + output, Encoding.UTF8);
            }
        }
    }
}
