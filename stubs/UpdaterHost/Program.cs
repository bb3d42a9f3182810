// Stand-in for the updater host that loads the product's update plug-in (outside this product).
// It does the host's part and no more: load the plug-in assembly, create its internal plug-in
// type, call InitializeAsync, GetManifestInfoAsync, GetFileInfoAsync, UpdateAsync and CleanupAsync
// in order on one instance, download each requested item (URL -> local path, hash checked when
// given) and report each as succeeded or failed, printing what every call returned.
// Usage: UpdaterHost.exe <plugin dll> <download path> [plugin type name]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using Torritix.Asimov.Update;
using Torritix.Asimov.Update.Custom;

namespace UpdaterHost
{
    internal class PluginContext : IUpdatePluginContext
    {
        public PluginContext(string downloadPath)
        {
            DownloadPath = downloadPath;
        }

        public string DownloadPath { get; }

        public event EventHandler<StateChangedEventArgs> StateChanged;

        public void OnStateChanged(ResponseItemInfo item)
        {
            StateChanged?.Invoke(this, new StateChangedEventArgs(item));
        }
    }

    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine("Usage: UpdaterHost.exe <plugin dll> <download path> [plugin type name]");
                return 2;
            }
            string typeName = args.Length > 2 ? args[2] : "PrisaRix.DUPluginAdapter";
            Assembly assembly = Assembly.LoadFrom(Path.GetFullPath(args[0]));
            Type type = assembly.GetType(typeName, true);
            IUpdatePlugin plugin = (IUpdatePlugin)Activator.CreateInstance(type, true);
            PluginContext context = new PluginContext(args[1]);
            CancellationToken ct = CancellationToken.None;

            Console.WriteLine("DisplayName: " + plugin.DisplayName);
            bool initialized = plugin.InitializeAsync(context, ct).Result;
            Console.WriteLine("InitializeAsync: " + initialized);
            Console.WriteLine("UniqueID: " + plugin.UniqueID);
            int exitCode = 1;
            if (initialized)
            {
                RequestInfo manifests = plugin.GetManifestInfoAsync(null, ct).Result;
                Print("GetManifestInfoAsync", manifests);
                if (manifests != null)
                {
                    RequestInfo files = plugin.GetFileInfoAsync(Download(plugin, context, manifests), null, ct).Result;
                    Print("GetFileInfoAsync", files);
                    if (files != null)
                    {
                        UpdateInfo update = plugin.UpdateAsync(Download(plugin, context, files), null, ct).Result;
                        Console.WriteLine("UpdateAsync: " + (update == null ? "null" : "restart=" + update.RestartRequired));
                        foreach (UpdateItemInfo item in update?.Items ?? new List<UpdateItemInfo>())
                        {
                            Console.WriteLine("  {0} {1} {2} status={3} log={4}", item.Name, item.Version, item.State, item.Status, item.LogPath);
                        }
                    }
                }
                exitCode = 0;
            }
            plugin.CleanupAsync(ct).Wait();
            Console.WriteLine("CleanupAsync: done");
            (plugin as IDisposable)?.Dispose();
            return exitCode;
        }

        private static void Print(string call, RequestInfo request)
        {
            Console.WriteLine(call + ": " + (request == null ? "null" : request.RequestItemList.Count + " item(s)"));
            foreach (RequestItemInfo item in request?.RequestItemList ?? new List<RequestItemInfo>())
            {
                Console.WriteLine("  {0} -> {1}{2}", item.Uri, item.FilePathName,
                    item.Hash == null ? "" : " " + item.Hash.Algorithm.Name + "=" + BitConverter.ToString(item.Hash.Value).Replace("-", ""));
            }
        }

        private static ResponseInfo Download(IUpdatePlugin plugin, PluginContext context, RequestInfo request)
        {
            List<ResponseItemInfo> responses = new List<ResponseItemInfo>();
            int current = 0;
            foreach (RequestItemInfo item in request.RequestItemList)
            {
                (plugin as IProgress<RequestProgressInfo>)?.Report(new RequestProgressInfo(item, ++current, request.RequestItemList.Count));
                ResponseState state = ResponseState.Failed;
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(item.FilePathName));
                    using (WebClient client = new WebClient())
                    {
                        WebCredential credential = item.Credential ?? request.Credential;
                        if (credential != null)
                        {
                            client.Credentials = new NetworkCredential(credential.UserName, credential.Password);
                        }
                        client.DownloadFile(item.Uri, item.FilePathName);
                    }
                    state = HashMatches(item) ? ResponseState.Success : ResponseState.Failed;
                }
                catch (Exception ex)
                {
                    Console.WriteLine("  download failed: " + item.Uri + ": " + ex.Message);
                }
                Console.WriteLine("  {0}: {1}", state, item.FilePathName);
                ResponseItemInfo response = new ResponseItemInfo(item.UniqueID, item.FilePathName, state);
                context.OnStateChanged(response);
                responses.Add(response);
            }
            return new ResponseInfo(responses.AsReadOnly());
        }

        private static bool HashMatches(RequestItemInfo item)
        {
            if (item.Hash == null)
            {
                return true;
            }
            using (HashAlgorithm algorithm = HashAlgorithm.Create(item.Hash.Algorithm.Name))
            using (FileStream stream = File.OpenRead(item.FilePathName))
            {
                return algorithm.ComputeHash(stream).SequenceEqual(item.Hash.Value);
            }
        }
    }
}
