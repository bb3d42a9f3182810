/*
 * Holds the relative path of the helper tool MSI package.
 */
using utilities;

namespace OSRIUtils
{
    public struct HelperInstallerConsts
    {
        public const string HELPER_INSTALLER_USB_PATH = @"apps\bin\osri\HelperTool.msi";
    }
}
