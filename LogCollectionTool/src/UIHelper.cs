using System.Threading;
using System.Windows.Forms;

namespace LogCollectionTool
{
    public static class UIHelper
    {
        /// <summary>
        /// Mirrors the form for right-to-left UI cultures (Arabic, Hebrew, ...) and lays it out
        /// left-to-right for all others.
        /// </summary>
        public static void setupFormDirectionBasedOnCurrentCultureInfomation(Form form)
        {
            bool isRightToLeft = Thread.CurrentThread.CurrentUICulture.TextInfo.IsRightToLeft;
            form.RightToLeft = isRightToLeft ? RightToLeft.Yes : RightToLeft.No;
            form.RightToLeftLayout = isRightToLeft;
        }
    }
}
