/*
 * Checks three OSRIUtils behaviours. WinreBuilder.ShrinkOSPartitionForRE returns the configured
 * WinRE path when it gets no usable disk number. XmlSerializer reads a two-layout partition
 * manifest into Disklayouts, mapping attributes onto properties, and absent attributes read back
 * as null or false. OSRISysInfoManifestParser finds a sysinfo manifest in a folder created on the
 * first reported drive. Both tests that write to disk remove what they made in a finally block, so
 * a failed assertion leaves nothing behind.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using OSRIUtils;
using Xunit;

namespace SARemediation.Tests
{
    public class OSRIUtilsTests
    {
        private static string NewTempDir()
        {
            // The "N" format gives 32 hex digits with no hyphens, so each call makes a folder name
            // that no other run shares; the caller must delete it.
            string dir = Path.Combine(Path.GetTempPath(), "OSRIUtilsTests_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        // Without a readable disk (no WMI here) or a target disk, the WinRE path is handed back unchanged.
        [Fact]
        public void ShrinkOSPartitionForRE_KeepsWinRePathWhenDiskUnknown()
        {
            CloudOSRIPar par = new CloudOSRIPar { csOsPartition = "C:\\", csWinrePartition = "R:\\" };
            WinreBuilder builder = new WinreBuilder(par);
            // A null, a negative and a zero disk number each give back csWinrePartition unchanged.
            Assert.Equal("R:\\", builder.ShrinkOSPartitionForRE(null));
            Assert.Equal("R:\\", builder.ShrinkOSPartitionForRE(-1));
            Assert.Equal("R:\\", builder.ShrinkOSPartitionForRE(0));
        }

        [Fact]
        public void Disklayouts_ReadsSchemaFile()
        {
            string dir = NewTempDir();
            try
            {
                string file = Path.Combine(dir, "partition_schema_manifest.xml");
                // The first layout is the default, with four partitions. The second has a
                // condition, a mode and a minimum version, and only the OS partition.
                File.WriteAllText(file,
                    "<disklayouts>" +
                    "<disklayout default=\"true\" mode=\"Normal\">" +
                    "<partition label=\"ESP\" type=\"SYSTEM\" kind=\"CALCULATE\" filesystem=\"FAT32\" size=\"500M\"/>" +
                    "<partition label=\"MSR\" type=\"RESERVED\" kind=\"CALCULATE\" size=\"16M\"/>" +
                    "<partition label=\"OS\" type=\"PRIMARY\" kind=\"EXPAND\" filesystem=\"NTFS\"/>" +
                    "<partition label=\"WINRETOOLS\" type=\"RECOVERY\" kind=\"SHRINK\" filesystem=\"NTFS\" size=\"990MB\"/>" +
                    "</disklayout>" +
                    "<disklayout condition=\"WIN10S\" mode=\"IRST\" minversion=\"1.2.0\">" +
                    "<partition label=\"OS\" type=\"PRIMARY\" kind=\"EXPAND\" filesystem=\"NTFS\"/>" +
                    "</disklayout>" +
                    "</disklayouts>");

                Disklayouts layouts;
                using (FileStream fs = File.OpenRead(file))
                {
                    layouts = (Disklayouts)new XmlSerializer(typeof(Disklayouts)).Deserialize(fs);
                }

                Assert.Equal(2, layouts.DisklayoutList.Count);
                Disklayout normal = layouts.DisklayoutList[0];
                Assert.True(normal.IsDefault);
                // The first layout has no condition attribute, so the property stays null.
                Assert.Null(normal.Condition);
                Assert.Equal(new[] { "ESP", "MSR", "OS", "WINRETOOLS" }, normal.PartionList.ConvertAll(p => p.Label));
                PartitionSchema winre = normal.PartionList[3];
                // The attribute text "RECOVERY", "SHRINK" and "NTFS" becomes the matching
                // PartitionTypeNames, PartitionKindNames and FileSystemConst values.
                Assert.Equal(PartitionTypeNames.RECOVERY, winre.Type);
                Assert.Equal(PartitionKindNames.SHRINK, winre.Kind);
                Assert.Equal(FileSystemConst.NTFS, winre.FileSystem);
                // Size stays the raw attribute text, unit included. The OS partition has no size
                // attribute, so its Size is null.
                Assert.Equal("990MB", winre.Size);
                Assert.Null(normal.PartionList[2].Size);

                Disklayout win10s = layouts.DisklayoutList[1];
                // The second layout has no default attribute, so IsDefault reads false.
                Assert.False(win10s.IsDefault);
                Assert.Equal("WIN10S", win10s.Condition);
                Assert.Equal("IRST", win10s.Mode);
                Assert.Equal("1.2.0", win10s.MinVersion);
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }

        // Here the only drive Mono reports is "/", so a plugged-in disk is made there.
        [Fact]
        public void GetOSRISysInfoPathFromPluggedInDisk_FindsManifestOnDrive()
        {
            string root = DriveInfo.GetDrives()[0].RootDirectory.FullName;
            string folder = Path.Combine(root, OSRISysInfoManifestParser.SYSINFO_FOLDER);
            // The folder must not exist beforehand. Otherwise the null check below would fail, and
            // the finally block would delete a folder this test did not create.
            Assert.False(Directory.Exists(folder), folder + " is in the way");
            Assert.Null(OSRISysInfoManifestParser.GetOSRISysInfoPathFromPluggedInDisk());
            try
            {
                Directory.CreateDirectory(folder);
                string manifest = Path.Combine(folder, OSRISysInfoManifestParser.SYSINFO_FILE_NAME);
                File.WriteAllText(manifest, "<sysinfo/>");
                // Once the manifest exists, the full path is returned: drive root, then
                // SYSINFO_FOLDER, then SYSINFO_FILE_NAME.
                Assert.Equal(manifest, OSRISysInfoManifestParser.GetOSRISysInfoPathFromPluggedInDisk());
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }
    }
}
