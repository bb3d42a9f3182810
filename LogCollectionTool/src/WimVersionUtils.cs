using System.IO;
using System.Text;
using utilities;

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
            File.AppendAllText(outFile, Utils.RunSystemTool("dism.exe", "/English /Get-WimInfo /WimFile:\"" + wimPath + "\" /Index:1"), Encoding.UTF8);
        }
    }
}
