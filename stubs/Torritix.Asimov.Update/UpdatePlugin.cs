// Stand-in for the updater host's plug-in SDK (Torritix.Asimov.Update), which is not part of this
// product and is not available here. Only the members the plug-in (PrisaRix/src/DUPluginAdapter.cs) and the
// host stand-in (stubs/UpdaterHost) use, written from those callers.
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Torritix.Asimov.Update.Custom;

namespace Torritix.Asimov.Update
{
    /// <summary>What the host calls on a plug-in, in this order on one instance.</summary>
    public interface IUpdatePlugin
    {
        string DisplayName { get; }
        Guid UniqueID { get; }
        Task<bool> InitializeAsync(IUpdatePluginContext host, CancellationToken cancellationToken);
        Task<RequestInfo> GetManifestInfoAsync(IProgress<RequestProgressInfo> progress, CancellationToken cancellationToken);
        Task<RequestInfo> GetFileInfoAsync(ResponseInfo manifestInfo, IProgress<RequestProgressInfo> progress, CancellationToken cancellationToken);
        Task<UpdateInfo> UpdateAsync(ResponseInfo fileInfo, IProgress<UpdateProgressInfo> progress, CancellationToken cancellationToken);
        Task CleanupAsync(CancellationToken cancellationToken);
    }

    /// <summary>The host as the plug-in sees it: where downloads go, and a state event per downloaded item.</summary>
    public interface IUpdatePluginContext
    {
        string DownloadPath { get; }
        event EventHandler<StateChangedEventArgs> StateChanged;
    }

    public class StateChangedEventArgs : EventArgs
    {
        public StateChangedEventArgs(ResponseItemInfo responseItemInfo)
        {
            ResponseItemInfo = responseItemInfo;
        }

        public ResponseItemInfo ResponseItemInfo { get; }
    }

    public enum ResponseState
    {
        Success,
        Failed
    }

    /// <summary>The outcome of one requested download.</summary>
    public class ResponseItemInfo
    {
        public ResponseItemInfo(Guid uniqueID, string filePathName, ResponseState state)
        {
            UniqueID = uniqueID;
            FilePathName = filePathName;
            State = state;
        }

        public Guid UniqueID { get; }
        public string FilePathName { get; }
        public ResponseState State { get; }
    }

    public class ResponseInfo
    {
        public ResponseInfo(IReadOnlyList<ResponseItemInfo> responseItemList)
        {
            ResponseItemList = responseItemList;
        }

        public IReadOnlyList<ResponseItemInfo> ResponseItemList { get; }
    }

    public class RequestProgressInfo
    {
        public RequestProgressInfo(RequestItemInfo requestItemInfo, int current, int total)
        {
            RequestItemInfo = requestItemInfo;
            Current = current;
            Total = total;
        }

        public RequestItemInfo RequestItemInfo { get; }
        public int Current { get; }
        public int Total { get; }
    }

    public class UpdateProgressInfo
    {
    }

    public enum UpdateState
    {
        UpdateSuccessful,
        UpdateCanceled,
        Failed
    }

    /// <summary>The result of one installed program.</summary>
    public class UpdateItemInfo
    {
        public UpdateItemInfo(Guid pluginID, UpdateState state, string name, Version version, string status, string logPath)
        {
            State = state;
            Name = name;
            Version = version;
            Status = status;
            LogPath = logPath;
        }

        public UpdateState State { get; }
        public string Name { get; }
        public Version Version { get; }
        public string Status { get; }
        public string LogPath { get; }
    }

    public class UpdateInfo
    {
        public UpdateInfo(bool restartRequired, IReadOnlyList<UpdateItemInfo> items)
        {
            RestartRequired = restartRequired;
            Items = items;
        }

        public bool RestartRequired { get; }
        public IReadOnlyList<UpdateItemInfo> Items { get; }
    }

    public enum ComponentType
    {
        Application
    }

    public enum Category
    {
        Application
    }

    public enum Criticality
    {
        Recommended
    }

    /// <summary>Describes the component a file request belongs to.</summary>
    public class ComponentRequestMetadata
    {
        public ComponentRequestMetadata(string releaseId, DateTime releaseDate, Version version, string name, long size,
            ComponentType type, Category category, Criticality criticality, string description, string url)
        {
        }
    }

    /// <summary>The digest a downloaded file must have.</summary>
    public class Hash
    {
        public Hash(HashAlgorithmName algorithm, byte[] value)
        {
            Algorithm = algorithm;
            Value = value;
        }

        public HashAlgorithmName Algorithm { get; }
        public byte[] Value { get; }
    }
}

namespace Torritix.Asimov.Update.Custom
{
    public class WebCredential
    {
        public WebCredential(string userName, string password)
        {
            UserName = userName;
            Password = password;
        }

        public string UserName { get; }
        public string Password { get; }
    }

    /// <summary>One file to download: from Uri to FilePathName.</summary>
    public class RequestItemInfo
    {
        public RequestItemInfo(Uri uri, string filePathName, WebCredential credential, Hash hash, ComponentRequestMetadata metadata)
        {
            UniqueID = Guid.NewGuid();
            Uri = uri;
            FilePathName = filePathName;
            Credential = credential;
            Hash = hash;
            Metadata = metadata;
        }

        public Guid UniqueID { get; }
        public Uri Uri { get; }
        public string FilePathName { get; }
        public WebCredential Credential { get; }
        public Hash Hash { get; }
        public ComponentRequestMetadata Metadata { get; }
    }

    public class RequestInfo
    {
        public RequestInfo(IReadOnlyList<RequestItemInfo> requestItemList, WebCredential credential)
        {
            RequestItemList = requestItemList;
            Credential = credential;
        }

        public IReadOnlyList<RequestItemInfo> RequestItemList { get; }
        public WebCredential Credential { get; }
    }
}
