using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Xml.Linq;
using InstantRestore;
using Microsoft.Win32;
using SOSDataContract;
using TorritixExcaliburShare;
using Xunit;

namespace SARemediation.Tests
{
    /// <summary>
    /// PostOnce and TelemetryUtility run as their users start them, against the telemetry backend
    /// stand-in on 127.0.0.1 (the BackendUrl setting points there). Events TelemetryUtility posts
    /// are queued in the main OS telemetry folder, which these tests empty and restore.
    /// </summary>
    public class TelemetryTests : IDisposable
    {
        static readonly string MainOSQueue = Path.Combine(TelemetryPathInfo.TelemetryFolderInMainOS, "events.xml");
        readonly TelemetryBackendStub.Server _backend;
        readonly string _dir = Path.Combine(Path.GetTempPath(), "TelemetryTests" + Guid.NewGuid().ToString("N"));
        readonly object _oldUrl;
        readonly string _oldQueue;

        public TelemetryTests()
        {
            Directory.CreateDirectory(Path.Combine(_dir, "dsp"));
            Directory.CreateDirectory(Path.Combine(_dir, "esp"));
            // Port 0 makes the OS pick a free port. The listener is stopped again so the backend
            // can bind that same port.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            _backend = new TelemetryBackendStub.Server(port, Path.Combine(_dir, "received"));
            // This writes under HKLM. The previous URL is kept so Dispose can put it back.
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(ConfigurationData.TelemetryRegKey))
            {
                _oldUrl = key.GetValue(ConfigurationData.BackendUrlValueName);
                key.SetValue(ConfigurationData.BackendUrlValueName, _backend.Url);
            }
            _oldQueue = File.Exists(MainOSQueue) ? File.ReadAllText(MainOSQueue) : null;
            // Each test starts with no main OS queue, so it only sees the events it caused.
            File.Delete(MainOSQueue);
        }

        public void Dispose()
        {
            _backend.Stop();
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(ConfigurationData.TelemetryRegKey))
            {
                // The false argument means an absent value is no error; only the posting-disabled
                // test sets it.
                key.DeleteValue("DisableTelemetryPosting", false);
                // A URL that was absent before is removed rather than left pointing at this test's
                // port.
                if (_oldUrl == null) key.DeleteValue(ConfigurationData.BackendUrlValueName, false);
                else key.SetValue(ConfigurationData.BackendUrlValueName, _oldUrl);
            }
            if (_oldQueue == null) File.Delete(MainOSQueue);
            else File.WriteAllText(MainOSQueue, _oldQueue);
            Directory.Delete(_dir, true);
        }

        static int Run(string exe, string args, out string output)
        {
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, exe);
            bool mono = Type.GetType("Mono.Runtime") != null;
            // Under Mono the exe runs through the mono binary, with its quoted path as the first
            // argument.
            ProcessStartInfo psi = new ProcessStartInfo(mono ? "mono" : path, (mono ? "\"" + path + "\" " : "") + args)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            // MONO_IOMAP=all lets Mono resolve backslash and case-mismatched paths used by the
            // tools.
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            using (Process p = Process.Start(psi))
            {
                // Output is read to the end before waiting, so the child can't block on a full
                // pipe. After 60000 ms the test fails.
                output = p.StandardOutput.ReadToEnd();
                Assert.True(p.WaitForExit(60000), exe + " did not end");
                return p.ExitCode;
            }
        }

        int PostOnce(string args)
        {
            string output;
            return Run("PostOnce.exe", args, out output);
        }

        static XElement[] Queued(string file)
        {
            return File.Exists(file) ? XElement.Load(file).Elements("Event").ToArray() : new XElement[0];
        }

        XElement[] Received()
        {
            // The backend saves each body as received-1.xml, received-2.xml, and so on in arrival
            // order, so Count bounds the range.
            return Enumerable.Range(1, _backend.Count).Select(n => XElement.Load(Path.Combine(_dir, "received", "received-" + n + ".xml"))).ToArray();
        }

        [Fact]
        public void PostOnce_RMAGENT_PostsOneSelfUninstallEventAndCleansInstantRestore()
        {
            string log = Path.Combine(MainOSContents.MainOSLogDir, "PostOnce.log");
            // Only log text written after this offset is checked, so lines from earlier runs can't
            // satisfy the assertion.
            long logStart = File.Exists(log) ? new FileInfo(log).Length : 0;
            // The backend is started before PostOnce, so the event is posted at once instead of
            // queued.
            _backend.Start();

            Assert.Equal(0, PostOnce(string.Format("/d \"{0}\" /e \"{1}\" /v RMAGENT", Path.Combine(_dir, "dsp"), Path.Combine(_dir, "esp"))));

            XElement ev = Received().Single();
            Assert.Equal("AgentOperation", (string)ev.Attribute("Type"));
            Assert.Equal("SELF_UNINSTALL", (string)ev.Attribute("Operation"));
            Assert.Empty(Queued(Path.Combine(_dir, "dsp", "telemetry", "events.xml")));
            // The last posted event is also kept in the main OS folder, with the same Id.
            Assert.Equal((string)ev.Attribute("Id"), (string)XElement.Load(TelemetryPathInfo.last_Event_fullpath_mainos).Attribute("Id"));
            // Instant Restore removal runs for RMAGENT; here the engine's setup fails and is logged.
            Assert.Contains("Failed to uninstall Instant Restore", File.ReadAllText(log).Substring((int)logStart));
        }

        [Fact]
        public void InstantRestoreConfig_ReadsAndWritesTheConfigFileKeys()
        {
            string json = "{\"installed\":1,\"mode\":\"eco\",\"systemimage\":\"D:\\\\image.wim\",\"snapshotpath\":\"D:\\\\Snapshots\"}";
            DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(InstantRestoreConfig));

            InstantRestoreConfig config = (InstantRestoreConfig)serializer.ReadObject(new MemoryStream(Encoding.UTF8.GetBytes(json)));
            Assert.True(config.IsInstalled);
            Assert.Equal(SmartRepairToolsWrapper.SnapshotsMode.Eco, config.CurrentSnapshotsMode);
            Assert.Equal(@"D:\Snapshots", config.SnapshotPath);

            MemoryStream written = new MemoryStream();
            serializer.WriteObject(written, config);
            Assert.Equal(json, Encoding.UTF8.GetString(written.ToArray()));
        }

        [Fact]
        public void TelemetryUtility_PostsWhatStayedQueuedAndExits0()
        {
            // The support partition mount point doesn't exist and can't be mounted here, so the
            // event goes to the main OS folder; with the backend down it stays queued.
            Assert.Equal(0, PostOnce(string.Format("/d \"{0}\" /v RMPLUGIN", Path.Combine(_dir, "none", "dsp"))));
            XElement queued = Queued(MainOSQueue).Single();
            // The backend isn't started yet, so nothing has arrived and the event stays in the
            // main OS queue.
            Assert.Equal(0, _backend.Count);

            _backend.Start();
            string output;
            // The arguments are app name, version and send cap. A cap of 5 leaves room for the one
            // queued event.
            Assert.Equal(0, Run("TelemetryUtility.exe", "App 1.0 5", out output));

            Assert.Equal((string)queued.Attribute("Id"), (string)Received().Single().Attribute("Id"));
            Assert.Equal("PluginOperation", (string)queued.Attribute("Type"));
            Assert.Empty(Queued(MainOSQueue));
        }

        [Fact]
        public void TelemetryUtility_SendCapStopsRetriesAndKeepsTheQueue()
        {
            Assert.Equal(0, PostOnce(string.Format("/d \"{0}\" /v RMHELPAPP", Path.Combine(_dir, "none", "dsp"))));
            // Every post gets HTTP 500, so the only thing that ends the retries is the cap.
            _backend.Status = 500;
            _backend.Start();

            string output;
            Assert.Equal(0, Run("TelemetryUtility.exe", "App 1.0 1", out output));

            // Stopped once the send count passed the cap of 1: the backend got two failed posts
            // and the event is still queued.
            Assert.Equal(2, _backend.Count);
            Assert.Equal("HelpToolOperation", (string)Queued(MainOSQueue).Single().Attribute("Type"));
        }

        [Fact]
        public void TelemetryUtility_PostsNothingWhenPostingIsDisabled()
        {
            Assert.Equal(0, PostOnce(string.Format("/d \"{0}\" /v RMAGENT", Path.Combine(_dir, "none", "dsp"))));
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(ConfigurationData.TelemetryRegKey))
                key.SetValue("DisableTelemetryPosting", 1);
            _backend.Start();

            string output;
            Assert.Equal(0, Run("TelemetryUtility.exe", "App 1.0 5", out output));

            Assert.Equal(0, _backend.Count);
            Assert.Single(Queued(MainOSQueue));
        }

        [Fact]
        public void PostOnce_ParsesOptionsLooselyAndSendsOnlyKnownEvents()
        {
            string output;
            // With no arguments, PostOnce prints its usage and exits 0.
            Assert.Equal(0, Run("PostOnce.exe", "", out output));
            Assert.Contains("RMAGENT   Uninstall agent", output);

            _backend.Start();
            string dsp = Path.Combine(_dir, "dsp");
            // An unknown event name posts nothing and is not an error.
            Assert.Equal(0, PostOnce(string.Format("/v BOGUS /d \"{0}\"", dsp)));
            Assert.Equal(0, _backend.Count);

            // Leading slashes are trimmed, case is ignored and unknown options are skipped.
            Assert.Equal(0, PostOnce(string.Format("//D \"{0}\" stray /ZZ V RMPLUGIN", dsp)));
            Assert.Equal("PluginOperation", (string)Received().Single().Attribute("Type"));
        }

        [Fact]
        public void PostOnce_SendsEventsLeftQueuedBeforeItsOwn()
        {
            string dsp = Path.Combine(_dir, "dsp");
            // The backend isn't running, so this event stays queued under dsp\telemetry.
            Assert.Equal(0, PostOnce(string.Format("/d \"{0}\" /v RMAGENT", dsp)));
            Assert.Single(Queued(Path.Combine(dsp, "telemetry", "events.xml")));

            _backend.Start();
            // This run sends the leftover event first, then its own. Received keeps arrival order,
            // so the order is checked.
            Assert.Equal(0, PostOnce(string.Format("/d \"{0}\" /v RMPLUGIN", dsp)));

            Assert.Equal(new[] { "AgentOperation", "PluginOperation" }, Received().Select(e => (string)e.Attribute("Type")));
            Assert.Empty(Queued(Path.Combine(dsp, "telemetry", "events.xml")));
        }
    }
}
