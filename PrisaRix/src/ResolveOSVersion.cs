/*
 * Checks whether the running OS version falls inside the range allowed by a signed backend
 * manifest, after optional overrides from an update requirement. The current version comes from
 * SystemInfo and the range strings from OsversionRange. Each bound is turned into a comparable
 * Version through the SystemBuildInfo instance before it is compared. The return value is the
 * match result, while the out flag separates setup failures (missing file, unloadable manifest, no
 * range and no override) from a system that is simply out of range.
 */
using System;
using utilities;
using System.Xml;
using xmlhelper;
using System.ServiceProcess;
using System.IO;
using LogWrapper;

namespace PrisaRix
{
    class ResolveOSVersion
    {
        /// <summary>
        /// The manifest range can be overridden by non-empty min or max values from the
        /// requirement. "any" or a null bound skips that side. A bound whose build version cannot
        /// be resolved fails the match.
        /// </summary>
        public static bool VerifyBackendOSRange(UpdateRequirement updateRequirment, string backendManifestFilePath, out bool parseError)
        {
            bool hasMatch = false;
            // parseError starts false, so an empty system version or a thrown exception both
            // return false with parseError still false, and a caller cannot tell them apart from
            // an out-of-range system.
            parseError = false;
            string systemVer = SystemInfo.GetOsVer();
            if (string.IsNullOrEmpty(systemVer))
            {
                Logger.Error("VerifyBackendOSRange() get system's version failed.");
                return false;
            }
            Logger.Debug("VerifyBackendOSRange() get current system's version:" + systemVer);

            try
            {
                // An unparsable OS version throws into the catch, which returns false without
                // setting parseError.
                Version currentSystemVer = new Version(systemVer);
                if (File.Exists(backendManifestFilePath))
                {
                    // A null node from the signed-manifest reader is handled below as a load
                    // failure, with parseError set.
                    XmlNode rootNode = UpdateChecker.GetSignedManifestContentNode(backendManifestFilePath);
                    if (rootNode != null)
                    {
                        string maxValueToApply, minValueToApply;
                        // A false result means the range tags were missing. It is ignored when
                        // either override is given.
                        hasMatch = OsversionRange.GetVersionRange(rootNode, out maxValueToApply, out minValueToApply);
                        if (updateRequirment != null)
                        {

                            // Each override replaces the manifest value and forces hasMatch to
                            // true. A requirement with only a max therefore proceeds even when the
                            // manifest had no range tags, and the min then stays as the manifest
                            // gave it, which may be null and is skipped.
                            if (!string.IsNullOrEmpty(updateRequirment.OSMaxVersion))
                            {
                                Logger.Debug("Required Max OS version is overrode, oldValue=" + (string.IsNullOrEmpty(maxValueToApply) ? "Empty" : maxValueToApply) + ", newValue=" + updateRequirment.OSMaxVersion);
                                maxValueToApply = updateRequirment.OSMaxVersion;
                                hasMatch = true;
                            }
                            if (!string.IsNullOrEmpty(updateRequirment.OSMinVersion))
                            {
                                Logger.Debug("Required Min OS version is overrode, oldValue=" + (string.IsNullOrEmpty(minValueToApply) ? "Empty" : minValueToApply) + ", newValue=" + updateRequirment.OSMinVersion);
                                minValueToApply = updateRequirment.OSMinVersion;
                                hasMatch = true;
                            }
                        }
                        
                        if (hasMatch)
                        {

                            SystemBuildInfo buildInfo = SystemBuildInfo.GetInstace();
                            Version buildVer;
                            // The system must not be newer than the max build. For example, a max
                            // resolving to 10.0.19045 against a current 10.0.22000 gives a
                            // negative CompareTo and no match, while an equal version passes.
                            if ((maxValueToApply != null) && !string.Equals(maxValueToApply,"any", StringComparison.OrdinalIgnoreCase))
                            {                            
                                Logger.Debug("maxValue " + maxValueToApply);
                                SystemBuildInfo.GetInstace();
                                buildVer = buildInfo.GetBuildVersion(maxValueToApply);
                                if (buildVer == null)
                                {
                                    hasMatch = false;
                                }
                                else if (buildVer.CompareTo(currentSystemVer) < 0)
                                {
                                    hasMatch = false;
                                }
                            }
                            // The min check runs only if the max check left hasMatch true. The
                            // system must be at least the min build, so a current version equal to
                            // the min passes.
                            if ( hasMatch && (minValueToApply != null) && !string.Equals(minValueToApply,"any", StringComparison.OrdinalIgnoreCase) )
                            {
                                Logger.Debug("minValue " + minValueToApply);
                                buildVer = buildInfo.GetBuildVersion(minValueToApply);
                                if (buildVer == null)
                                {
                                    hasMatch = false;
                                }
                                else if (currentSystemVer.CompareTo(buildVer) < 0)
                                {
                                    hasMatch = false;
                                }
                            }
                        }
                        else
                        {
                            //OSMaxVer or OSMinVer tag if missing in manifest config file
                            parseError = true;
                            hasMatch = false;
                        }
                    }
                    else
                    {
                        Logger.Error("backendManifestFilePath load failed! " + backendManifestFilePath);
                        
                        parseError = true;
                        hasMatch = false;
                    }
                }
                else
                {
                    // A missing file is logged as fatal and counts as a parse error, like an
                    // unloadable manifest.
                    Logger.Fatal("backendManifestFilePath not exist! " + backendManifestFilePath);

                    parseError = true;
                    hasMatch = false;
                }
            }
            catch (Exception ex)
            {
                Logger.Error("VerifyBackendOSRange() error: " + ex);
                hasMatch = false;
            }

            return hasMatch;
        }
    }
}
