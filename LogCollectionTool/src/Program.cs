using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using LogCollectionTool.Resx;
using TorritixExcaliburShare;
using utilities;

namespace LogCollectionTool
{
    static class Program
    {
        /// <summary>
        /// Roboto when installed; otherwise the family Windows Forms falls back to for an absent font.
        /// </summary>
        public static readonly FontFamily RobotoFontFamily = new Font("Roboto", 12.0f).FontFamily;

        /// <summary>
        /// The locales the tool ships resources for (Resx\Resource.resx is English).
        /// </summary>
        public static readonly List<string> LocaleList = new List<string> { "en-US" };

        public static bool IsReleaseBuild()
        {
            return Utils.IsReleaseBuild();
        }

        [STAThread]
        static void Main()
        {
            LogWrapper.Logger.Init(Path.Combine(MainOSContents.ExcaliburDataFolder, "log", "LogCollectionTool.log"), null, !IsReleaseBuild());
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Resource.Culture = Thread.CurrentThread.CurrentUICulture;
            Application.Run(new LogExportForm());
        }
    }
}
