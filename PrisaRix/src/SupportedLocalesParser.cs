/*
 * Reads the supported-locale list from a signed backend manifest into a filter the caller passes
 * by reference. It walks the Backend.Manifests configs in order, takes the first whose root tag is
 * found exactly once, and hands the parsing to LocaleInfoWrapper.Parse. That call also sets the
 * public static IsSupportAllLocale flag. An empty path, a missing file, an unreadable root or an
 * exception is logged and returns false.
 */
using System;
using utilities;
using System.Xml;
using xmlhelper;
using static xmlhelper.Common;
using System.IO;
using LogWrapper;

namespace PrisaRix
{
    class SupportedLocalesParser
    {
        /// <summary>
        /// Shared static state, so calls on different threads overwrite each other's value. After a
        /// call that fails before parsing it reads false.
        /// </summary>
        public static bool IsSupportAllLocale = false;

        /// <summary>
        /// Uses the first manifest config whose root tag occurs exactly once and stops there.
        /// Success needs exactly one supported-locale node under that root.
        /// </summary>
        public static bool ParseBackendLocaleList(string backendManifestFilePath, ref SupportedLangFilter langFilter)
        {
            bool isSuccessful = false;
            // The static flag is reset on every call, so it always reflects only the most recent
            // parse.
            IsSupportAllLocale = false;
            if(!string.IsNullOrEmpty(backendManifestFilePath))
            {
                try
                {
                    if (false == new FileInfo(backendManifestFilePath).Exists)
                    {
                        Logger.Fatal("backendManifestFilePath not exist! " + backendManifestFilePath);
                        isSuccessful = false;
                    }
                    else
                    {
                        XmlNode rootNode = UpdateChecker.GetSignedManifestContentNode(backendManifestFilePath);
                        if (rootNode == null)
                        {
                            Logger.Error("ResolveLocale get root node failed");
                            isSuccessful = false;
                        }
                        else
                        {
                            // If no config's root tag occurs exactly once, the loop ends without
                            // parsing and the method returns false.
                            foreach (var manifestConfig in Backend.Manifests)
                            {
                                XmlNodeList nodeListRoot = Utils.SelectNodes(rootNode, manifestConfig.XmlRootNodeTag);
                                if ((nodeListRoot != null) && (1 == nodeListRoot.Count))
                                {
                                    // With zero or several supported-locale nodes under the root,
                                    // no parse runs and isSuccessful stays false for this config.
                                    XmlNodeList supportedLocaleNodeList = Utils.SelectNodes(nodeListRoot[0], LocaleInfoWrapper.NodeTag_supported_locale);
                                    if ((supportedLocaleNodeList != null) && (1 == supportedLocaleNodeList.Count))
                                    {
                                        Logger.Info("Found node for windows manifest.");
                                        // Both langFilter and IsSupportAllLocale are passed by
                                        // ref, so Parse writes straight into the caller's filter
                                        // and the static flag.
                                        isSuccessful = LocaleInfoWrapper.Parse(nodeListRoot[0], LocaleInfoWrapper.NodeTag_supported_locale, ref langFilter, ref IsSupportAllLocale);
                                    }
                                    // Breaks after the first matching root even when parsing
                                    // failed, so later configs are never tried.
                                    Logger.FatalIf(!isSuccessful, "ParseBackendLocaleList failed!");
                                    break;
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.Fatal("ParseFiles exception:" + ex);
                    isSuccessful = false;
                }
            }
            else
            {
                Logger.Fatal("backendManifestFilePath in empty!");
                isSuccessful = false;
            }

            Logger.Info("ParseBackendLocaleList isSuccessful:" + isSuccessful.ToString());
            return isSuccessful;
        }
    }
}
