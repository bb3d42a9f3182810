/*
 * Exercises the deployment side end to end on a per-test temporary folder. BuildDownloadFolder
 * writes the downloaded files, signs two manifests through XmlHelperCertFixture and calls
 * Deployment.Build. XMLWrapper.GetDeployInfo then turns that folder into install entries, which
 * the tests compare file by file. The same entries feed sosinstaller.needStartInstall and
 * XMLWrapper.AreWindowsFilesSignatureMatched, which compare the downloads with the MD5s the
 * manifests carry. Other tests round-trip result files through DeployResultWrapper or
 * ParseInstallResult, drive the sosinstaller and wiminstaller engine directly, and check how
 * delete nodes remove files. xUnit builds a new instance for each test, so each test gets its own
 * folder, created in the constructor and removed in Dispose.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;
using Deployer;
using PrisaRix;
using utilities;
using xmlhelper;
using xmlhelper.Result;
using Xunit;

namespace SARemediation.Tests
{
    /// <summary>
    /// Deployer's parts that Mono loads without WPF (Deploy itself holds an UpdatingWindow, a WPF
    /// window, so it can't be loaded here): XMLWrapper over a download folder, the result files,
    /// and the PrisaRix installer engine it drives.
    /// </summary>
    public class DeployerTests : IClassFixture<XmlHelperCertFixture>, IDisposable
    {
        /// <summary>
        /// The GUID suffix gives each test instance its own folder, so parallel or repeated runs
        /// never see each other's downloads or result files.
        /// </summary>
        readonly string _dir = Path.Combine(Path.GetTempPath(), "DeployerTests_" + Guid.NewGuid().ToString("N"));

        public DeployerTests() { Directory.CreateDirectory(_dir); }

        /// <summary>
        /// The recursive delete removes everything the tests write under the folder, including
        /// ManifestCopy, tmp and the result XML files.
        /// </summary>
        public void Dispose() { Directory.Delete(_dir, true); }

        /// <summary>
        /// Joins the test folder with any relative parts; for example P("sos", "a.bin") gives
        /// &lt;_dir&gt;/sos/a.bin. WriteFile also passes single strings such as "sos/a.bin", which
        /// Path.Combine keeps as they are.
        /// </summary>
        string P(params string[] parts) { return Path.Combine(new[] { _dir }.Concat(parts).ToArray()); }

        /// <summary>
        /// Creates the parent folders first, so callers can write into folders that don't exist
        /// yet. The MD5 is computed from the file on disk, so a manifest built from it matches the
        /// download exactly.
        /// </summary>
        string WriteFile(string rel, string content)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(P(rel)));
            File.WriteAllText(P(rel), content);
            return Utils.GenerateMD5FromFile(P(rel));
        }

        /// <summary>
        /// The attributes are inserted as they are, so an empty string yields "&lt;filenode &gt;".
        /// The url is "u" followed by the target with backslashes turned into slashes; for example,
        /// target \a.bin gives url "u/a.bin".
        /// </summary>
        static string FileNode(string attrs, string target, string md5)
        {
            return "<filenode " + attrs + "><target_path>" + target + "</target_path><md5>" + md5 + "</md5><url>u" + target.Replace('\\', '/') + "</url></filenode>";
        }

        /// <summary>
        /// The download folder as the plug-in hands it to Deployer: downloaded files, the signed
        /// manifests' copies in ManifestCopy, deploy_config.xml and sos\actions.xml.
        /// </summary>
        void BuildDownloadFolder(params SOSCopyItem[] extraCopies)
        {
            // Files placed directly on a partition are written under sos/. Files that live inside
            // a container (w.inf in the SOS WIM, r.dll in the WinRE WIM) are written under
            // soswim/. That split is what the entry lists later sort on.
            string sos = "<sos>" +
                FileNode("partition='TorritixSupport'", @"\a.bin", WriteFile(@"sos/a.bin", "A")) +
                FileNode("partition='TorritixSupport' container='/sources/sos.wim'", @"\w.inf", WriteFile(@"soswim/w.inf", "W")) +
                FileNode("partition='ESP'", @"\efi.bin", WriteFile(@"sos/efi.bin", "E")) +
                FileNode(@"partition='WINREWIM' container='recovery\windowsre\winre.wim'", @"\r.dll", WriteFile(@"soswim/r.dll", "R")) +
                FileNode("partition='MainOS'", @"\m.txt", WriteFile(@"sos/m.txt", "M")) + "</sos>";
            string windows = "<windows><installer><program><DisplayName>Tool</DisplayName><DisplayVersion>1.0</DisplayVersion><Publisher>Torritix</Publisher></program>" +
                FileNode("", "tool.exe", WriteFile(@"windows/tool.exe", "T")) + "<arguments>/s</arguments></installer></windows>";
            // Both manifests are signed with the fixture's certificate and stored under
            // ManifestCopy, which is where XMLWrapper reads them back.
            XmlHelperCertFixture.WriteSigned(P("ManifestCopy", "manifest_sos_backend.xml"), sos);
            XmlHelperCertFixture.WriteSigned(P("ManifestCopy", "manifest_windows_backend.xml"), windows);

            // Each copy item repeats one sos filenode's partition, target path and container.
            // Extra items from the caller are appended after these five, which lets a test add a
            // copy the manifest does not list.
            var copies = new List<SOSCopyItem> {
                new SOSCopyItem("a.bin", "TorritixSupport", @"\a.bin", "", false),
                new SOSCopyItem("w.inf", "TorritixSupport", @"\w.inf", "/sources/sos.wim", false),
                new SOSCopyItem("efi.bin", "ESP", @"\efi.bin", "", false),
                new SOSCopyItem("r.dll", "WINREWIM", @"\r.dll", @"recovery\windowsre\winre.wim", false),
                new SOSCopyItem("m.txt", "MainOS", @"\m.txt", "", false) };
            copies.AddRange(extraCopies);
            // The installer's MD5 is taken from the downloaded tool.exe, so it agrees with the
            // windows manifest's filenode.
            var installer = new xmlhelper.Win.InstallerInfo(new ProgramInfo("Tool", "1.0", "Torritix"), new FullFileInfo("tool.exe", Utils.GenerateMD5FromFile(P("windows", "tool.exe")), null, null), "/s", 45);
            var dels = new List<DeleteNodeInfo> { new DeleteNodeInfo(PartitionType.ESP, false, @"\old.efi", null) };
            // Build's result is asserted here, so every test that calls this helper fails at once
            // if the folder cannot be built.
            Assert.True(Deployment.Build(_dir, "sos", "soswim", "winre", new List<xmlhelper.Win.InstallerInfo> { installer }, copies, dels, null, 5, 6, 7));
        }

        /// <summary>
        /// Exposes only the outputs the tests compare and discards the installers, partition files,
        /// registry data and the three integer outputs of XMLWrapper.GetDeployInfo.
        /// </summary>
        bool GetDeployInfo(out sosinstaller.InstallEntry[] sos, out sosinstaller.InstallEntry[] soswim, out sosinstaller.InstallEntry[] winre,
            out List<BackendFileInfo> windowsFiles, out string sosWimContainer, out string winreContainer, out List<DeleteNodeInfo> dels)
        {
            return new XMLWrapper(_dir).GetDeployInfo(out var installers, out windowsFiles, out sos, out soswim, out winre, out var partitionFiles,
                out dels, out var regs, out sosWimContainer, out winreContainer, out int s1, out int s2, out int s3);
        }

        [Fact]
        public void XMLWrapper_TurnsDownloadFolderIntoInstallEntries()
        {
            BuildDownloadFolder();

            Assert.True(GetDeployInfo(out var sos, out var soswim, out var winre, out var windowsFiles, out string sosWimContainer, out string winreContainer, out var dels));

            // Only the three files without a container attribute land in the plain SOS list, and
            // they keep manifest order. w.inf and r.dll go to the WIM lists instead.
            Assert.Equal(new[] { @"\a.bin", @"\efi.bin", @"\m.txt" }, sos.Select(e => e.TargetPath));
            Assert.Equal(new[] { "TorritixSupport", "ESP", "MainOS" }, sos.Select(e => e.TargetPartition));
            // Source paths come back in the unified form, so the expected path passes through the
            // same UnifyFileFullName call.
            Assert.Equal(Utils.UnifyFileFullName(P("sos", "m.txt")), sos[2].SourceFullPath);
            Assert.Equal(Utils.GenerateMD5FromFile(P("sos", "a.bin")), sos[0].MD5);
            Assert.Equal(new[] { @"\w.inf" }, soswim.Select(e => e.TargetPath));
            // The WinRE entry's source is the file written under soswim, even though "winre" was
            // passed to Build as a folder name.
            Assert.Equal(Utils.UnifyFileFullName(P("soswim", "r.dll")), winre.Single().SourceFullPath);
            Assert.Equal("/sources/sos.wim", sosWimContainer);
            Assert.Equal(@"recovery\windowsre\winre.wim", winreContainer);
            Assert.Equal(PartitionType.ESP, dels.Single().Partition);
            Assert.Equal("tool.exe", windowsFiles.Single().FileInfo.TargetPath);

            // Support-partition copies are looked up among the SOS WIM's files too, but the
            // per-partition lists handed back keep only their own files.
            new XMLWrapper(_dir).GetDeployInfo(out _, out _, out _, out _, out _, out var partitionFiles, out _, out _, out _, out _, out _, out _, out _);
            // w.inf also carries the support partition attribute, but it sits inside the SOS WIM
            // container. The support partition's list therefore holds only a.bin.
            Assert.Equal(new[] { @"\a.bin" }, partitionFiles[PartitionType.TorritixSupport].Select(f => f.FileInfo.TargetPath));

            // What the engine and Deployer check next: the downloads match their manifest MD5s.
            Assert.True(sosinstaller.needStartInstall(sos) && sosinstaller.needStartInstall(soswim) && sosinstaller.needStartInstall(winre));
            Assert.True(new XMLWrapper(_dir).AreWindowsFilesSignatureMatched(windowsFiles));
        }

        [Fact]
        public void DownloadFolder_ChangedOrUnlistedFiles_StopTheInstall()
        {
            BuildDownloadFolder();
            // The entries are read while every download still matches, so their MD5s are the
            // manifest values. The writes below then make two downloads differ from them.
            GetDeployInfo(out var sos, out var soswim, out var winre, out var windowsFiles, out _, out _, out _);
            File.WriteAllText(P("sos", "efi.bin"), "changed");
            File.WriteAllText(P("windows", "tool.exe"), "changed");

            // One changed file (efi.bin) is enough to make the whole list fail. An empty list is
            // also refused, because there is nothing to install.
            Assert.False(sosinstaller.needStartInstall(sos));
            Assert.False(sosinstaller.needStartInstall(new sosinstaller.InstallEntry[0]));
            Assert.False(new XMLWrapper(_dir).AreWindowsFilesSignatureMatched(windowsFiles));

            // A copy the backend manifest doesn't list voids every entry list.
            BuildDownloadFolder(new SOSCopyItem("x.bin", "ESP", @"\x.bin", "", false));
            // Build itself still succeeds with the unlisted x.bin (it asserts inside the helper).
            // Reading the folder back is what fails.
            Assert.False(GetDeployInfo(out sos, out soswim, out winre, out _, out _, out _, out _));
            // The three lists come back empty rather than null, since Concat on a null array would
            // throw before Assert.Empty runs.
            Assert.Empty(sos.Concat(soswim).Concat(winre));
        }

        [Fact]
        public void CancelAndPostponeResults_AreReadBackByThePluginParser()
        {
            // The wrapper writes deploy_result.xml into the test folder, which is the file
            // CleanDeployerResult later removes.
            XMLWrapper wrapper = new XMLWrapper(_dir);
            // Cancel: Deploy.OnCancel records FAIL_USER_REJECT for its SOS program.
            var sosProgram = new ProgramInfo(PartitionType.TorritixSupport.ToString(), null, "Torritix");
            Assert.True(wrapper.BuildDeployResult(new List<InstallResultInfo> { new InstallResultInfo(InstallResultCode.FAIL_USER_REJECT, false, sosProgram) }, ""));
            // An empty retry string passed to BuildDeployResult is read back by the parser as
            // null.
            Assert.True(new DeployResultWrapper().Parse(_dir, out string retry, out var results));
            Assert.Null(retry);
            Assert.Equal(InstallResultCode.FAIL_USER_REJECT, results.Single(r => PartitionType.TorritixSupport.ToString() == r.ProgInfo.DisplayName).ResultCode);

            // Postpone for an hour: only the retry code.
            Assert.True(wrapper.BuildDeployResult(null, InstallResultCode.RETRY_AFTER_60M.ToString()));
            Assert.True(new DeployResultWrapper().Parse(_dir, out retry, out results));
            Assert.Equal("RETRY_AFTER_60M", retry);

            // A new run clears the old result; without a download folder nothing is written.
            wrapper.CleanDeployerResult();
            Assert.False(File.Exists(P("deploy_result.xml")));
            // A wrapper built with a null folder has nowhere to write, so BuildDeployResult
            // returns false.
            Assert.False(new XMLWrapper(null).BuildDeployResult(null, "RETRY_AFTER_30M"));
        }

        [Fact]
        public void Engine_WithoutItsPartitions_WritesTheFailureDeployerReadsBack()
        {
            // The engine writes its result to tmp/install_result.xml. ParseInstallResult takes the
            // tmp folder and not the file path.
            string result = P("tmp", "install_result.xml");
            XMLWrapper wrapper = new XMLWrapper(_dir);
            var entry = new sosinstaller.InstallEntry("TorritixSupport", P("a.bin"), @"\a.bin", "00", false);

            // The support partition can't be mounted where the tests run, so start fails and
            // records the mount failure before using the entry's file or MD5.
            Assert.False(sosinstaller.start(new[] { entry }, result, false, false));
            Assert.True(wrapper.ParseInstallResult(P("tmp"), out InstallResultInfo info));
            Assert.Equal(InstallResultCode.FAIL_SOS_PARTITION_MOUNT, info.ResultCode);
            Assert.Equal(PartitionType.TorritixSupport.ToString(), info.ProgInfo.DisplayName);

            // The WIM update writes to the same result file, so the parse below sees only the
            // WinRE failure, named by its partition's enum name.
            Assert.False(wiminstaller.StartWimUpdate(PartitionType.WINREWIM, new[] { entry }, null, result, null, null, null, null, null));
            Assert.True(wrapper.ParseInstallResult(P("tmp"), out info));
            Assert.Equal(InstallResultCode.FAIL_WINRE_PARTITION_MOUNT, info.ResultCode);
            Assert.Equal(PartitionType.WINREWIM.ToString(), info.ProgInfo.DisplayName);
        }

        [Fact]
        public void Engine_MainOSFiles_InstalledAndDeletedWhereThePluginLooks()
        {
            // The GUID keeps this file from colliding with any existing file at the main OS root.
            // The leading backslash is stripped before the path is mapped to a local path.
            string target = @"\DeployerTests_" + Guid.NewGuid().ToString("N") + ".txt";
            // WriteFile puts m.txt at the test folder's root and returns its MD5, which the
            // installed copy must match at the check below.
            var entry = new sosinstaller.InstallEntry(Backend.Windows, P("m.txt"), target, WriteFile("m.txt", "M"), false);
            string local = MainOSPartition.GetLocalFullPath(target.Substring(1));

            Assert.True(sosinstaller.start(new[] { entry }, P("tmp", "install_result.xml"), false, false));
            Assert.Equal(entry.MD5, Utils.GenerateMD5FromFile(local));

            // A delete node with the same target on the Windows partition removes the file
            // installed just above; refreshSupport is not checked.
            Assert.True(sosinstaller.uninstall(new List<DeleteNodeInfo> { new DeleteNodeInfo(PartitionType.Windows, false, target, null) }, null, out bool refreshSupport));
            Assert.False(File.Exists(local));
        }

        [Fact]
        public void UninstallSimpleNode_MirrorKeepsListedFiles_PlainNodeDeletesAll()
        {
            // Layout under mp: apps holds one listed file and one unlisted file in a subfolder,
            // and old holds a file that the plain node below must remove.
            WriteFile(@"mp/apps/keep.txt", "k");
            WriteFile(@"mp/apps/sub/stale.txt", "s");
            WriteFile(@"mp/old/x.txt", "x");
            // Listed targets are partition-relative with a leading backslash, the same form as the
            // \apps node path.
            var listed = new List<BackendFileInfo> { new BackendFileInfo(new FullFileInfo(@"\apps\keep.txt", "00", "u", null)) };

            // The final true makes this a mirror node: under \apps, only files present in the
            // listed set survive, and nested unlisted files are removed as well.
            Assert.True(sosinstaller.UninstallSimpleNode(P("mp"), new DeleteNodeInfo(PartitionType.TorritixSupport, false, @"\apps", null, null, true), listed));
            Assert.True(File.Exists(P("mp", "apps", "keep.txt")));
            Assert.False(File.Exists(P("mp", "apps", "sub", "stale.txt")));

            // Without the mirror flag, the node removes the whole \old directory, whatever is
            // listed.
            Assert.True(sosinstaller.UninstallSimpleNode(P("mp"), new DeleteNodeInfo(PartitionType.TorritixSupport, false, @"\old", null), listed));
            Assert.False(Directory.Exists(P("mp", "old")));
        }
    }
}
