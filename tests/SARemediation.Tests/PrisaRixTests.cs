/*
 * Exercises the PrisaRix update plug-in end to end and checks the parsers its update check depends
 * on. DUPlugin, its non-public host adapter, the manifest, locale and override readers, and the
 * partition file-list resolver are all covered. xUnit makes a new instance for each test. The
 * constructor gives that test its own temp folder and sets the OS version values in HKLM. Dispose
 * deletes the folder and the plug-in's settings key, and deletes the OS key only when this
 * instance created it. Manifests are written through XmlHelperCertFixture.WriteSigned. Private
 * adapter methods are reached by reflection through Call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Threading;
using System.Xml;
using Microsoft.Win32;
using PrisaRix;
using Torritix.Asimov.Update;
using Torritix.Asimov.Update.Custom;
using TorritixExcaliburShare;
using utilities;
using xmlhelper;
using Xunit;

// The plug-in's settings (UpdaterUtils' key), the OS version key, the trusted test signer, the
// MainMailBox singleton and the product's log folder are shared between test classes, so the
// tests of this assembly run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SARemediation.Tests
{
    public class PrisaRixTests : IClassFixture<XmlHelperCertFixture>, IDisposable
    {
        /// <summary>
        /// The update checks read the machine's release from here. VerifyBackendOSRange gives a
        /// different answer after SetOsVersion changes the build.
        /// </summary>
        const string OsKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";
        /// <summary>
        /// The XML signature namespace. The overrides root is placed in it, while its buildbranch
        /// and silentupdate children reset to the empty namespace.
        /// </summary>
        const string Ns = "http://www.w3.org/2000/09/xmldsig#";
        readonly string _dir = Path.Combine(Path.GetTempPath(), "PrisaRixTests_" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Field initializers run before the constructor body, so this records whether the key
        /// existed before SetOsVersion creates it. Dispose uses it to leave a pre-existing key in
        /// place.
        /// </summary>
        readonly bool _osKeyCreated = Registry.LocalMachine.OpenSubKey(OsKey) == null;

        public PrisaRixTests()
        {
            Directory.CreateDirectory(_dir);
            // Every test starts from build 19045. A test that needs another build calls
            // SetOsVersion again.
            SetOsVersion("19045");
        }

        public void Dispose()
        {
            Directory.Delete(_dir, true);
            // With throwOnMissingSubKey false, a test that never created the plug-in's key does
            // not throw here.
            Registry.LocalMachine.DeleteSubKeyTree(UpdaterUtils.UpdaterRegKey, false);
            if (_osKeyCreated)
            {
                Registry.LocalMachine.DeleteSubKeyTree(OsKey, false);
            }
        }

        static void SetOsVersion(string build)
        {
            // CreateSubKey opens the key if it exists or creates it. The build is a string value,
            // and the other three values are DWORDs.
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(OsKey))
            {
                key.SetValue("CurrentMajorVersionNumber", 10, RegistryValueKind.DWord);
                key.SetValue("CurrentMinorVersionNumber", 0, RegistryValueKind.DWord);
                key.SetValue("CurrentBuildNumber", build);
                key.SetValue("UBR", 1, RegistryValueKind.DWord);
            }
        }

        /// <summary>
        /// The download folder for this test, in which the plug-in's manifest names are resolved
        /// and the deployment configuration is read back.
        /// </summary>
        string BaseDir { get { return Utils.UnifyFileFullName(_dir + "\\SARemediation\\DownloadFiles\\"); } }

        static ResourceInfo Res(string path, string url = "http://127.0.0.1/x", string md5 = null)
        {
            // signature holds the MD5 as hex text. Without one, the adapter builds a request item
            // with no hash.
            return new ResourceInfo { absolutePath = path, resourceLocation = url, signature = md5 };
        }

        static object Call(object target, string method, params object[] args)
        {
            // Invokes a private instance method by name. Invoke copies out-parameter results back
            // into args, which the response test relies on.
            return target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(target, args);
        }

        static string Locales(string list) { return "<supported_locales>" + list + "</supported_locales>"; }

        /// <summary>
        /// {0} takes the locale list. The third file node's target path climbs out of the data
        /// folder.
        /// </summary>
        const string SosManifest = @"<sos><app_version>2.0.0.0</app_version><date>20240131_0930</date>{0}
  <RequiredOSVersion maxosversion='any' minosversion='1809'/>
  <filenode partition='TorritixSupport'><target_path>\apps\a.bin</target_path><md5>aa</md5><url>a.bin</url></filenode>
  <filenode partition='MainOS'><target_path>bin\tool.dll</target_path><md5>bb</md5><url>tool.dll</url></filenode>
  <filenode partition='MainOS'><target_path>../../evil.dll</target_path><md5>cc</md5><url>evil.dll</url></filenode></sos>";

        /// <summary>
        /// {0} takes the locale list. The installer names the program identity, the msi, its
        /// arguments and one package.
        /// </summary>
        const string WinManifest = @"<windows>{0}<installer><program><DisplayName>PrisaRixTests Agent</DisplayName><DisplayVersion>9.0</DisplayVersion><Publisher>Torritix Inc.</Publisher></program>
  <filenode><target_path>agent.msi</target_path><md5>dd</md5><url>agent.msi</url></filenode><arguments>/qn</arguments>
  <package_list><filenode><target_path>agent.cab</target_path><md5>ee</md5><url>agent.cab</url></filenode></package_list></installer></windows>";

        // ---- the jobs ----

        [Fact]
        public void Host_InitializeAsync_UnsupportedBios_PluginAsksForNothing()
        {
            Type adapterType = typeof(DUPlugin).Assembly.GetType("PrisaRix.DUPluginAdapter");
            // The adapter type is not public, so it is created with nonPublic set to true.
            IUpdatePlugin plugin = (IUpdatePlugin)Activator.CreateInstance(adapterType, true);
            // On this machine the plug-in reports unsupported. It then has an empty ID and returns
            // null for the manifest and file requests.
            Assert.False(plugin.InitializeAsync(new Context(_dir), CancellationToken.None).Result);
            Assert.Equal(Guid.Empty, plugin.UniqueID);
            Assert.Null(plugin.GetManifestInfoAsync(null, CancellationToken.None).Result);
            Assert.Null(plugin.GetFileInfoAsync(new ResponseInfo(new List<ResponseItemInfo>()), null, CancellationToken.None).Result);
            // The plug-in log records why initialization failed.
            string log = File.ReadAllText(Path.Combine(MainOSContents.MainOSLogDir, "plugin\\plugin.log"));
            Assert.Contains("DUPlugin Initialize() isSupported:False", log);

            // Unsupported also means the manifest step asks for nothing.
            DUPlugin direct = new DUPlugin();
            Assert.False(direct.Initialize(_dir));
            Assert.Null(direct.PreUpdateCheck());

            // Once the host disposes the plug-in, the repeating telemetry launch stops.
            var telemetry = (System.Timers.Timer)typeof(DUPlugin).GetField("_telemetryTimer", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
            direct.Dispose();
            // Dispose also ends the process-wide WIM health checker; a host disposes its plug-in
            // once, but the next tests' plug-ins run in this process and need a fresh one.
            typeof(WimHealthHelper).GetField("instance", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, null);
            Assert.False(telemetry.Enabled);
        }

        /// <summary>
        /// A minimal host context. The empty event accessors ignore any subscription to
        /// StateChanged.
        /// </summary>
        class Context : IUpdatePluginContext
        {
            public Context(string path) { DownloadPath = path; }
            public string DownloadPath { get; }
            public event EventHandler<StateChangedEventArgs> StateChanged { add { } remove { } }
        }

        [Fact]
        public void UpdateCheck_SignedManifests_BuildDeployConfigAndDownloadList_ThenUpdateReportsDeployerFailure()
        {
            DUPlugin plugin = new DUPlugin();
            // Initialize's result is ignored; the update check below runs either way.
            plugin.Initialize(_dir);
            string sos = Backend.ManifestConfig.GetLocalManifestName(Backend.ManifestType.SOS, BaseDir);
            string win = Backend.ManifestConfig.GetLocalManifestName(Backend.ManifestType.Windows, BaseDir);
            // One manifest lists "all" locales and the other "*", so neither filters anything out.
            XmlHelperCertFixture.WriteSigned(sos, string.Format(SosManifest, Locales("<locale>all</locale>")));
            XmlHelperCertFixture.WriteSigned(win, string.Format(WinManifest, Locales("<locale>*</locale>")));
            DownloadInfo manifests = new DownloadInfo { listResources = new List<ResourceInfo> { Res(sos), Res(win) } };

            // The second DownloadInfo starts empty and the check returns the files it wants
            // fetched.
            DownloadInfo files = plugin.DoUpdateCheck(manifests, new DownloadInfo { listResources = new List<ResourceInfo>() });

            // No support partition here (WMI), so only the Windows installer with its package and the
            // valid main-OS file are asked for; the path that leaves the data folder is dropped.
            Assert.Equal(new[] { "agent.cab", "agent.msi", "tool.dll" }, files.listResources.Select(r => Path.GetFileName(Utils.UnifyFileFullName(r.absolutePath))).OrderBy(n => n));
            // Each manifest gives a bare file name as its url, and each returned location must be
            // a complete HTTP URL.
            Assert.All(files.listResources, r => Assert.True(Utils.IsCompleteHttpURL(r.resourceLocation)));
            Assert.Equal("2.0.0.0", files.options["sos.release.version"]);
            Assert.Equal("False", files.options["plugin.host.issilent"]);
            DUPluginParameters deploy = new DUPluginParameters(BaseDir);
            // Parse fills deploy by ref from the configuration the update check wrote under
            // BaseDir.
            Assert.True(Deployment.Parse(ref deploy));
            Assert.Equal("PrisaRixTests Agent", deploy.WindowsInstallers.Single().Program.DisplayName);
            Assert.True(deploy.Copies.Single().IsMainOSUpdate());

            // The update runs Deployer.exe from the install folder, utilities.dll's; the runner
            // shadow-copies each assembly to a folder of its own (xunit.runner.json), so it isn't
            // there and the result says the process could not be created, reported as failed.
            files.listResources.ForEach(r => { Utils.CreateFileDirectory(r.absolutePath); File.WriteAllText(r.absolutePath, "x"); });
            UpdateResult result = plugin.InitiateUpdate(files, null);
            Assert.Equal("FAIL_CREATE_PROCESS", result.installResults.Single().status);
            object adapter = Activator.CreateInstance(typeof(DUPlugin).Assembly.GetType("PrisaRix.DUPluginAdapter"), true);
            // The adapter maps this status to UpdateState.Failed for the host.
            Assert.Equal(UpdateState.Failed, (UpdateState)Call(adapter, "ConvertInstallResult", result.installResults.Single().status));
        }

        [Fact]
        public void UpdateCheck_SosManifestOnly_ThenUpdateInUserSessionFails_CheckRunsAgain()
        {
            DUPlugin plugin = new DUPlugin();
            plugin.Initialize(_dir);
            string sos = Backend.ManifestConfig.GetLocalManifestName(Backend.ManifestType.SOS, BaseDir);
            XmlHelperCertFixture.WriteSigned(sos, string.Format(SosManifest, Locales("<locale>all</locale>")));
            DownloadInfo manifests = new DownloadInfo { listResources = new List<ResourceInfo> { Res(sos) } };

            // Without the Windows manifest only the SOS manifest's files are asked for.
            DownloadInfo files = plugin.DoUpdateCheck(manifests, new DownloadInfo { listResources = new List<ResourceInfo>() });
            // Only tool.dll remains. a.bin is for the support partition, and evil.dll's path
            // leaves the data folder.
            Assert.Equal(new[] { "tool.dll" }, files.listResources.Select(r => Path.GetFileName(Utils.UnifyFileFullName(r.absolutePath))));

            // A support-partition copy (listed where the partition is present) needs the deployer in
            // the user's session, which can't be created here; the next check still runs.
            var copies = new List<SOSCopyItem> { new SOSCopyItem(@"sos\a.bin", "TorritixSupport", @"\apps\a.bin", "", false) };
            // Writes a deployment configuration whose only entry is this support-partition copy,
            // which replaces the one from the check.
            Assert.True(Deployment.Build(BaseDir, "sos", "soswim", "winre", null, copies, null, null));
            files.listResources.ForEach(r => { Utils.CreateFileDirectory(r.absolutePath); File.WriteAllText(r.absolutePath, "x"); });
            Assert.Equal("FAIL_CREATE_PROCESS", plugin.InitiateUpdate(files, null).installResults.Single().status);
            // A failed update does not stop the next check from returning a result.
            Assert.NotNull(plugin.DoUpdateCheck(manifests, new DownloadInfo { listResources = new List<ResourceInfo>() }));
        }

        [Fact]
        public void Adapter_ConvertsRequestsResponsesAndResults()
        {
            // The credential is passed on to the manifest request unchanged.
            var credential = new System.Net.NetworkCredential("user", "pw");
            DownloadInfo info = new DownloadInfo
            {
                applicationName = "App",
                credentials = credential,
                listResources = new List<ResourceInfo> { Res(@"C:\d\A.bin", "http://127.0.0.1/a.bin", "00ff10"), Res(@"C:\d\b.bin", "http://127.0.0.1/b.bin") }
            };
            info.options["sos.release.version"] = "1.2.3.4";

            // Each resource becomes a request item, in list order, with its location as the URI.
            RequestInfo manifestRequest = UpdateHelper.ExtractRequestInfo(info);
            Assert.Equal(new[] { "http://127.0.0.1/a.bin", "http://127.0.0.1/b.bin" }, manifestRequest.RequestItemList.Select(i => i.Uri.ToString()));
            Assert.Equal("user", manifestRequest.Credential.UserName);
            // An empty resource list gives no request at all, and a credential with an empty
            // password gives no web credential.
            Assert.Null(UpdateHelper.ExtractRequestInfo(new DownloadInfo { listResources = new List<ResourceInfo>() }));
            Assert.Null(UpdateHelper.ConvertToWebCredential(new System.Net.NetworkCredential("user", "")));

            object adapter = Activator.CreateInstance(typeof(DUPlugin).Assembly.GetType("PrisaRix.DUPluginAdapter"), true);
            // The method name is spelled as the adapter declares it. The adapter also keeps this
            // request, which the later calls depend on.
            RequestInfo fileRequest = (RequestInfo)Call(adapter, "CreatReqinfoFromDowloadInfo", info);
            RequestItemInfo first = fileRequest.RequestItemList[0];
            Assert.Equal("MD5", first.Hash.Algorithm.Name);
            // The signature text "00ff10" is read as hex, two characters to a byte, giving the
            // bytes 0x00, 0xFF and 0x10 with MD5 as the algorithm.
            Assert.Equal(new byte[] { 0x00, 0xff, 0x10 }, first.Hash.Value);
            Assert.Null(fileRequest.RequestItemList[1].Hash);

            // Responses match the stored request by path ignoring case; unknown paths are dropped.
            var response = new ResponseInfo(new List<ResponseItemInfo> {
                new ResponseItemInfo(Guid.NewGuid(), @"c:\D\a.BIN", ResponseState.Success),
                new ResponseItemInfo(Guid.NewGuid(), @"C:\d\b.bin", ResponseState.Failed),
                new ResponseItemInfo(Guid.NewGuid(), @"C:\d\other.bin", ResponseState.Success) });
            // args[1] and args[2] are the out parameters. After Invoke they hold the successful
            // and the failed downloads.
            object[] args = { response, null, null };
            Assert.True((bool)Call(adapter, "CreateDownloadInfoFromRsp", args));
            // The success keeps the stored request's spelling "A.bin", not the response's.
            // other.bin was never requested and appears in neither list.
            Assert.Equal(@"C:\d\A.bin", ((DownloadInfo)args[1]).listResources.Single().absolutePath);
            Assert.Equal(@"C:\d\b.bin", ((DownloadInfo)args[2]).listResources.Single().absolutePath);

            UpdateResult deployed = new UpdateResult
            {
                shouldRestartSystem = true,
                installResults = new List<InstallResult> {
                    new InstallResult { appName = "SOS", status = "SUCCESS", version = "2.0" },
                    new InstallResult { appName = "WinRE", status = "Cancel", version = "bad" },
                    new InstallResult { appName = "Agent", status = "FAIL_LACK_FILE", version = null } }
            };
            // Each install result becomes one item, and the restart flag carries over.
            UpdateInfo update = (UpdateInfo)Call(adapter, "ExtractUpdateInfo", deployed);
            Assert.True(update.RestartRequired);
            Assert.Equal(new[] { "UpdateSuccessful", "UpdateCanceled", "Failed" }, update.Items.Select(i => i.State.ToString()));
            Assert.Equal(new[] { "2.0", "1.2.3.4", "1.2.3.4" }, update.Items.Select(i => i.Version.ToString()));
            // No install results give no UpdateInfo.
            Assert.Null(Call(adapter, "ExtractUpdateInfo", new UpdateResult { installResults = new List<InstallResult>() }));
        }

        // ---- the rules the update check rests on ----

        [Fact]
        public void UpdateRequirement_OverrideFile_GroupChoiceExclusionBuildsAndSilentWindow()
        {
            string file = Path.Combine(_dir, MainOSContents.PropertyOverrides);
            // Both groups apply to any BIOS. The second carries isexcluded, a "*" minimum plug-in
            // version and a minimum OS of 1809.
            XmlHelperCertFixture.WriteSigned(file, "<overrides xmlns='" + Ns + "'>" +
                "<group><platforms><biosid>any</biosid></platforms><property key='requiredosversion.maxversion'>RS1</property></group>" +
                "<group><platforms><biosid>any</biosid></platforms><property key='isexcluded' isexcluded=''>True</property>" +
                "<property key='requireddupversion.minversion'>*</property><property key='requiredosversion.minversion'>1809</property></group>" +
                "<buildbranch xmlns=''><buildname>PrisaRixTestBuild</buildname><buildversion>10.0.30000</buildversion></buildbranch>" +
                "<silentupdate.if.agentminversion xmlns=''>1.0</silentupdate.if.agentminversion></overrides>");

            UpdateRequirement req = UpdateRequirement.GetInstanceFromFile(file);

            // A later "any" group wins over the first only because it carries an isexcluded property.
            Assert.True(req.IsExcluded);
            // A "*" minimum becomes version 0.0.0.0.
            Assert.Equal(new Version(0, 0, 0, 0), req.DUPMinVersion);
            Assert.Equal("1809", req.OSMinVersion);
            // The first group's maximum is not merged in, so there is no upper OS bound.
            Assert.Null(req.OSMaxVersion);
            // The build branch is looked up by name regardless of case.
            Assert.Equal(new Version(10, 0, 30000), SystemBuildInfo.GetInstace().GetBuildVersion("prisarixtestbuild"));
            Assert.Equal(new Version(1, 0), req.SilentAgentMinVersion);

            File.WriteAllText(file, File.ReadAllText(file).Replace("1809", "1903"));
            // After the file text is changed without signing it again, no requirement is returned.
            Assert.Null(UpdateRequirement.GetInstanceFromFile(file));
        }

        [Fact]
        public void VerifyBackendOSRange_AnyBoundAndOverrides()
        {
            string file = Path.Combine(_dir, "m.xml");
            bool parseError;
            // The minimum is written in lower case, as in "21h2".
            XmlHelperCertFixture.WriteSigned(file, "<sos><RequiredOSVersion maxosversion='any' minosversion='21h2'/></sos>");
            // OsversionRange upper-cases "any"; it still means no bound.
            Assert.True(ResolveOSVersion.VerifyBackendOSRange(null, file, out parseError));
            // The machine's own release (with an update revision) is within a range that ends there.
            XmlHelperCertFixture.WriteSigned(file, "<sos><RequiredOSVersion maxosversion='22h2' minosversion='21h2'/></sos>");
            Assert.True(ResolveOSVersion.VerifyBackendOSRange(null, file, out parseError));
            SetOsVersion("19043");
            // Build 19043 is the 21H1 release, below the 21H2 minimum. The range check fails, but
            // not as a parse error.
            Assert.False(ResolveOSVersion.VerifyBackendOSRange(null, file, out parseError));
            Assert.False(parseError);

            XmlHelperCertFixture.WriteSigned(file, "<sos><RequiredOSVersion maxosversion='1903'/></sos>");
            // Build 19043 is past a 1903 maximum, so the check fails.
            Assert.False(ResolveOSVersion.VerifyBackendOSRange(null, file, out parseError));
            File.WriteAllText(file, File.ReadAllText(file).Replace("1903", "2004"));
            Assert.False(ResolveOSVersion.VerifyBackendOSRange(null, file, out parseError));
            // Once the text is changed without signing again, the check fails and reports a parse
            // error.
            Assert.True(parseError);
        }

        [Fact]
        public void SupportedLocales_ListAllAndMissing()
        {
            string file = Path.Combine(_dir, "m.xml");
            SupportedLangFilter filter = null;
            XmlHelperCertFixture.WriteSigned(file, "<windows>" + Locales("<locale>xx-qq</locale>") + "</windows>");
            // filter is replaced through ref with one built from the file's list.
            Assert.True(SupportedLocalesParser.ParseBackendLocaleList(file, ref filter));
            // IsSupportAllLocale is static, so it reflects the last parsed file: false for a plain
            // list, true after "ALL".
            Assert.False(SupportedLocalesParser.IsSupportAllLocale);
            Assert.True(filter.Qualify("xx-qq"));
            Assert.False(filter.Qualify("yy-zz"));

            XmlHelperCertFixture.WriteSigned(file, "<windows>" + Locales("<locale>ALL</locale>") + "</windows>");
            Assert.True(SupportedLocalesParser.ParseBackendLocaleList(file, ref filter));
            Assert.True(SupportedLocalesParser.IsSupportAllLocale);

            XmlHelperCertFixture.WriteSigned(file, "<windows/>");
            // A manifest with no supported_locales element fails to parse.
            Assert.False(SupportedLocalesParser.ParseBackendLocaleList(file, ref filter));
        }

        [Fact]
        public void PartitionFileLists_LocalScanDeleteNodesAndRegistryChanges()
        {
            // A scan writes the layout the local manifest parser reads back.
            string root = Path.Combine(_dir, "part");
            Directory.CreateDirectory(Path.Combine(root, "apps"));
            File.WriteAllText(Path.Combine(root, "apps", "keep.bin"), "keep");
            File.WriteAllText(Path.Combine(root, "old.bin"), "old");
            string local = Path.Combine(_dir, "local.xml");
            // The scan writes every file under root, with its MD5, into local.xml.
            Assert.True(sosinstaller.WriteLocalManifest(root, local));
            XmlDocument doc = new XmlDocument();
            doc.Load(local);
            List<LocalFileInfo> localFiles;
            Local.ManifestConfig.GetManifestConfig(PartitionType.TorritixSupport).ParseAllSubFiles(doc.DocumentElement, out localFiles);
            // The MD5 recorded for old.bin equals the one computed from the file.
            Assert.Equal(Utils.GenerateMD5FromFile(Path.Combine(root, "old.bin")), localFiles.Single(f => f.TargetPath.EndsWith("old.bin")).MD5);

            string file = Path.Combine(_dir, "sos.xml");
            string sep = Path.DirectorySeparatorChar.ToString();
            // Target paths are rooted with this platform's separator, as the scan writes them.
            XmlHelperCertFixture.WriteSigned(file, string.Format(("<sos><filenode partition='TorritixSupport'><target_path>/apps/keep.bin</target_path><md5>{0}</md5><url>keep.bin</url></filenode>" +
                "<filenode partition='TorritixSupport'><target_path>/apps/new.bin</target_path><md5>ff</md5><url>new.bin</url></filenode>" +
                "<filenode partition='ESP' ifos='1507'><target_path>/efi/x.efi</target_path><md5>ff</md5><url>x.efi</url></filenode>" +
                "<deletenode partition='TorritixSupport' shouldmirror='true'><target_path>/</target_path></deletenode>" +
                "<deletenode partition='TorritixSupport' shouldmirror='true'><target_path>/apps</target_path></deletenode>" +
                "<deletenode partition='TorritixSupport'><target_path>/gone</target_path></deletenode>" +
                "<deletenode partition='TorritixSupport' container='/sources/sos.wim'><target_path>/w</target_path></deletenode>" +
                "<registryChange partition='TorritixSupport' container='/sources/sos.wim'><target hive='LocalMachine' path='SOFTWARE\\X'>" +
                "<action name='add'><object><type>value</type><name>V</name><kind>String</kind><value>1</value></object></action></target></registryChange></sos>")
                .Replace("<target_path>/", "<target_path>" + sep), Utils.GenerateMD5FromFile(Path.Combine(root, "apps", "keep.bin"))));

            // One list per partition type receives the backend files, delete nodes and registry
            // changes from the manifest.
            var lists = PartitionFileListManage.createFullPartitionList();
            Version minDup;
            Assert.True(ResolveFileList.ParseBackendFullFiles(file, lists, out minDup));
            var dsp = lists.Single(l => l.Type == PartitionType.TorritixSupport);
            // Adding the scanned files lets the resolver compare backend entries against what is
            // on the partition.
            dsp.FullLocalFiles.AddRange(localFiles);
            Assert.True(ResolveFileList.ResolveUpdatedAndObsoleteFiles(lists));

            // Only the changed file is fetched; the ESP file is for another OS build.
            Assert.Equal(sep + "apps" + sep + "new.bin", dsp.UpdatedFiles.Single().FileInfo.TargetPath);
            Assert.Empty(lists.Single(l => l.Type == PartitionType.ESP).FullBackendFiles);
            // The root mirror still has old.bin to remove; "\apps" has nothing left that isn't
            // shipped; "\gone" matches no local file; the container delete belongs to the SOS WIM.
            Assert.Equal(new[] { sep }, dsp.DelNodesList.Select(d => d.TargetPath));
            var wim = lists.Single(l => l.Type == PartitionType.SOSWIM);
            Assert.Equal(sep + "w", wim.DelNodesList.Single().TargetPath);
            // The registry change goes to the SOS WIM list because of its container attribute.
            Assert.Equal("V", wim.RegChangesList.Single().TargetInfos.Single().ActionInfos.Single().ObjInfos.Single().Name);
        }
    }
}
