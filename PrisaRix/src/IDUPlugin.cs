/*
 * Declares the data shapes and the contract for an update plugin: setup with a download folder,
 * check steps that take and return DownloadInfo lists, installation that returns one InstallResult
 * per app plus a restart flag, error reporting, server URL access, list refresh and cleanup.
 * DownloadInfo holds an application name, the resources to fetch with their target paths and
 * signatures, optional credentials and free-form options, and it renders itself as text for
 * logging.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;

namespace PrisaRix
{
    public class InstallResult
    {
        public string status;
        public string appName;
        public string version;
        public string logPath;
    }

    public class UpdateResult
    {
        public bool shouldRestartSystem;
        public List<InstallResult> installResults;
    }

    public class ResourceInfo
    {
        public string resourceLocation;
        public string absolutePath;
        public string signature;
    }

    public class DownloadInfo
    {
        public string applicationName;
        public List<ResourceInfo> listResources;
        public NetworkCredential credentials;
        public Dictionary<string, string> options;

        /// <summary>
        /// Options starts empty so callers can add entries without a null check, while
        /// listResources and credentials stay null until assigned.
        /// </summary>
        public DownloadInfo()
        {
            options = new Dictionary<string, string>();
        }

        /// <summary>
        /// Builds a single diagnostic string in which a null or empty name and a null resource list
        /// print as "null". For example, name "A", one resource and no options gives
        /// "DownloadInfo:{AppName:A} {listResources: count:1 \n{loc, path, sig}} {options:null}".
        /// </summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder("DownloadInfo:");
            if (!string.IsNullOrEmpty(applicationName))
            {
                sb.Append("{AppName:").Append(applicationName).Append("}");
            }
            else
            {
                sb.Append("{AppName:null}");
            }

            sb.Append(" {listResources:");
            if (listResources == null)
            {
                sb.Append("null}");
            }
            else
            {
                sb.Append(" count:" + listResources.Count + " ");
                foreach (ResourceInfo resource in listResources)
                {
                    sb.Append("\n{").Append(resource.resourceLocation).Append(", ").Append(resource.absolutePath).Append(", ").Append(resource.signature).Append("}");
                }
                sb.Append("}");
            }

            sb.Append(" {options:");
            // An empty options dictionary prints "null", exactly like a missing one.
            if (options == null || options.Count < 1)
            {
                sb.Append("null}");
            }
            else
            {
                sb.Append(" count:" + options.Count + " ");
                foreach (KeyValuePair<string, string> option in options)
                {
                    // A null option value is written as the text "null", while null resource
                    // fields above append nothing.
                    sb.Append("\n{").Append(option.Key).Append(":").Append(option.Value == null ? "null" : option.Value.ToString()).Append(" }");
                }
                sb.Append("}");
            }
            return sb.ToString();
        }
    }

    public class LaunchConfig
    {
        public string config;
    }

    /// <summary>
    /// Each member has an explicit value from 0 to 4, so callers that store or compare the numbers
    /// keep stable meanings.
    /// </summary>
    public enum DUPluginError
    {
        ERR_SIGNATURE_MISMATCH = 0,
        ERR_NETWORK_DOWN = 1,
        ERR_AUTHENTICATION_FAILURE = 2,
        ERR_DOWNLOADS = 3,
        ERR_UNKNOWN = 4,
    }

    public interface IDUPlugin
    {
        bool Initialize(string downloadDir);
        DownloadInfo PreUpdateCheck();
        DownloadInfo DoUpdateCheck(DownloadInfo manifestsSuccessful, DownloadInfo manifestsFailed);
        UpdateResult InitiateUpdate(DownloadInfo packages, LaunchConfig cfg);
        void OnError(DUPluginError error, DownloadInfo packages);
        void SetDownloadServerURL(string url);
        string GetDownloadServerURL();
        DownloadInfo RefreshDownloadList(DownloadInfo packages);
        void Cleanup();
    }
}
