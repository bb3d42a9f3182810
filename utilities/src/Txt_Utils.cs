using System;
using System.IO;
using LogWrapper;

namespace utilities
{
    /// <summary>
    /// Line-based text files the plug-in leaves for the agent service to report (one value per line).
    /// </summary>
    public class Txt_Utils
    {
        public static bool DeleteTxt(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
                return true;
            }
            catch (Exception e)
            {
                Logger.Error("Txt_Utils.DeleteTxt " + path + ": " + e);
                return false;
            }
        }

        /// <summary>
        /// Appends the text as one line, creating the file and its folder when needed.
        /// </summary>
        public static bool WriteToTxt(string path, string text)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.AppendAllText(path, text + Environment.NewLine);
                return true;
            }
            catch (Exception e)
            {
                Logger.Error("Txt_Utils.WriteToTxt " + path + ": " + e);
                return false;
            }
        }
    }
}
