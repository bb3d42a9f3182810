using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;
using System.Xml.Linq;
using Microsoft.Win32;
using utilities;
using xmlhelper;
using xmlhelper.Result;
using Xunit;

namespace SARemediation.Tests
{
    /// <summary>Trusts the test signing certificates for the tests' run and removes them after.</summary>
    public class XmlHelperCertFixture : IDisposable
    {
        public static readonly string DataDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TestData");
        /// <summary>
        /// Both certificates become trusted roots. Manifests from other-signer are still rejected,
        /// so a trusted chain alone isn't enough.
        /// </summary>
        readonly X509Certificate2[] _trusted = { Load("torritix-signer.pfx"), Load("other-signer.pfx") };

        public static X509Certificate2 Load(string pfx)
        {
            return new X509Certificate2(Path.Combine(DataDir, pfx), "test", X509KeyStorageFlags.Exportable);
        }

        /// <summary>
        /// Through IClassFixture this runs once per test class, and Dispose removes the same
        /// certificates, so none stays trusted after the run.
        /// </summary>
        public XmlHelperCertFixture() { WithRoot(s => s.AddRange(new X509Certificate2Collection(_trusted))); }

        public void Dispose() { WithRoot(s => s.RemoveRange(new X509Certificate2Collection(_trusted))); }

        /// <summary>Writes content as the product's signed manifest (enveloping signature over Object "WindowsManifest").</summary>
        public static void WriteSigned(string path, string contentXml, string pfx = "torritix-signer.pfx")
        {
            X509Certificate2 cert = Load(pfx);
            XmlDocument content = new XmlDocument();
            content.LoadXml(contentXml);
            // The signed document is empty. The content travels inside the Object, which makes the
            // signature enveloping.
            SignedXml signed = new SignedXml(new XmlDocument()) { SigningKey = cert.PrivateKey };
            signed.AddObject(new DataObject { Id = "WindowsManifest", Data = content.ChildNodes });
            // The URI must match the Object Id above, or ComputeSignature can't resolve the
            // reference.
            signed.AddReference(new Reference("#WindowsManifest") { DigestMethod = "http://www.w3.org/2001/04/xmlenc#sha256" });
            signed.SignedInfo.SignatureMethod = "http://www.w3.org/2001/04/xmldsig-more#rsa-sha256";
            signed.SignedInfo.CanonicalizationMethod = SignedXml.XmlDsigExcC14NTransformUrl;
            signed.KeyInfo = new KeyInfo();
            // The certificate is embedded in KeyInfo, so the verifier can check the signer from
            // the file alone.
            signed.KeyInfo.AddClause(new KeyInfoX509Data(cert));
            signed.ComputeSignature();
            // The path is unified first because callers pass backslash paths.
            Directory.CreateDirectory(Path.GetDirectoryName(Utils.UnifyFileFullName(path)));
            File.WriteAllText(path, signed.GetXml().OuterXml);
        }

        static void WithRoot(Action<X509Store> act)
        {
            X509Store store = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);
            act(store);
            store.Close();
        }
    }

    public class XmlHelperTests : IClassFixture<XmlHelperCertFixture>, IDisposable
    {
        readonly string _dir = Path.Combine(Path.GetTempPath(), "XmlHelperTests_" + Guid.NewGuid().ToString("N"));

        public XmlHelperTests() { Directory.CreateDirectory(_dir); }

        public void Dispose()
        {
            Directory.Delete(_dir, true);
            // The manifest-config and post-install tests write values under this key, and the key
            // is removed after every test.
            Registry.LocalMachine.DeleteSubKeyTree(UpdaterUtils.UpdaterRegKey, false);
        }

        string P(params string[] parts) { return Path.Combine(new[] { _dir }.Concat(parts).ToArray()); }

        /// <summary>
        /// A container of /sources/sos.wim moves a filenode to SOSWIM. MinVersion '*' reads back as
        /// 0.0.0.0.
        /// </summary>
        const string SosManifest = @"<sos><app_version>1.2.3.4</app_version><date>20240131_0930</date><ReqiredDUPVer MinVersion='*'/>
  <filenode partition='TorritixSupport'><target_path>a.bin</target_path><md5>AA</md5><url>sos/a.bin</url></filenode>
  <filenode partition='TorritixSupport' container='/sources/sos.wim'><target_path>w.sys</target_path><md5>BB</md5><url>sos/w.sys</url></filenode>
  <filenode partition='ESP'><target_path>efi.bin</target_path><md5>CC</md5><url>sos/efi.bin</url></filenode>
  <deletenode partition='TorritixSupport' type='regkey' shouldmirror='true'><target_path>HKEY_LOCAL_MACHINE\SOFTWARE\X\Y</target_path><newdata>1</newdata></deletenode>
  <registryChange partition='TorritixSupport' container='/sources/sos.wim'><target hive='LocalMachine' path='SOFTWARE\X'>
    <action name='add'><object><type>value</type><name>V</name><kind>String</kind><value>1</value></object></action></target></registryChange></sos>";

        /// <summary>
        /// When parsed, the installer file comes before the package list files.
        /// </summary>
        const string WinManifest = @"<windows><installer><program><DisplayName>XmlHelperTests Tool</DisplayName><DisplayVersion>1.0</DisplayVersion><Publisher>Torritix</Publisher></program>
  <filenode><target_path>tool.exe</target_path><md5>DD</md5><url>windows/tool.exe</url></filenode><arguments>/s</arguments><priority>2</priority>
  <package_list><filenode><target_path>pkg.cab</target_path><md5>EE</md5><url>windows/pkg.cab</url></filenode></package_list></installer></windows>";

        // ---- deploy config and SOS actions ----

        [Fact]
        public void Deployment_BuildThenParse_RoundTripsConfigAndActions()
        {
            var installer = new xmlhelper.Win.InstallerInfo(new ProgramInfo("Tool", "2.0", "Torritix"), new FullFileInfo("tool.exe", "DD", null, null), "/quiet", 45, 3, true);
            var copies = new List<SOSCopyItem> { new SOSCopyItem(@"sos\a.bin", "TorritixSupport", @"\a.bin", "", true), new SOSCopyItem(@"sos\drivers", "TorritixSupport", @"\drivers", "/sources/sos.wim", false, false) };
            var dels = new List<DeleteNodeInfo> { new DeleteNodeInfo(PartitionType.ESP, false, @"\old.bin", null, null, true) };
            var regs = new List<RegistryChangeInfo> { new RegistryChangeInfo(PartitionType.SOSWIM, "/sources/sos.wim", new List<TargetInfo> { new TargetInfo("LocalMachine", @"SOFTWARE\X",
                new List<ActionInfo> { new ActionInfo("rename", new List<RegObjectInfo> { new RegObjectInfo("value", "New", null, "", "Old") }) }) }) };

            // Only the SOS estimate, 31, is passed in. The SOSWIM and WinRE estimates, 37 and 32,
            // are produced by Build.
            Assert.True(Deployment.Build(_dir, "sos", "soswim", "winre", new List<xmlhelper.Win.InstallerInfo> { installer }, copies, dels, regs, 31));
            var para = new DUPluginParameters(_dir);
            // Parse fills the parameters by ref from deploy_config.xml and sos\actions.xml.
            Assert.True(Deployment.Parse(ref para));

            Assert.Equal(new object[] { "sos", "soswim", "winre", 31, 37, 32 }, new object[] { para.Sos_base_folder, para.Soswim_base_folder, para.Winre_base_folder, para.SOSCopyEstimatedSeconds, para.SoswimCopyEstimatedSeconds, para.WinrewimCopyEstimatedSeconds });
            var inst = para.WindowsInstallers.Single();
            Assert.Equal(new object[] { "Tool", "2.0", "tool.exe", "DD", "/quiet", 45, 3, true }, new object[] { inst.Program.DisplayName, inst.Program.DisplayVersion, inst.TargetPath, inst.MD5, inst.Arguments, inst.EstimatedSeconds, inst.Priority, inst.IsWinInstaller });
            Assert.Equal(new[] { true, false }, para.Copies.Select(c => c.IsFile));
            Assert.Equal(@"sos\drivers", para.Copies[1].SourcePath);
            Assert.True(para.Copies[0].DriverInject && para.Copies[1].IsSosWimUpdate());
            Assert.Equal(PartitionType.ESP, para.DelNodes.Single().Partition);
            Assert.True(para.DelNodes[0].IsMirror);
            var obj = para.RegistryChanges.Single().TargetInfos.Single().ActionInfos.Single().ObjInfos.Single();
            Assert.Equal(PartitionType.SOSWIM, para.RegistryChanges[0].Partition);
            // A registry object written with an empty Value reads back with Value null.
            Assert.Equal(new[] { "value", "New", null, null, "Old" }, new[] { obj.Type, obj.Name, obj.Kind, obj.Value, obj.OldName });
            Assert.Empty(para.PartitionFiles);

            // A failed step fails the whole: an unreadable copy node, no deploy_config.xml, a config that can't be saved.
            File.WriteAllText(P("sos", "actions.xml"), "<action><copies><copy><source_file>a</source_file></copy></copies></action>");
            Assert.False(Deployment.Parse(ref para));
            File.Delete(P("deploy_config.xml"));
            Assert.False(Deployment.Parse(ref para));
            // A folder with the config file's name makes saving fail, so Build returns false.
            Directory.CreateDirectory(P("deploy_config.xml"));
            Assert.False(Deployment.Build(_dir, "sos", "soswim", "winre", null, copies, dels, regs));
        }

        [Fact]
        public void SOSActionParse_FailedSectionIsNotHiddenByLaterOnes()
        {
            string sos = P("sos");
            Directory.CreateDirectory(sos);
            // A copy without target_path fails its section; the delete section that follows is fine.
            File.WriteAllText(P("sos", "actions.xml"), "<action><copies><copy><source_file>a</source_file><container/></copy></copies>" +
                "<deletenodes><deletenode><partition>ESP</partition><container/><register>False</register><target_path>x</target_path><newdata/><ShouldMirror>False</ShouldMirror></deletenode></deletenodes>" +
                "<registryChanges/></action>");
            // The copies section fails and copies comes back null, yet the delete section is still
            // read.
            Assert.False(SOSAction.Parse(sos, out var copies, out var dels, out var regs));
            Assert.Null(copies);
            Assert.Single(dels);

            // A bad delete node drops the delete list but keeps the parsed copies.
            File.WriteAllText(P("sos", "actions.xml"), "<action><copies><copy><source_file>a</source_file><container/><target_path partition='ESP'>\\a</target_path></copy></copies>" +
                "<deletenodes><deletenode><partition>ESP</partition></deletenode></deletenodes></action>");
            Assert.False(SOSAction.Parse(sos, out copies, out dels, out regs));
            Assert.Single(copies);
            Assert.Null(dels);

            // A missing folder also gives false.
            Assert.False(SOSAction.Parse(P("missing"), out copies, out dels, out regs));
        }

        // ---- backend manifests ----

        [Fact]
        public void ManifestConfig_UrlsFollowRegistrySettingsAndReleasePath()
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(UpdaterUtils.UpdaterRegKey))
            {
                key.SetValue("BackendURL", "http://127.0.0.1:8080/rel/latest/");
            }
            // The release path and PlatformID are static and shared with other tests, so both are
            // set explicitly here.
            Backend.ManifestConfig.ClearbackendRelPath();
            Backend.ManifestConfig.PlatformID = "0A1B";
            var sos = Backend.ManifestConfig.GetManifestConfig(Backend.ManifestType.SOS);

            // The trailing slash of the registry URL is dropped.
            Assert.Equal("http://127.0.0.1:8080/rel/latest", Backend.ManifestConfig.BackendBaseURL);
            Assert.Equal("http://127.0.0.1:8080/rel/latest/sos/manifest_0A1B.xml", Backend.ManifestConfig.GetBackendManifestName(Backend.ManifestType.SOS));
            // With true, the URL goes under previous/sos. Backslashes before '?' become slashes;
            // those after it stay.
            Assert.Equal("http://127.0.0.1:8080/rel/latest/previous/sos/d/f.bin?p=a\\b", sos.GenerateBackendURL(@"d\f.bin?p=a\b", true));
            // An absolute URL is returned unchanged, and blank text gives null.
            Assert.Equal("http://127.0.0.1:9/x.bin", sos.GenerateBackendURL("http://127.0.0.1:9/x.bin"));
            Assert.Null(sos.GenerateBackendURL(" "));
            Assert.EndsWith("/windows/windows_manifest-" + Utils.GetPlatformName() + ".xml", Backend.ManifestConfig.GetBackendManifestName(Backend.ManifestType.Windows));
            Assert.Equal(Utils.UnifyFileFullName(_dir + @"\BackendManifests\manifest_sos.xml"), Utils.UnifyFileFullName(Backend.ManifestConfig.GetLocalManifestName(Backend.ManifestType.SOS, _dir)));

            // A release path replaces the last segment of the registry URL, and null restores that
            // segment.
            Backend.ManifestConfig.SetBackendRelPath("1.2.3");
            Assert.Equal("http://127.0.0.1:8080/rel/1.2.3", Backend.ManifestConfig.BackendBaseURL);
            // BackendURLInRegistry applies the release path as well.
            Assert.Equal("http://127.0.0.1:8080/rel/1.2.3", UpdaterUtils.BackendURLInRegistry("none"));
            Backend.ManifestConfig.SetBackendRelPath(null);
            Assert.Equal("http://127.0.0.1:8080/rel/latest", Backend.ManifestConfig.BackendBaseURL);
        }

        [Fact]
        public void BackendManifestsCopy_BacksUpParsesAndHashesSignedManifests()
        {
            XmlHelperCertFixture.WriteSigned(Backend.ManifestConfig.GetLocalManifestName(Backend.ManifestType.SOS, _dir), SosManifest);
            XmlHelperCertFixture.WriteSigned(Backend.ManifestConfig.GetLocalManifestName(Backend.ManifestType.Windows, _dir), WinManifest);
            // VerBuildName is static, so it is reset here; the value checked below then has to
            // come from this Build.
            BackendManifestsCopy.VerBuildName = string.Empty;

            // Build copies the signed manifests into ManifestCopy, and Parse groups their files by
            // partition.
            Assert.True(BackendManifestsCopy.Build(_dir));
            Assert.True(BackendManifestsCopy.Parse(_dir, out var files));

            Assert.Equal("a.bin", files[PartitionType.TorritixSupport].Single().FileInfo.TargetPath);
            Assert.Equal("w.sys", files[PartitionType.SOSWIM].Single().FileInfo.TargetPath);
            Assert.Equal("efi.bin", files[PartitionType.ESP].Single().FileInfo.TargetPath);
            Assert.Equal(new[] { "tool.exe", "pkg.cab" }, files[PartitionType.Windows].Select(f => f.FileInfo.TargetPath));
            Assert.Equal("/s", ((xmlhelper.Win.InstallerInfo)files[PartitionType.Windows][0].FileInfo).Arguments);
            // A partition without files gets no key, not an empty list.
            Assert.False(files.ContainsKey(PartitionType.WINREWIM));
            Assert.Equal("1.2.3.4", BackendManifestsCopy.VerBuildName);

            BackendManifestsCopy.CalManifestHashString(_dir);
            string[] hashes = BackendManifestsCopy.HashString.Split(':');
            // The result is two 64-character SHA-256 hex digests joined by ':', with the Windows
            // manifest first.
            Assert.Equal(new[] { 64, 64 }, hashes.Select(h => h.Length));
            Assert.Equal(hashes[0], CryptoUtilities.CryptoUtils.GenSHA256HashStringFromFile(P("ManifestCopy", "manifest_windows_backend.xml")));
            // A missing second file adds nothing, so the combined hash equals the first file's own
            // hash.
            Assert.Equal(hashes[0], BackendManifestsCopy.GenCombinedFilesHash(P("ManifestCopy", "manifest_windows_backend.xml"), P("none.xml")));
            foreach (var type in new[] { Backend.ManifestType.SOS, Backend.ManifestType.Windows })
            {
                File.Delete(Backend.ManifestConfig.GetLocalManifestName(type, _dir)); // outside _dir without MONO_IOMAP
            }
        }

        [Fact]
        public void SignedManifest_RejectsTamperedForeignAndUntrustedSigners()
        {
            string good = P("good.xml"), tampered = P("tampered.xml"), other = P("other.xml"), untrusted = P("untrusted.xml"), plain = P("plain.xml");
            XmlHelperCertFixture.WriteSigned(good, SosManifest);
            XmlHelperCertFixture.WriteSigned(other, SosManifest, "other-signer.pfx");
            XmlHelperCertFixture.WriteSigned(untrusted, SosManifest, "torritix-untrusted.pfx");
            // Editing the signed content breaks its digest.
            File.WriteAllText(tampered, File.ReadAllText(good).Replace("a.bin", "b.bin"));
            File.WriteAllText(plain, SosManifest);

            Assert.True(UpdateChecker.verifyManifest(good));
            Assert.Equal("sos", UpdateChecker.GetSignedManifestContentNode(good).FirstChild.Name);
            foreach (string bad in new[] { tampered, other, untrusted, plain, P("missing.xml") })
            {
                // A missing file also gives null rather than an exception.
                Assert.Null(UpdateChecker.GetSignedManifestContentNode(bad));
            }
        }

        [Fact]
        public void PartitionConfig_ParsesDeleteAndRegistryNodes_AndDriverInjectRules()
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(SosManifest);
            var cfg = Backend.PartitionConfig.GetPartitionConfig(PartitionType.TorritixSupport);
            Assert.True(cfg.ParseAllSubFiles(doc.DocumentElement, out var files, out var dels, out var regs));
            Assert.Equal("a.bin", files.Single().FileInfo.TargetPath);
            var del = dels.Single();
            // type='regkey' marks the delete as a registry key, and shouldmirror='true' sets
            // IsMirror.
            Assert.True(del.IsRegisterKey && del.IsMirror);
            Assert.Equal(@"HKEY_LOCAL_MACHINE\SOFTWARE\X\Y", del.TargetPath);
            var reg = regs.Single();
            // The container attribute puts the change under SOSWIM, even though its partition
            // attribute names another partition.
            Assert.Equal(PartitionType.SOSWIM, reg.Partition);
            var obj = reg.TargetInfos.Single().ActionInfos.Single().ObjInfos.Single();
            Assert.Equal(new[] { "value", "V", "String", "1", null }, new[] { obj.Type, obj.Name, obj.Kind, obj.Value, obj.OldName });

            RegistryHive hive = RegistryHive.Users; string key = null, val = null;
            Assert.True(Common.DeleteNodeConfig.ParseRegPath(del.TargetPath, ref hive, ref key, ref val));
            // The hive must be spelled out in full. The key keeps its trailing backslash, and the
            // last segment becomes the value name.
            Assert.Equal(new object[] { RegistryHive.LocalMachine, @"SOFTWARE\X\", "Y" }, new object[] { hive, key, val });
            Assert.False(Common.DeleteNodeConfig.ParseRegPath(@"HKLM\X", ref hive, ref key, ref val));

            // DriverInject: the platform list must name this machine (no SMBIOS here: none does);
            // text other than true/false rejects the file and so the whole list.
            doc.LoadXml("<sos><filenode partition='ESP'><DriverInject>true</DriverInject><PlatformDrvInject>0A1B, 0C2D</PlatformDrvInject><target_path>d.inf</target_path></filenode></sos>");
            Backend.PartitionConfig.GetPartitionConfig(PartitionType.ESP).ParseAllSubFiles(doc.DocumentElement, out files, out dels, out regs);
            Assert.False(files.Single().FileInfo.PlatformSupport || files[0].FileInfo.DriverInject);
            doc.LoadXml("<sos><filenode partition='ESP'><target_path>x</target_path></filenode><filenode partition='ESP'><DriverInject>yes</DriverInject></filenode></sos>");
            Assert.False(Backend.PartitionConfig.GetPartitionConfig(PartitionType.ESP).ParseAllSubFiles(doc.DocumentElement, out files, out dels, out regs));
            Assert.Null(files);
        }

        [Fact]
        public void ManifestVersionDateAndRequiredDUPVersion()
        {
            XmlHelperCertFixture.WriteSigned(P("m.xml"), SosManifest);
            Assert.Equal(new Version(1, 2, 3, 4), Backend.ManifestConfig.GetBackendSOSVersion(P("m.xml")));
            Assert.Equal(new DateTime(2024, 1, 31, 9, 30, 0), Backend.ManifestConfig.GetBackendSOSReleaseDate(P("m.xml")));
            Assert.Null(Backend.ManifestConfig.GetBackendSOSReleaseDate(P("missing.xml")));

            XmlDocument doc = new XmlDocument();
            doc.LoadXml(SosManifest);
            Assert.True(Backend.ReqiredDUPVerConfig.Parse(doc.DocumentElement, out Version min));
            Assert.Equal(new Version(0, 0, 0, 0), min);
            doc.LoadXml("<sos><ReqiredDUPVer MinVersion='x.y'/><date>2024-01-31</date></sos>");
            // A non-numeric MinVersion fails, and so does a dash-separated date that isn't in the
            // yyyyMMdd_HHmm form.
            Assert.False(Backend.ReqiredDUPVerConfig.Parse(doc.DocumentElement, out min));
            Assert.False(Backend.ReleaseDateConfig.Parse(doc.DocumentElement, out DateTime date));
            Assert.Equal("MinVersion=\"3.1\"", Backend.ReqiredDUPVerConfig.Build("3.1").FirstAttribute.ToString());
            // An unparsable version builds no element.
            Assert.Null(Backend.ReqiredDUPVerConfig.Build("bad"));
            doc.LoadXml("<sos><ReqiredDUPVer/></sos>");
            // A ReqiredDUPVer node without MinVersion fails.
            Assert.False(Backend.ReqiredDUPVerConfig.Parse(doc.DocumentElement, out min));

            // The date's digits are Gregorian whatever calendar the user's culture has.
            var ui = System.Threading.Thread.CurrentThread.CurrentUICulture;
            System.Threading.Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo("th-TH");
            try
            {
                Assert.Equal(new DateTime(2024, 1, 31, 9, 30, 0), Backend.ManifestConfig.GetBackendSOSReleaseDate(P("m.xml")));
            }
            finally
            {
                System.Threading.Thread.CurrentThread.CurrentUICulture = ui;
            }
        }

        [Fact]
        public void PostInstallConfig_PicksPlatformSettings_CountsRuns_AndRunsOnlySignedTools()
        {
            XmlHelperCertFixture.WriteSigned(P("custom_action.xml"), "<custom_action><platform name='any'><setting name='plugin.custom.installer.path'>any.exe</setting></platform>" +
                "<platform name='0A1B'><setting name='plugin.custom.installer.path'>tools/post.exe</setting><setting name='plugin.custom.installer.signature'>ABC</setting>" +
                "<setting name='plugin.custom.installer.expireafter'>2999-01-01T00:00:00+08:00</setting><setting name='plugin.custom.installer.maxruns'>2</setting></platform></custom_action>");
            // The entry for this PlatformID wins over the 'any' entry.
            Backend.ManifestConfig.PlatformID = "0A1B";
            var cfg = Common.PostInstallConfig.InitFrom(P("custom_action.xml"));
            Assert.Equal(new object[] { "tools/post.exe", "ABC", 2u }, new object[] { cfg.Path, cfg.Signature, cfg.MaxRuns });
            Assert.True(cfg.isValid());
            // Run counts are keyed by the signature. Reaching maxruns, here 2, makes the config
            // invalid.
            UpdaterUtils.SetPostInstallerRunCount("ABC", 2);
            Assert.False(cfg.isValid());

            Backend.ManifestConfig.PlatformID = "FFFF";
            // An unknown platform falls back to 'any', which has no signature and is not valid.
            Assert.Equal("any.exe", Common.PostInstallConfig.InitFrom(P("custom_action.xml")).Path);
            Assert.False(Common.PostInstallConfig.InitFrom(P("custom_action.xml")).isValid());

            // An unsigned tool is never launched and doesn't count as a run.
            cfg.PostInstallToolLocalPath = P("custom_action.xml");
            // The file given is signed XML, not a signed executable, so Run returns 1.
            Assert.Equal(1, cfg.Run());
            Assert.Equal(2u, UpdaterUtils.GetPostInstallerRunCount("ABC"));
        }

        // ---- results ----

        [Fact]
        public void InstallAndDeployResults_RoundTrip_AndRejectBadNodes()
        {
            var info = new InstallResultInfo(InstallResultCode.FAIL_CHECKSUM_ERROR, true, new ProgramInfo("SOS", "1.0", "Torritix"), @"c:\log.txt", "bad md5");
            Assert.True(new InstallResultWrapper().Build(_dir, info));
            Assert.True(new InstallResultWrapper().Parse(_dir, out var back));
            // A warning message left out of the constructor reads back as an empty string.
            Assert.Equal(new object[] { InstallResultCode.FAIL_CHECKSUM_ERROR, true, "SOS", @"c:\log.txt", "bad md5", "" }, new object[] { back.ResultCode, back.ShouldRestartSystem, back.ProgInfo.DisplayName, back.LogFullPath, back.Fail_reason, back.Warning_message });

            var deploy = new DeployResultWrapper();
            // Both identical entries are kept.
            Assert.True(deploy.Build(_dir, "RETRY_AFTER_30M", new List<InstallResultInfo> { info, info }));
            Assert.True(deploy.Parse(_dir, out string retry, out var list));
            Assert.Equal("RETRY_AFTER_30M", retry);
            Assert.Equal(2, list.Count);

            // An unknown result code fails the whole parse.
            File.WriteAllText(P("deploy_result.xml"), File.ReadAllText(P("deploy_result.xml")).Replace("FAIL_CHECKSUM_ERROR", "NOT_A_CODE"));
            Assert.False(deploy.Parse(_dir, out retry, out list));
            deploy.Clean(_dir);
            Assert.False(File.Exists(P("deploy_result.xml")));

            // A result file that can't be saved (a folder in its place) is not reported written.
            Directory.CreateDirectory(P("deploy_result.xml"));
            Assert.False(deploy.Build(_dir, "", new List<InstallResultInfo> { info }));
        }

        // ---- upgrade exceptions, OS range, platforms and languages ----

        [Fact]
        public void SOSRelException_ParsesVersionsLocales_AndExtractsPlatformNodes()
        {
            File.WriteAllText(P("ue.xml"), "<upgradeexceptions><supported_release>" +
                "<version><sos_version>1.0</sos_version><ReqiredDUPVer MinVersion='2.0'/><supported_locales><locale>ja</locale><locale>fr</locale></supported_locales><platforms><platform> 0A1B </platform></platforms></version>" +
                "<version><sos_version>1.1</sos_version><supported_locales><locale>*</locale></supported_locales></version></supported_release></upgradeexceptions>");
            Assert.True(SOSRelException.ParseSOSBackendFileException(P("ue.xml"), out var ups));
            Assert.Equal(new[] { "1.0", "1.1" }, ups.Select(u => u.Version));
            Assert.Equal(new Version(2, 0), ups[0].MinDUPVer);
            // Locale matching ignores case and goes by language prefix. A '*' locale means there
            // is no limit.
            Assert.True(ups[0].LangFilter.Qualify("JA-jp") && !ups[0].LangFilter.Qualify("de") && !ups[0].IsNoLocaleLimit);
            Assert.True(ups[1].IsNoLocaleLimit);

            var nodes = SOSRelException.ExtractExceptFileInfo(P("ue.xml"));
            // Only versions that have a platforms list are extracted, and platform text is
            // trimmed.
            Assert.Equal("0A1B", nodes.Single().PlatformList.Single());
            // The returned element loses its platforms child and keeps the rest.
            Assert.Null(nodes[0].Element.Element("platforms"));
            Assert.Equal("1.0", nodes[0].Element.Element("sos_version").Value);
            Assert.Equal("<upgradeexceptions><supported_release><version /></supported_release></upgradeexceptions>",
                SOSRelException.BuildExceptElement(new List<XElement> { new XElement("version") }).ToString(SaveOptions.DisableFormatting));
            // A null list builds nothing.
            Assert.Null(SOSRelException.BuildExceptElement(null));

            // A bad version entry after a good one fails the parse: no sos_version, a bad minimum version, two locale sections.
            foreach (string bad in new[] { "<ReqiredDUPVer MinVersion='2.0'/>", "<sos_version>1.2</sos_version><ReqiredDUPVer MinVersion='x'/>",
                "<sos_version>1.2</sos_version><supported_locales/><supported_locales/>" })
            {
                File.WriteAllText(P("ue.xml"), "<upgradeexceptions><supported_release><version><sos_version>1.0</sos_version><supported_locales><locale>*</locale></supported_locales></version><version>" + bad + "</version></supported_release></upgradeexceptions>");
                XmlDocument doc = new XmlDocument();
                doc.Load(P("ue.xml"));
                // Both the element entry point and the file entry point fail.
                Assert.False(SOSRelException.ParseBackendExceptionInfo(doc.DocumentElement, out ups));
                Assert.False(SOSRelException.ParseSOSBackendFileException(P("ue.xml"), out ups));
            }
        }

        [Fact]
        public void OsVersionRange_ReadsOneRequiredNodeAtAnyDepth()
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml("<sos><x><RequiredOSVersion maxosversion='10.0.22000' minosversion='10.0.19041'/></x></sos>");
            // The node is found below a child of the root, not only directly under it.
            Assert.True(OsversionRange.GetVersionRange(doc.DocumentElement, out string max, out string min));
            Assert.Equal(new[] { "10.0.22000", "10.0.19041" }, new[] { max, min });
            doc.LoadXml("<sos><RequiredOSVersion maxosversion='1'/><RequiredOSVersion/></sos>");
            // Two nodes still succeed, but max comes back null.
            Assert.True(OsversionRange.GetVersionRange(doc.DocumentElement, out max, out min));
            Assert.Null(max);
        }

        [Fact]
        public void SupportedPlatforms_ParseFile_GivesEachPlatformItsOwnFlags()
        {
            File.WriteAllText(P("platforms.xml"), "<platforms><launch><pluginwaves><launchwave wave='1'><language>en</language><language> </language></launchwave><launchwave><language>de</language></launchwave></pluginwaves>" +
                "<osriwaves><launchwave wave='2'/><launchwave wave='x'/></osriwaves></launch>" +
                "<platform id='0A1B'><pluginsupport launch='true'><wave>1</wave><wave>3</wave></pluginsupport><osrisupport launch='TRUE'><wave>2</wave></osrisupport><alias><alternateid>0A1C</alternateid></alias></platform>" +
                "<platform id='0C2D'/><platform id=' '/></platforms>");
            var info = SupportedPlatforms.ParseFile(P("platforms.xml"));
            // A launchwave without a wave attribute is dropped, and so is a blank language.
            Assert.Equal(new[] { "en" }, info.WaveLanguageList.Single().LanguageList);
            // A non-numeric wave is dropped.
            Assert.Equal(new[] { 2 }, info.OsriWaveList);
            // A platform with a blank id is dropped.
            Assert.Equal(2, info.PlatformList.Count);
            var first = info.PlatformList[0];
            // The launch attribute is read regardless of case.
            Assert.True(first.IsSupportPlugin && first.IsSupportOsri);
            Assert.Equal(new[] { 1, 3 }, first.PluginWaveList);
            // The first platform gets this layout path although its node names none. A platform
            // with no support gets none.
            Assert.Equal("config/partition_schema_manifest.xml", first.PartitionLayout);
            Assert.Equal("0A1C", first.AliasIdList.Single());
            var second = info.PlatformList[1];
            Assert.False(second.IsSupportPlugin || second.IsSupportOsri);
            Assert.Null(second.PluginWaveList ?? second.OsriWaveList);
            Assert.Null(second.PartitionLayout);
            Assert.Null(SupportedPlatforms.ParseFile(P("missing.xml")));
        }

        // ---- local manifests, cloud recovery list, driver manifests, signature skeleton, driver bundle ----

        [Fact]
        public void Local_FolderLayoutAndLocalManifestFiles()
        {
            var cfg = Local.LocalFolderConfig.FindLocalFolderConfig(PartitionType.SOSWIM);
            // SOSWIM files are saved under SOS\SOSWIM below the given root.
            Assert.Equal(Utils.UnifyFileFullName(_dir + @"\SOS\SOSWIM\boot\x.wim"), cfg.GetLocalSavedFileFullPath(_dir, @"\boot\x.wim"));
            Assert.Equal(@"windows\", Local.LocalFolderConfig.FindLocalFolderConfig(PartitionType.Windows).GetFullPath());
            Assert.Equal(@"SOS\", Local.LocalFolderConfig.GetSOSBaseFolder());

            var man = Local.ManifestConfig.GetManifestConfig(PartitionType.TorritixSupport);
            Assert.EndsWith("manifest_DELLSUPPORT_local.xml", man.GetManifestPath());
            // The Windows partition has no local manifest.
            Assert.Null(Local.ManifestConfig.GetManifestConfig(PartitionType.Windows));
            XmlDocument doc = new XmlDocument();
            doc.LoadXml("<localfiles><filenode><target_path>\\A.bin</target_path><md5>aa</md5></filenode></localfiles>");
            Assert.True(man.ParseAllSubFiles(doc.DocumentElement, out var local));
            var server = new BackendFileInfo(new FullFileInfo("a.BIN", "AA", "u", null));
            // Target path and MD5 compare regardless of case, and the leading backslash is
            // ignored.
            Assert.True(local.Single().isSameFile(server));
            doc.LoadXml("<localfiles><filenode><target_path>\\A.bin</target_path></filenode><filenode><DriverInject>yes</DriverInject></filenode></localfiles>");
            // One bad DriverInject value fails the whole list.
            Assert.False(man.ParseAllSubFiles(doc.DocumentElement, out local));
        }

        [Fact]
        public void CloudOSRI_ReadsNonEmptyEntriesPerGroup()
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml("<system><images><image name='os' key='index'>http://127.0.0.1/os.wim</image><image/></images><drivers/><apps><app desc='a'> http://127.0.0.1/a.exe </app></apps></system>");
            Assert.True(CloudOSRI.parse(doc, out var infos));
            // The empty image and the empty drivers group are dropped. Groups are sorted so the
            // check doesn't depend on parse order.
            Assert.Equal(new[] { "images", "apps" }, infos.GroupInfo.Select(g => g.Group).OrderByDescending(g => g));
            var image = infos.GroupInfo.Single(g => g.Group == "images").FileList.Single();
            Assert.Equal(new[] { "os", "index" }, new[] { image.AttrList["name"], image.AttrList["key"] });
            // The URL text is trimmed.
            Assert.Equal("http://127.0.0.1/a.exe", infos.GroupInfo.Single(g => g.Group == "apps").FileList.Single().Url);
            // Given the root element instead of the document, parse fails.
            Assert.False(CloudOSRI.parse(doc.DocumentElement, out infos));
        }

        [Fact]
        public void SOSDrvManifest_UpdatesAndReadsInstalledDrivers()
        {
            string file = TorritixExcaliburShare.MainOSContents.GetPartLocalManPath("sos_drivers");
            // This is the real main OS file, so it is saved here and restored afterwards.
            string saved = File.Exists(file) ? File.ReadAllText(file) : null;
            try
            {
                if (saved != null) File.Delete(file);
                SOSDrvManifest.UpdateManifest(new List<DriverFileInfo> { new DriverFileInfo("a.inf", "1"), new DriverFileInfo("b.inf", "2") });
                // The same file name replaces its older entry and moves it to the end of the list.
                SOSDrvManifest.UpdateManifest(new List<DriverFileInfo> { new DriverFileInfo("a.inf", "3") });
                SOSDrvManifest.GetDrvInfoList(out var list);
                Assert.Equal(new[] { "b.inf:2", "a.inf:3" }, list.Select(d => d.FileName + ":" + d.MD5));
                // A null name never matches.
                Assert.True(list[1].IsMatched("a.inf", "3") && !list[1].IsMatched(null));
            }
            finally
            {
                if (saved != null) File.WriteAllText(file, saved); else File.Delete(file);
            }
        }

        [Fact]
        public void SignatureHeader_BuildsTheEnvelopingSkeleton()
        {
            XNamespace ds = "http://www.w3.org/2000/09/xmldsig#";
            XElement sig = SignatureHeader.Build().Root;
            Assert.Equal(new[] { "SignedInfo", "SignatureValue", "KeyInfo", "Object" }, sig.Elements().Select(e => e.Name.LocalName));
            Assert.Equal("#WindowsManifest", sig.Descendants(ds + "Reference").Single().Attribute("URI").Value);
            Assert.Equal("WindowsManifest", sig.Element(ds + "Object").Attribute("Id").Value);
            Assert.EndsWith("rsa-sha256", sig.Descendants(ds + "SignatureMethod").Single().Attribute("Algorithm").Value);
            // false switches the digest to SHA-1, and the reference follows the given Id.
            XElement sha1 = SignatureHeader.Build("Props", false).Root;
            Assert.Equal("#Props", sha1.Descendants(ds + "Reference").Single().Attribute("URI").Value);
            Assert.EndsWith("#sha1", sha1.Descendants(ds + "DigestMethod").Single().Attribute("Algorithm").Value);
        }

        [Fact]
        public void DriverBundle_FansVersionsOutPerPlatform_AndSkipsBadVersions()
        {
            File.WriteAllText(P("bundle.xml"), "<root><component><version revision='3'><category> Audio </category><url sha256='ff'>http://127.0.0.1/d.cab</url><platforms><platform> ab12 </platform><platform>CD34</platform></platforms></version>" +
                "<version revision='-1'><platforms><platform>EE</platform></platforms></version><version revision='4'/></component></root>");
            var list = excaliburehelper.DriverBundle.Parse(P("bundle.xml"));
            // Each platform of a version gets its own entry, with the ID trimmed and upper-cased.
            Assert.Equal(new[] { "AB12", "CD34" }, list.Select(p => p.BiosID));
            // The category is trimmed and lower-cased.
            Assert.True(list.All(p => p.Revision == 3 && p.Category == "audio" && p.Sha256 == "ff" && p.URL == "http://127.0.0.1/d.cab"));
            // A missing file gives null.
            Assert.Null(excaliburehelper.DriverBundle.Parse(P("missing.xml")));
        }
    }
}
