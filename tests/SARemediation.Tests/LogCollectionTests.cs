/*
 * Tests the log collection form on Mono, using the machine-wide folders the product writes to. The
 * first test sets the real product log folder aside and fills a fresh one. It then runs
 * CollectLogs into a temporary work folder and checks what was copied, what was skipped and what
 * was cleared, and restores the original folder afterwards. The other two tests force English
 * resources through reflection, show the form and pump its message loop. They check the initial
 * texts, and the button and progress bar state after the capture worker thread ends with a step
 * that throws.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using LogCollectionTool;
using Xunit;

namespace SARemediation.Tests
{
    public class LogCollectionTests
    {
        // Where the product writes its main-OS logs (ProgramData; /usr/share under Mono).
        private static readonly string ProductLogDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Torritix", "SARemediation", "log");

        [Fact]
        public void CollectLogs_CopiesProductLogsIntoWorkFolder_SkipsSecAndClearsOldRun()
        {
            // The form receives this folder through its constructor, and the test expects
            // GetLogCollectionDirectory to report it back unchanged.
            string tempDir = Path.Combine(Path.GetTempPath(), "lct_" + Guid.NewGuid().ToString("N"));
            // The folder is shared with the other programs' logs: set it aside so the run sees only these files.
            string aside = ProductLogDir + "_lct_" + Guid.NewGuid().ToString("N");
            // moved records whether a real log folder existed, so the finally block moves it back
            // only in that case.
            bool moved = Directory.Exists(ProductLogDir);
            if (moved) Directory.Move(ProductLogDir, aside);
            try
            {
                // sec holds a file that must not be copied; lct_sub checks that nested folders are
                // copied with their files.
                string secDir = Path.Combine(ProductLogDir, "sec");
                string subDir = Path.Combine(ProductLogDir, "lct_sub");
                Directory.CreateDirectory(secDir);
                Directory.CreateDirectory(subDir);
                File.WriteAllText(Path.Combine(ProductLogDir, "lct_agent.log"), "agent line");
                File.WriteAllText(Path.Combine(subDir, "lct_nested.log"), "nested line");
                File.WriteAllText(Path.Combine(secDir, "lct_secret.log"), "secret");
                // A read-only leftover of an earlier run must be cleared first.
                Directory.CreateDirectory(tempDir);
                string stale = Path.Combine(tempDir, "stale.txt");
                File.WriteAllText(stale, "old");
                // Marking the leftover read-only checks that clearing the old run also removes
                // files that a plain delete would refuse.
                File.SetAttributes(stale, FileAttributes.ReadOnly);

                LogExportForm form = new LogExportForm(tempDir);
                form.CollectLogs();

                Assert.Equal(tempDir, form.GetLogCollectionDirectory());
                Assert.False(File.Exists(stale));
                string[] files = Directory.GetFiles(tempDir, "*", SearchOption.AllDirectories);
                string agent = files.Single(f => f.EndsWith("lct_agent.log"));
                // The copied main-OS logs end up under a path containing "MainosLog" inside the
                // work folder, and their contents are unchanged.
                Assert.Contains("MainosLog", agent);
                Assert.Equal("agent line", File.ReadAllText(agent));
                Assert.Equal("nested line", File.ReadAllText(files.Single(f => f.EndsWith("lct_nested.log"))));
                Assert.DoesNotContain(files, f => f.EndsWith("lct_secret.log"));
            }
            finally
            {
                // The test's folder is deleted before the original is moved back, since
                // Directory.Move throws when the destination already exists.
                if (Directory.Exists(ProductLogDir)) Directory.Delete(ProductLogDir, true);
                if (moved) Directory.Move(aside, ProductLogDir);
                if (Directory.Exists(tempDir)) Directory.Delete(tempDir, true);
            }
        }

        // What Program.Main does before the form loads.
        private static void UseEnglishResources()
        {
            // Sets the internal static Culture of the generated resource class through reflection.
            // The texts then resolve to en-US whatever the machine's culture is, which the string
            // assertions rely on.
            typeof(LogExportForm).Assembly.GetType("LogCollectionTool.Resx.Resource")
                .GetProperty("Culture", BindingFlags.NonPublic | BindingFlags.Static)
                .SetValue(null, CultureInfo.GetCultureInfo("en-US"));
        }

        [Fact]
        public void Form_LoadsLocalizedTexts_AndCaptureButtonIsShown()
        {
            UseEnglishResources();
            using (LogExportForm form = new LogExportForm())
            {
                // Show followed by DoEvents lets the form's load handling run, so the texts and
                // control visibility are in place before they are read.
                form.Show();
                Application.DoEvents();
                Assert.Equal("Capture", form.Controls["CaptureBtn"].Text);
                Assert.Equal("Log Collection", form.Controls["CollectionName"].Text);
                Assert.Equal("SupportAssist", form.Controls["CollectTitle"].Text);
                Assert.False(form.RightToLeftLayout);
                Assert.False(form.Controls["logProgressBar"].Visible);
                form.Close();
            }
        }

        // Here the step that reads the event logs throws out of the collection (Mono has no event
        // log reader): the window must still end the run and offer the Finish button.
        [Fact]
        public void Capture_StepThrows_WindowShowsFinishAfterRun()
        {
            UseEnglishResources();
            // This is the form's default collection folder under ProgramData; the finally block
            // deletes it so no run leaves output behind.
            string workDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Torritix", "SARemediation", "LogCollect");
            using (LogExportForm form = new LogExportForm())
            {
                form.Show();
                Application.DoEvents();
                // What Capture does once the user picked the zip file.
                Thread worker = new Thread(form.LogThreadCallBack);
                typeof(LogExportForm).GetField("_logThread", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(form, worker);
                worker.Start();
                // Reproduces the UI state that Capture sets while a run is in progress, so the
                // assertions can show that the form reverses it when the run ends.
                form.Controls["logProgressBar"].Show();
                form.Controls["CaptureBtn"].Hide();
                // Keeps the message loop running while the worker is alive, so the form's updates
                // to its controls are processed before the assertions read them.
                while (worker.IsAlive)
                {
                    Application.DoEvents();
                    Thread.Sleep(10);
                }
                try
                {
                    Assert.True(form.Controls["CaptureBtn"].Visible);
                    Assert.Equal("Finish", form.Controls["CaptureBtn"].Text);
                    Assert.False(form.Controls["logProgressBar"].Visible);
                }
                finally
                {
                    form.Close();
                    if (Directory.Exists(workDir)) Directory.Delete(workDir, true);
                }
            }
        }
    }
}
