/*
 * Writes an object to a file as XML with XmlSerializer, creating the folders it needs and
 * reporting failure as a logged false instead of an exception.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using LogWrapper;

namespace utilities
{
    public class ManifestUtil
    {
        /// <summary>
        /// Writes obj as XML (XmlSerializer). An existing file is replaced only when overwrite is true.
        /// </summary>
        public static bool Serialize<T>(T obj, string path, bool overwrite)
        {
            try
            {
                // A refused overwrite returns false without logging and leaves the file untouched.
                if (File.Exists(path) && !overwrite)
                {
                    return false;
                }
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                // FileMode.Create truncates an existing file, so a shorter document leaves no
                // bytes of the old one behind.
                using (FileStream stream = new FileStream(path, FileMode.Create, FileAccess.Write))
                {
                    new XmlSerializer(typeof(T)).Serialize(stream, obj);
                }
                return true;
            }
            catch (Exception e)
            {
                Logger.Error("ManifestUtil.Serialize " + path + ": " + e);
                return false;
            }
        }
    }
}
