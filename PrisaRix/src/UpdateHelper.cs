/*
 * Static helpers the adapter uses to turn plugin download data into host requests and credentials,
 * and to detect an older installed version that blocks initialization.
 */
using System.Collections.Generic;
using Torritix.Asimov.Update.Custom;
using System.Linq;
using utilities;
using LogWrapper;
using Microsoft.Win32;
using System;
using TorritixExcaliburShare;
using System.Net;
using xmlhelper;

namespace PrisaRix
{
    public class UpdateHelper
    {
        private const string BradburyDUVersion = "3.0.0";
        /// <summary>
        /// One RequestItemInfo per resource with no hash or metadata; returns null for a null or
        /// empty list. Each resourceLocation must be an absolute URI or the Uri constructor throws
        /// to the caller.
        /// </summary>
        public static RequestInfo ExtractRequestInfo(DownloadInfo info)
        {
            if (info == null || info.listResources == null || info.listResources.Count() == 0)
                return null;
            List<RequestItemInfo> reqItemInfos = new List<RequestItemInfo>();
            foreach (var res in info.listResources)
            {
                RequestItemInfo itemInfo = new RequestItemInfo(new Uri(res.resourceLocation),
                    res.absolutePath,
                    ConvertToWebCredential(info.credentials), null, null);
                reqItemInfos.Add(itemInfo);
            }

            return new RequestInfo(reqItemInfos.AsReadOnly(),
                ConvertToWebCredential(info.credentials));
        }

        /// <summary>
        /// Returns null unless both user name and password are non-empty.
        /// </summary>
        public static WebCredential ConvertToWebCredential(NetworkCredential netCredential)
        {
            WebCredential webCredential = null;
            if (!string.IsNullOrEmpty(netCredential?.UserName)
                && !string.IsNullOrEmpty(netCredential?.Password))
            {
                webCredential = new WebCredential(netCredential.UserName, netCredential.Password);
            }
            return webCredential;
        }
        /// <summary>
        /// True only when the 32-bit registry view lists the product and its version is below
        /// 3.0.0: "2.5.1" counts as legacy, "3.0.0" or "3.1" does not. An installed entry with an
        /// empty version, or a version that fails to parse, keeps the result true.
        /// </summary>
        public static bool HasLegacyPrisaRixInstalled()
        {
            string strVersion = null;
            bool hasDU = ProgramInfo.IsAppInstalled(Utils.IsAlienware() ? "Alienware" : "PrisaRix", out strVersion, RegistryView.Registry32);
		    if(!string.IsNullOrEmpty(strVersion) && hasDU)
            {
                try
                {
                    var version3_0_0 =   new Version(BradburyDUVersion);
                    var installedVersion = new Version(strVersion);
                    if( version3_0_0.CompareTo(installedVersion) <= 0)
                        hasDU = false;
                }
                catch(Exception ex){
                    Logger.Error("HasLegacyPrisaRixInstalled() Error: " + ex);
                }
            }
            return hasDU;
        }
    }
}
