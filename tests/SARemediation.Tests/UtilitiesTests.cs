using System;
using System.Linq;
using Microsoft.Win32;
using utilities;
using Xunit;

namespace SARemediation.Tests
{
    public class UtilitiesTests : IDisposable
    {
        const string Root = @"Software\SARemediation.UtilitiesTests";
        readonly RegistryKey _key;

        public UtilitiesTests()
        {
            // Any tree left by an aborted run is removed first. The false argument means a missing
            // tree is no error.
            Registry.CurrentUser.DeleteSubKeyTree(Root, false);
            _key = Registry.CurrentUser.CreateSubKey(Root);
        }

        public void Dispose()
        {
            _key.Close();
            Registry.CurrentUser.DeleteSubKeyTree(Root, false);
        }

        [Fact]
        public void RegistryJob_CreatesSetsChecksAndDeletes()
        {
            Assert.True(RegistryHelper.CreateSubKey(_key, "Job"));
            using (RegistryKey job = _key.OpenSubKey("Job", true))
            {
                Assert.True(RegistryHelper.SetKeyValue(job, "Version", "1.2.3", "String"));
                Assert.True(RegistryHelper.SetKeyValue(job, "Count", "7", "DWord"));
                Assert.True(RegistryHelper.IsKeyValueEqual(job, "Version", "1.2.3", "string"));
                // Value and subkey names are matched regardless of case ("COUNT", "job").
                Assert.True(RegistryHelper.IsKeyValueExist(job, "COUNT"));
            }
            Assert.True(RegistryHelper.IsSubKeyExist(_key, "job"));

            // Each path ends in the item to delete: the value Count first, then the key Job.
            RegistryHelper.DeleteRegistry(new[]
            {
                Tuple.Create(Root + @"\Job\Count", RegistryHive.CurrentUser, RegistryView.Default),
                Tuple.Create(Root + @"\Job", RegistryHive.CurrentUser, RegistryView.Default),
            });
            Assert.False(RegistryHelper.IsSubKeyExist(_key, "Job"));
        }

        /// <summary>
        /// DWord accepts 4294967295 but rejects -1, so its range is unsigned 32-bit. QWord takes
        /// negative 64-bit values.
        /// </summary>
        [Theory]
        [InlineData("String", "Abc", "abc", true)]
        [InlineData("ExpandString", "C:\\x", "c:\\X", true)]
        [InlineData("Binary", "bytes", "bytes", true)]
        [InlineData("DWord", "2147483647", "2147483647", true)]
        [InlineData("DWord", "4294967295", "4294967295", true)]
        [InlineData("DWord", "5", "6", false)]
        [InlineData("MultiString", "a,b,c", "a,b,c", true)]
        [InlineData("QWord", "-9000000000", "-9000000000", true)]
        public void SetKeyValue_RoundTripsEachKind(string kind, string value, string compareTo, bool equal)
        {
            Assert.True(RegistryHelper.SetKeyValue(_key, "V", value, kind));
            Assert.Equal(equal, RegistryHelper.IsKeyValueEqual(_key, "V", compareTo, kind));
            // A value compared under a different kind never matches, even with equal text. String
            // is paired with ExpandString so the kinds always differ.
            Assert.False(RegistryHelper.IsKeyValueEqual(_key, "V", compareTo, kind == "String" ? "ExpandString" : "String"));
        }

        [Fact]
        public void SetKeyValue_RejectsUnparsableAndEmpty()
        {
            Assert.False(RegistryHelper.SetKeyValue(_key, "D", "-1", "DWord"));
            // Whitespace-only text counts as empty and is refused.
            Assert.False(RegistryHelper.SetKeyValue(_key, "S", " ", "String"));
            // A rejected set leaves no value behind.
            Assert.False(RegistryHelper.IsKeyValueExist(_key, "D"));
        }

        [Fact]
        public void RenameAndCopy_MoveTreesAndKeepKinds()
        {
            using (RegistryKey src = _key.CreateSubKey(@"Src\Child"))
            {
                src.SetValue("Q", 42L, RegistryValueKind.QWord);
            }
            using (RegistryKey src = _key.CreateSubKey("Src"))
            {
                src.SetValue("E", @"%HOME%\bin", RegistryValueKind.ExpandString);
            }
            // The copy is made before the rename, so Copy gets the original Src tree.
            Assert.True(RegistryHelper.CopyKey(_key, "Src", "Copy"));
            Assert.True(RegistryHelper.RenameSubKey(_key, "Src", "Moved"));
            // Names are lowercased first, so the test doesn't depend on the case the registry
            // returns.
            Assert.Equal(new[] { "copy", "moved" }, _key.GetSubKeyNames().Select(n => n.ToLowerInvariant()).OrderBy(n => n).ToArray());
            using (RegistryKey moved = _key.OpenSubKey(@"Moved\Child", true))
            {
                Assert.Equal(RegistryValueKind.QWord, moved.GetValueKind("Q"));
                // Renaming a value keeps its QWord kind and removes the old name.
                Assert.True(RegistryHelper.RenameValue(moved, "Q", "R"));
                Assert.Equal(new[] { "R" }, moved.GetValueNames());
                Assert.True(RegistryHelper.IsKeyValueEqual(moved, "R", "42", "QWord"));
                // A missing source value gives false rather than an exception.
                Assert.False(RegistryHelper.RenameValue(moved, "Missing", "X"));
            }
            using (RegistryKey moved = _key.OpenSubKey("Moved", true))
            {
                Assert.True(RegistryHelper.IsKeyValueEqual(moved, "E", @"%HOME%\bin", "ExpandString"));
                Assert.True(RegistryHelper.RenameValue(moved, "E", "F"));
                Assert.True(RegistryHelper.IsKeyValueEqual(moved, "F", @"%HOME%\bin", "ExpandString"));
            }
            Assert.False(RegistryHelper.CopyKey(_key, "Missing", "Copy2"));
            Assert.False(RegistryHelper.RenameSubKey(_key, "Missing", "Other"));
        }

        [Fact]
        public void RunOnce_ReportsWhetherTheEntryWasWritten()
        {
            const string name = "SARemediation.UtilitiesTests";
            // Both results are compared with what HKLM RunOnce holds afterwards, so the test holds
            // with or without write access there.
            bool added = RegistryHelper.AddAppToStartup(name, "/bin/true");
            bool addedLocalMachine = RegistryHelper.AddLocalMachineRunOnce(name, "/bin/true");
            object written = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\RunOnce", name, null);
            // The entry is removed before asserting, so a failed assertion leaves nothing behind.
            RegistryHelper.RemoveAppFromStartup(name);
            Assert.Equal(written != null, added);
            Assert.Equal(written != null, addedLocalMachine);
        }

        [Theory]
        [InlineData("10.0.19041.1", "10.0.19041.928", true)]
        [InlineData("10.0", "10.0.0", false)]
        [InlineData("abc", "abc", true)]
        public void CompareOSVersionWithoutRevision_IgnoresOnlyRevision(string a, string b, bool expected)
        {
            Assert.Equal(expected, OSUtilities.CompareOSVersionWithoutRevision(a, b));
        }
    }
}
