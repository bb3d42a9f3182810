/*
 * Tests the MainMailBox instance obtained from GetInstance, pointed at a copy of a JSON fixture in
 * a per-test temporary folder. Each test loads the fixture first, then drives setters, Save,
 * Export2LocalFile and LoadMailboxData. It reads the values back to check round trips, the header
 * and signature check, size and field limits, and the merge order of network lists. The mailbox is
 * disposed and the folder deleted after each test, since every test reuses the same mailbox object
 * through GetInstance. A few tests go straight to Storage, KeyboardInfo and
 * Utils.GetModifiedBytePages without using the loaded data.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Mailbox;
using utilities;
using Xunit;

namespace SARemediation.Tests
{
    public class MailboxTests : IDisposable
    {
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "MailboxTests_" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Each test instance takes the mailbox from GetInstance and disposes it in Dispose. A
        /// later GetInstance call still gives a mailbox that can load data, as the Dispose test
        /// shows.
        /// </summary>
        private readonly MainMailBox _mb = MainMailBox.GetInstance();

        public MailboxTests()
        {
            Directory.CreateDirectory(_dir);
        }

        public void Dispose()
        {
            _mb.Dispose();
            Directory.Delete(_dir, true);
        }

        // An empty mailbox saved as JSON (header + payload), as the local-file debug switch keeps it.
        private string LoadFixture(string name = "mailbox.data", string fixture = "mailbox.json.data")
        {
            string file = Path.Combine(_dir, name);
            // The fixture is copied from MailboxTestData next to the test assembly, so saves and
            // deletes only touch the copy. The load must succeed, or the test stops here.
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MailboxTestData", fixture), file);
            Assert.True(_mb.LoadMailboxData(false, file));
            return file;
        }

        private static WindowsUserSettings LocalUser(string sid, string name, string password)
        {
            // Local accounts are named with a ".\" prefix plus the user name, and always get the
            // Admin role.
            return new WindowsUserSettings(sid, null, name, UserRole.Admin, 1033, 1033, new WinAcctLocal(@".\" + name, password));
        }

        private void Fill()
        {
            // The spaces around the name are trimmed; AssertFilled expects "PC-01".
            Assert.Equal(Results.Success, _mb.SetHostName(" PC-01 "));
            // Bob's account is an MSA account with an email, and his local user name is the third
            // argument "bob", not "Bob".
            Assert.Equal(Results.Success, _mb.SetWindowsUsers(new List<WindowsUserSettings> {
                LocalUser("S-1-5-21-1001", "alice", "pa55word"),
                new WindowsUserSettings("S-1-5-21-1002", "Bob", "bob", UserRole.User, 1031, 1031, new WinAcctMSA("bob@example.com", "b0b")) }));
            _mb.AddWifiNetwork(new WifiNetwork("HomeAP", "wifi-secret", WifiSecurity.WPA2PSK));
            _mb.AddWiredNetwork(new IPV4Configuration(false, 0x001A2B3C4D5EUL, new List<uint> { 0x08080808 }, 0x0A000002, 0xFFFFFF00, 0x0A000001));
            _mb.SetWinVersion(new WindowsVersionInfo("Windows 10 Pro", "6.3", "19045", "Professional", @"C:\Windows", @"C:\Windows", "10", "0", "Windows 10"));
            _mb.SetTimeZone(TimeZoneInfo.CreateCustomTimeZone("Test Zone", TimeSpan.FromHours(8), "Test Zone", "Test Zone"));
            _mb.SetLocale(2052);
            _mb.SetSOSRepairSessionID(7);
            _mb.SetSOSRepairStatus(SosRepairStatus.Passed);
            _mb.SetSOSRepairAttempts(2);
            _mb.SetHasUserAcceptedEULAFlag(true);
            _mb.SetWebPortalURL("https://127.0.0.1/portal");
        }

        /// <summary>
        /// withSecrets selects the expected passwords: the real ones, or "" when private data was
        /// excluded on export. A null password is treated as "" through ??.
        /// </summary>
        private void AssertFilled(bool withSecrets)
        {
            Assert.Equal("PC-01", _mb.GetHostName());
            List<WindowsUserSettings> users = _mb.GetWindowsUsers();
            Assert.Equal(new[] { "alice", "bob" }, users.Select(u => u.LocalUserName));
            Assert.Equal(withSecrets ? "pa55word" : "", ((WinAcctLocal)users[0].AccountInfo).Password ?? "");
            Assert.Equal("bob@example.com", ((WinAcctMSA)users[1].AccountInfo).Email);
            WifiNetwork wifi = _mb.GetWifiNetworks().Single();
            Assert.Equal("HomeAP", wifi.SSID);
            Assert.Equal(withSecrets ? "wifi-secret" : "", wifi.Password ?? "");
            IPV4Configuration wired = _mb.GetIpv4Configurations().Single();
            Assert.Equal(new uint[] { 0x0A000002, 0xFFFFFF00, 0x0A000001 }, new[] { wired.IP, wired.Mask, wired.Gateway });
            Assert.Equal(0x001A2B3C4D5EUL, wired.MacAddress);
            Assert.Equal("19045", _mb.GetWinVersion().CurrentBuildNumber);
            Assert.Equal(TimeSpan.FromHours(8), _mb.GetTimeZone().BaseUtcOffset);
            Assert.Equal(2052, _mb.GetLocale());
            Assert.Equal(7u, _mb.GetSOSRepairSessionID());
            Assert.Equal(SosRepairStatus.Passed, _mb.GetSOSRepairStatus());
            Assert.Equal(2u, _mb.GetSOSRepairAttempts());
            Assert.True(_mb.HasUserAcceptedEULA());
        }

        [Fact]
        public void LocalJsonMailbox_ChangesSurviveSaveAndReload()
        {
            string file = LoadFixture();
            Fill();
            Assert.True(_mb.IsDirty());
            // The save writes the file and clears the dirty flag. The file starts with the
            // json:1.0: header and contains neither password as plain text. The reload below still
            // returns both passwords, so they are stored in some other form.
            Assert.True(_mb.Save(true, false));
            Assert.False(_mb.IsDirty());
            string text = Encoding.UTF8.GetString(File.ReadAllBytes(file));
            Assert.StartsWith("json:1.0:", text);
            Assert.DoesNotContain("wifi-secret", text);
            Assert.DoesNotContain("pa55word", text);

            Assert.True(_mb.LoadMailboxData(false, file));
            Assert.Equal(MailboxType.Json, _mb.GetLoadedFormat());
            AssertFilled(true);
        }

        [Fact]
        public void ResetData_DeletesTheLocalFileAndEmptiesTheMailbox()
        {
            string file = LoadFixture();
            Fill();
            Assert.Equal(Results.Success, _mb.ResetData());
            Assert.False(File.Exists(file));
            // After ResetData the host name reads as an empty string and the user list as null.
            // Loading the deleted file then fails.
            Assert.Equal("", _mb.GetHostName());
            Assert.Null(_mb.GetWindowsUsers());
            Assert.False(_mb.LoadMailboxData(false, file));
        }

        [Theory]
        [InlineData(MailboxType.ProtoBuffer, "gpb", false)]
        [InlineData(MailboxType.ProtoBuffer, "gpb", true)]
        [InlineData(MailboxType.Json, "json", false)]
        [InlineData(MailboxType.Json, "json", true)]
        public void Export_ReadsBackThroughTheStorageLayer(MailboxType type, string format, bool excludePrivate)
        {
            LoadFixture();
            Fill();
            string export = Path.Combine(_dir, "export." + format);
            // The export uses the chosen format. Its first bytes are the format tag followed by
            // ":1.0:"; for example gpb:1.0: or json:1.0:. Only the first 12 bytes are decoded for
            // the StartsWith check.
            Assert.True(_mb.Export2LocalFile(export, type, excludePrivate));
            Assert.StartsWith(format + ":1.0:", Encoding.ASCII.GetString(File.ReadAllBytes(export), 0, 12));
            AssertFilled(true); // the mailbox in memory keeps its secrets and users

            // Loading the export switches the mailbox's loaded format to the exported type. The
            // secrets survive only when the export did not exclude private data.
            Assert.True(_mb.LoadMailboxData(false, export));
            Assert.Equal(type, _mb.GetLoadedFormat());
            AssertFilled(!excludePrivate);
        }

        /// <summary>
        /// A Storage whose stored bytes are always empty, which lets a test save over data shorter
        /// than a header and capture the bytes that would be written.
        /// </summary>
        private class BlankStorage : Storage
        {
            public byte[] Written;
            protected override byte[] GetBytes() { return new byte[0]; }
            protected override Results SaveTo(byte[] bytes) { Written = bytes; return Results.Success; }
            public override Results Reset(bool forceReset = false) { return Results.Success; }
        }

        [Fact]
        public void Save_WritesOverStoredDataShorterThanAHeader()
        {
            LoadFixture();
            BlankStorage storage = new BlankStorage(); // as a blank NVRAM mailbox reads before its first save
            // Saving over empty stored data succeeds, and the written bytes start with the
            // gpb:1.0: header.
            Assert.Equal(Results.Success, storage.Save(_mb));
            Assert.StartsWith("gpb:1.0:", Encoding.ASCII.GetString(storage.Written, 0, 8));
        }

        [Fact]
        public void Load_DataWithoutTheOptionalRepairSession()
        {
            // This fixture has no repair session: the session ID reads as 0, yet the repair status
            // can still be set and read back.
            LoadFixture(fixture: "mailbox.norepair.json.data");
            Assert.Equal(0u, _mb.GetSOSRepairSessionID());
            Assert.Equal(Results.Success, _mb.SetSOSRepairStatus(SosRepairStatus.Inprogress));
            Assert.Equal(SosRepairStatus.Inprogress, _mb.GetSOSRepairStatus());
        }

        [Fact]
        public void Load_RejectsDataThatFailsTheHeaderCheck()
        {
            string file = LoadFixture();
            byte[] good = File.ReadAllBytes(file);
            // Overwrites the fixture copy with the given bytes and asserts whether LoadMailboxData
            // accepts them.
            Action<byte[], bool> check = (bytes, expected) =>
            {
                File.WriteAllBytes(file, bytes);
                Assert.Equal(expected, _mb.LoadMailboxData(false, file));
            };
            byte[] tampered = (byte[])good.Clone();
            // Flipping bit 0x20 of the third-to-last byte changes the payload while the stored
            // signature stays the same, so the check must fail.
            tampered[good.Length - 3] ^= 0x20; // payload changed, signature kept
            check(tampered, false);
            check(good.Take(good.Length - 1).ToArray(), false); // shorter than PayloadLength
            check(good.Take(40).ToArray(), false); // no full header
            byte[] newerSecureNo = (byte[])good.Clone();
            // The search for '1' is limited to the first 64 bytes, so only a header character
            // changes and the payload is untouched.
            newerSecureNo[Array.LastIndexOf(good.Take(64).ToArray(), (byte)'1')] = (byte)'2';
            check(newerSecureNo, false);
            check(good.Concat(new byte[100]).ToArray(), true); // trailing bytes are ignored
        }

        [Fact]
        public void Save_SkipsTheWriteWhenNothingChangedAndShrinksOnOverflow()
        {
            string file = LoadFixture();
            DateTime old = new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            // The file's time is moved back first, so an unchanged timestamp after Save shows that
            // nothing was written.
            File.SetLastWriteTimeUtc(file, old);
            Assert.True(_mb.Save(true, false));
            Assert.Equal(old, File.GetLastWriteTimeUtc(file));

            // 12 users and 12 networks with long fields don't fit the 12 KB local file: networks go first.
            _mb.SetWindowsUsers(Enumerable.Range(0, 12).Select(i => LocalUser("S-1-5-21-" + i + new string('9', 40), "user" + i + new string('u', 50), new string('p', 120))).ToList());
            // Each SSID is 31 or 32 characters, under the 33-character limit, and each password is
            // 64 characters.
            _mb.AddWifiNetworkList(Enumerable.Range(0, 12).Select(i => new WifiNetwork("AP" + i + new string('s', 28), new string('w', 64))).ToList());
            Assert.True(_mb.Save(true, false));
            Assert.True(new FileInfo(file).Length <= 12 * 1024);
            // Networks are trimmed to between 1 and 11 entries while all 12 users are kept, so the
            // file ends up at 12 KB or less.
            Assert.InRange(_mb.GetWifiNetworks().Count, 1, 11);
            Assert.Equal(12, _mb.GetWindowsUsers().Count);
        }

        [Fact]
        public void FieldLimits_AreEnforcedBySetters()
        {
            LoadFixture();
            Assert.Equal(Results.Success, _mb.SetHostName("keep"));
            // A 256-character host name still returns Success but leaves the stored name "keep"
            // unchanged.
            Assert.Equal(Results.Success, _mb.SetHostName(new string('h', 256)));
            Assert.Equal("keep", _mb.GetHostName());
            // In order: a 33-character SSID, a duplicate SSID, 13 users, a duplicate SID and a
            // 65-character user name are each refused with their own code.
            Assert.Equal(Results.StringOverflow, _mb.SetWifiNetworks(new List<WifiNetwork> { new WifiNetwork(new string('s', 33), "x") }));
            Assert.Equal(Results.Existed, _mb.SetWifiNetworks(new List<WifiNetwork> { new WifiNetwork("A", "x"), new WifiNetwork("A", "y") }));
            Assert.Equal(Results.Overflow, _mb.SetWindowsUsers(Enumerable.Range(0, 13).Select(i => LocalUser("S-" + i, "u" + i, "p")).ToList()));
            Assert.Equal(Results.Existed, _mb.SetWindowsUsers(new List<WindowsUserSettings> { LocalUser("S-1", "a", "p"), LocalUser("S-1", "b", "p") }));
            Assert.Equal(Results.StringOverflow, _mb.SetWindowsUsers(new List<WindowsUserSettings> { LocalUser("S-1", new string('n', 65), "p") }));
            // None of the refused user lists were stored, so the users still read as null.
            Assert.Null(_mb.GetWindowsUsers());
        }

        [Fact]
        public void NetworkMergeRules_KeepTheNewestFirstWithinTheLimits()
        {
            LoadFixture();
            _mb.AddWifiNetworkList(Enumerable.Range(0, 5).Select(i => new WifiNetwork("Old" + i, "p", WifiSecurity.WPA2PSK, false, false)).ToList());
            List<WifiNetwork> incoming = Enumerable.Range(0, 10).Select(i => new WifiNetwork("New" + i, "p")).ToList();
            incoming.Add(new WifiNetwork("Old1", "q", WifiSecurity.WPA2PSK, true, false));
            // The merged list puts the incoming networks first, in their order, including Old1 in
            // its incoming place. Stored networks that were not in the list follow. With 12 kept,
            // Old0 survives and Old2 to Old4 are dropped.
            _mb.AddWifiNetworkList(incoming, false);
            List<WifiNetwork> wifis = _mb.GetWifiNetworks();
            Assert.Equal(incoming.Select(w => w.SSID).Concat(new[] { "Old0" }), wifis.Select(w => w.SSID));
            Assert.False(wifis.Single(w => w.SSID == "Old1").AutoConnect); // the stored flag is kept
            // The two adds differ only in the proxy flag; the second, with the proxy disabled,
            // must replace the first.
            _mb.AddWifiNetwork(new WifiNetwork("Old1", "q", WifiSecurity.WPA2PSK, false, false, "", new ProxyConfiguration(true, "proxy")), false);
            _mb.AddWifiNetwork(new WifiNetwork("Old1", "q", WifiSecurity.WPA2PSK, false, false, "", new ProxyConfiguration(false, "proxy")), false);
            Assert.False(_mb.GetWifiNetworks().Single(w => w.SSID == "Old1").WifiProxy.enableProxy); // disabling the proxy is a change

            // A single add puts the new network at the front and drops the last one, so the count
            // stays at 12.
            _mb.AddWifiNetwork(new WifiNetwork("Newest", "p"));
            Assert.Equal(new[] { "Newest", "New0" }, _mb.GetWifiNetworks().Take(2).Select(w => w.SSID));
            Assert.Equal(12, _mb.GetWifiNetworks().Count);

            // Starts from an empty wired list. Three configurations with the same MAC are added,
            // and only the first two IPs are kept, in the order they were added.
            _mb.CleanCachedWiredIPColloection();
            foreach (uint ip in new uint[] { 0x0A000002, 0x0A000003, 0x0A000004 })
            {
                _mb.AddWiredNetwork(new IPV4Configuration(true, 0x001A2B3C4D5EUL, null, ip, 0xFFFFFF00, 0x0A000001));
            }
            Assert.Equal(new uint[] { 0x0A000002, 0x0A000003 }, _mb.GetIpv4Configurations().Select(c => c.IP));
        }

        [Fact]
        public void Dispose_DropsUsersHoldingTheProtectPasswordAndFlushes()
        {
            string file = LoadFixture();
            // The fourth argument turns on periodic flushing, as the existing comment notes for
            // GetInstance.
            _mb.LoadMailboxData(false, file, false, true); // periodic flushing on, as GetInstance loads
            // Clears the private static flag so that the step guarded once per process runs again
            // in this test.
            typeof(MainMailBox).GetField("_validated", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false); // once per process
            _mb.SetWindowsUsers(new List<WindowsUserSettings> {
                LocalUser("S-1-5-21-1", "keep", "secret"),
                LocalUser("S-1-5-21-2", "protect", "_TBAL_{68EDDCF5-0AEB-4C28-A770-AF5302ECA3C9}") });
            // Dispose writes the users to the file. Reloading shows that the user holding the
            // protect password is not saved.
            _mb.Dispose();

            using (MainMailBox fresh = MainMailBox.GetInstance())
            {
                Assert.True(fresh.LoadMailboxData(false, file));
                Assert.Equal(new[] { "keep" }, fresh.GetWindowsUsers().Select(u => u.LocalUserName));
            }
        }

        [Fact]
        public void KeyboardLayoutNames_ResolveToTheirWindowsLayoutIDs()
        {
            // Display names resolve to fixed layout IDs. A name with a "_#" ID suffix maps both
            // ways between the name and the ID.
            Assert.Equal(66688, KeyboardInfo.DisplayName2ID("Uyghur"));
            Assert.Equal(1079, KeyboardInfo.DisplayName2ID("Georgian_#1079"));
            Assert.Equal("Georgian_#1079", KeyboardInfo.ID2DisplayName(1079));
            Assert.Equal(328712, KeyboardInfo.DisplayName2ID("Greek Latin"));
            Assert.Equal(1170, KeyboardInfo.DisplayName2ID("Central Kurdish"));
        }

        [Fact]
        public void ModifiedPages_AreFullPaddedPagesThatDiffer()
        {
            byte[] old = Enumerable.Repeat((byte)1, 12).ToArray();
            byte[] changed = Enumerable.Repeat((byte)1, 10).ToArray();
            changed[5] = 9;
            // With 4-byte pages, the 10 new bytes form pages 0 to 2, and the last page is padded
            // with zeros to [1, 1, 0, 0]. Page 0 matches the old bytes and is left out. Page 1
            // differs at byte 5, and page 2 differs through its padding. With no old data, every
            // page is returned.
            SortedDictionary<int, List<byte>> pages = Utils.GetModifiedBytePages(changed, old, 4, 0);
            Assert.Equal(new[] { 1, 2 }, pages.Keys);
            Assert.Equal(new byte[] { 1, 9, 1, 1 }, pages[1]);
            Assert.Equal(new byte[] { 1, 1, 0, 0 }, pages[2]);
            Assert.Equal(new[] { 0, 1, 2 }, Utils.GetModifiedBytePages(changed, null, 4, 0).Keys);
        }
    }
}
