using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Resources;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.IO.Compression;
using LogWrapper;
using utilities;
using Mailbox;
using LogCollectionTool.Resx;
using System.Linq;
using System.Xml.Linq;
using TorritixExcaliburShare;

namespace LogCollectionTool
{
    /// <summary>
    /// Each instance drives captures for one fixed folder layout: the path fields are readonly and
    /// set in the constructors, so work_dir_base cannot be changed after construction.
    /// </summary>
    public class LogExportForm : Form
    {
        /// <summary>
        /// Machine-wide application data folder. The SOS log, settings, update log and LogCollect
        /// work folders below are all rooted here.
        /// </summary>
        private static readonly string common_application_data_dir = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        /// <summary>
        /// Drive root of the main OS partition, as reported by OSUtilities.
        /// CollectLogsImpl(LogSource) joins each LogSource.SourceDirectory to it.
        /// </summary>
        private static readonly string osRootDir = utilities.OSUtilities.GetMainOSPartitionLetter();
        /// <summary>
        /// srv_file and srv_mfg_path are bare file names. CollectSDR looks for them at the system
        /// drive root and writes each one into dest_work_path under the same name.
        /// </summary>
        private const string srv_file = "torritix.sdr";
        private const string srv_mfg_path = "mfg.sdr";

        /// <summary>
        /// Static but not readonly. CollectCloudSOSLog copies the data and logs folders found
        /// directly under it.
        /// </summary>
        private static string CloudSOSBaseDir = Path.Combine(common_application_data_dir, "Torritix", "SARemediation", "cloudsos");
        private static readonly string main_os_sos_log_dir = Path.Combine(common_application_data_dir, "Torritix", "SARemediation", "log");
        private static readonly string settings_dir_base = Path.Combine(common_application_data_dir, "Torritix", "SARemediation", "settings");
        private static readonly string main_os_du_log_dir = Path.Combine(common_application_data_dir, "Torritix", "Update", "logs");

        /// <summary>
        /// An instance field so that the tempDir constructor can replace it. Every dest_, mnt_ and
        /// exp_ path is built from it, and SaveAllLogsIntoZipArchive deletes the whole tree both
        /// before and after a capture.
        /// </summary>
        private readonly string work_dir_base = Path.Combine(common_application_data_dir, "Torritix", "SARemediation", "LogCollect");
        /// <summary>
        /// On 64-bit Windows %ProgramW6432% expands to the 64-bit Program Files folder even inside
        /// a 32-bit process, so Collect_MainOSBuildinfoLog looks in the same agent and plugin
        /// folders whatever the process bitness.
        /// </summary>
        private static readonly string mainos_buildinfo_dir = System.IO.Path.Combine(System.Environment.ExpandEnvironmentVariables("%ProgramW6432%"), "Torritix", "SARemediation");
        /// <summary>
        /// buildFile is the source name in each build folder. The sos_ and mos_ names are the
        /// distinct names the copies get, so the three copies do not overwrite each other in
        /// dest_work_path.
        /// </summary>
        private readonly string buildFile = "buildinfo.txt";
        private readonly string sos_buildFile = "buildinfoSOS.txt";
        private readonly string mos_agent_buildFile = "buildinfoMOS_agent.txt";
        private readonly string mos_plugin_buildFile = "buildinfoMOS_plugin.txt";
        private readonly string biosFile = "BIOSRelat.log";
        private readonly string mailboxFile = "mailboxsave.dat";
        private readonly string diskinfoFile = "diskstatus.log";
        private readonly string winrewimversionFile = "Winrewimversion.log";
        private readonly string soswimversionFile = "soswimversion.log";
        /// <summary>
        /// Set once in a constructor. Everything under dest_work_path ends up in the zip. The mount
        /// points sit under the separate mnt_root and mnt_root_winre trees, outside the zipped
        /// folder.
        /// </summary>
        private readonly string dest_zip_path;
        private readonly string dest_work_path;
        private readonly string mnt_root;
        private readonly string mnt_root_winre;
        private readonly string exp_dir_sos;
        private readonly string exp_dir_du;
        private readonly string exp_dir_dsp;
        private readonly string CloudSOSLogExp;
        private readonly string exp_dir_manifest;
        private readonly string exp_dir_backendmanifest;
        private readonly string exp_dir_syssetting;
        private readonly string exp_dir_revoceryoemlog;
        private readonly string dest_srv_path;
        private readonly string wre_mnt_base;
        private readonly string dsp_mnt_base;
        private readonly string bcd_mnt_base;
        private readonly string image_mnt_base;
        private readonly string dest_raw_mailbox_path;

        /// <summary>
        /// Root of the drive that holds the system folder, for example C:\ when SystemDirectory is
        /// C:\Windows\System32.
        /// </summary>
        private readonly static string SystemDriveRoot = Path.GetPathRoot(Environment.SystemDirectory + "\\");
        private readonly static string winre_mount = Path.Combine(SystemDriveRoot, "tmp");
        /// <summary>
        /// Computed once per process in the form yyyyMMddHHmmss.ffff, which is 14 digits, a dot and
        /// 4 fraction digits. Every instance, and every capture in one run, reuses the same work,
        /// mount and mount_wre subfolder name.
        /// </summary>
        private readonly static string dir_timestamp = DateTime.Now.ToString("yyyyMMddHHmmss.ffff");

        private readonly static string src_srv_path = Path.Combine(Path.GetPathRoot(Environment.SystemDirectory + "\\"), "torritix.sdr");
        private readonly static string oem_version = "Versions.ini";
        /// <summary>
        /// oem_log_dir, manifest_dir and backend_manifest_dir are relative to a drive root. The
        /// matching properties put the system drive root in front of them through
        /// MakeDirectoryPathUnderSysDrive.
        /// </summary>
        private readonly static string oem_log_dir = "Recovery\\OEM\\Logs";
        private readonly static string manifest_dir = "ProgramData\\Torritix\\SARemediation\\plugin\\manifests";
        private readonly static string backend_manifest_dir = "ProgramData\\Torritix\\update\\downloads\\SARemediation\\DownloadFiles\\BackendManifests";

        /// <summary>
        /// UI culture names that make the constructor give the JhengHei font to the name label and
        /// the capture button. Every other culture gets the Roboto family.
        /// </summary>
        public static readonly string zhTW = "zh-TW";
        public static readonly string zhHK = "zh-HK";
        public static readonly string zhMO = "zh-MO";

        public static readonly string font_JhengHei = "Microsoft JhengHei";

        /// <summary>
        /// Resource keys looked up through GetApplicationResource. LogExportForm_Load applies all
        /// of them except _AdmResKey to controls, and updateProgress reuses _ProgressResKey as the
        /// first line of the progress text.
        /// </summary>
        private const string _NameResKey = "COLLECTION_NAME";
        private const string _CaptureResKey = "BUTTON_CAPTURE";
        private const string _FunctionResKey = "COLLECTION_FUNCTION";
        private const string _TitleResKey = "COLLECTION_TITLE";
        private const string _AdmResKey = "PRIVILEGE_ADMINISTRATOR";
        private const string _ProgressResKey = "PROGRESS";

        /// <summary>
        /// Number of files collected so far, shown by updateProgress. Single-file steps add one for
        /// each destination that exists, bulk steps add their own count, and CollectSystemLogs adds
        /// event records in blocks of countEveryPercent.
        /// </summary>
        private int _logCount = 0;
        /// <summary>
        /// Worker thread started by FileSelecter_Click. LogExportForm_FormClosed aborts it when the
        /// form closes.
        /// </summary>
        private Thread _logThread = null;

        /// <summary>
        /// Drag state shared by the CollectTitle_* and label4_* handlers. mov is true between
        /// MouseDown and MouseUp or MouseLeave, and xpos and ypos hold the last screen position of
        /// the pointer.
        /// </summary>
        private bool mov;
        private int xpos;
        private int ypos;
        /// <summary>
        /// isFinish makes the capture button close the form. isInProgress is set when the worker
        /// starts and cleared by LogThreadCallBack, which also sets isFinish; LogExportForm_KeyDown
        /// reads isInProgress to swallow Alt+F4.
        /// </summary>
        private bool isFinish;
        private bool isInProgress;
        /// <summary>
        /// Destination chosen in the save dialog. It is set before the worker starts and read by
        /// SaveAllLogsIntoZipArchive for the final copy.
        /// </summary>
        private string saveFileName;
        private FileStream _currentFS;
        /// <summary>
        /// Cached result of Utils.IsCyberel(), taken in LogExportForm_Load. SetAppTheme and the
        /// close-button hover handlers read it.
        /// </summary>
        private bool isCyberel;

        private System.ComponentModel.IContainer components = null;
        private Button CaptureBtn;
        private Label FunctionTips;
        private SaveFileDialog saveFileDialog;
        private Button CloseFormBut;
        private Label CollectionName;
        private Label ProgressBarTips;
        private NewProgressBar logProgressBar;
        private Label CollectTitle;
        private PictureBox Delllogo;
        private Label label4;

        private static Dictionary<System.Windows.Input.Key, bool> _downKeys = new Dictionary<System.Windows.Input.Key, bool>();
        private static object _downKeysMutex = new object();
        private static object _snapshotMutex = new object();

        /// <summary>
        /// Interactive constructor. It builds the controls, picks fonts by UI culture, shows only
        /// the capture button, then derives all paths from the default work_dir_base.
        /// </summary>
        public LogExportForm()
        {
            InitializeComponent();
            // Turning ControlBox off and clearing Text leaves the window with no caption buttons.
            // Closing goes through CloseFormBut or through the capture button once it is finished.
            this.ControlBox = false;
            this.Text = string.Empty;
            // This is the thread's culture at construction time, before LogExportForm_Load
            // replaces it with Resx.Resource.Culture.
            string cultureName = Thread.CurrentThread.CurrentUICulture.Name;
            if (cultureName.Equals(zhTW) || cultureName.Equals(zhHK) || cultureName.Equals(zhMO))
            {
                this.CollectionName.Font = new Font(font_JhengHei, 16.0f);
                this.CaptureBtn.Font = new Font(font_JhengHei, 16.0f);
            }
            else
            {
                this.CollectionName.Font = new Font(Program.RobotoFontFamily, 16.0f);
                this.CaptureBtn.Font = new Font(Program.RobotoFontFamily, 16.0f);
            }
            // These three labels use the Roboto family for every culture; only the name label and
            // the capture button switch fonts.
            this.FunctionTips.Font = new Font(Program.RobotoFontFamily, 12.0f);
            this.ProgressBarTips.Font = new Font(Program.RobotoFontFamily, 10.0f);
            this.CollectTitle.Font = new Font(Program.RobotoFontFamily, 20.0f);
            // The progress bar and its text stay hidden until FileSelecter_Click starts a capture.
            this.logProgressBar.Hide();
            this.ProgressBarTips.Hide();
            this.CaptureBtn.Show();

            // The zip is created directly in work_dir_base, outside dest_work_path, so
            // ZipFile.CreateFromDirectory never adds its own output to the archive.
            this.dest_zip_path = Path.Combine(work_dir_base, "logs.zip");
            // Path.Combine keeps the embedded backslash, giving work_dir_base\work\<timestamp>.
            // mnt_root and mnt_root_winre follow the same pattern under mount and mount_wre.
            this.dest_work_path = Path.Combine(work_dir_base, "work\\" + dir_timestamp);
            this.mnt_root = Path.Combine(work_dir_base, "mount\\" + dir_timestamp);
            this.mnt_root_winre = Path.Combine(work_dir_base, "mount_wre\\" + dir_timestamp);
            this.exp_dir_sos = Path.Combine(dest_work_path, "MainosLog");
            this.exp_dir_du = Path.Combine(dest_work_path, "UpdateLog");
            this.exp_dir_dsp = Path.Combine(dest_work_path, "TorritixSupportLog");
            this.CloudSOSLogExp = Path.Combine(dest_work_path, "cloudsoslog");
            this.exp_dir_manifest = Path.Combine(dest_work_path, "manifest");
            this.exp_dir_backendmanifest = Path.Combine(dest_work_path, "BackendManifest");
            this.exp_dir_syssetting = Path.Combine(dest_work_path, "sys_setting");
            this.exp_dir_revoceryoemlog = Path.Combine(dest_work_path, "RecoveryOEMLog");
            this.dest_srv_path = Path.Combine(dest_work_path, srv_file);
            this.wre_mnt_base = Path.Combine(mnt_root, "winre");
            this.dsp_mnt_base = Path.Combine(mnt_root, "dellsupport");
            this.bcd_mnt_base = Path.Combine(mnt_root, "BCD");
            this.image_mnt_base = Path.Combine(mnt_root, "Image");
            // The only export path whose parent folder is not created ahead of time;
            // CollectNVRAMData creates the Mailbox folder before writing.
            this.dest_raw_mailbox_path = Path.Combine(dest_work_path, @"Mailbox\mailboxdata.txt");
        }

        /// <summary>
        /// Headless constructor. It does not call InitializeComponent, so every control field stays
        /// null. A tempDir that is not blank replaces work_dir_base; null, empty or whitespace
        /// keeps the default. None of the steps that CollectLogs calls reach updateProgress or any
        /// control.
        /// </summary>
        public LogExportForm(string tempDir)
        {
            if (!string.IsNullOrWhiteSpace(tempDir))
            {
                this.work_dir_base = tempDir;
            }
            // Same path derivation as the interactive constructor, repeated here, so any change to
            // the folder layout has to be made in both places.
            this.dest_zip_path = Path.Combine(work_dir_base, "logs.zip");
            this.dest_work_path = Path.Combine(work_dir_base, "work\\" + dir_timestamp);
            this.mnt_root = Path.Combine(work_dir_base, "mount\\" + dir_timestamp);
            this.mnt_root_winre = Path.Combine(work_dir_base, "mount_wre\\" + dir_timestamp);
            this.exp_dir_sos = Path.Combine(dest_work_path, "MainosLog");
            this.exp_dir_du = Path.Combine(dest_work_path, "UpdateLog");
            this.exp_dir_dsp = Path.Combine(dest_work_path, "TorritixSupportLog");
            this.CloudSOSLogExp = Path.Combine(dest_work_path, "cloudsoslog");
            this.exp_dir_manifest = Path.Combine(dest_work_path, "manifest");
            this.exp_dir_backendmanifest = Path.Combine(dest_work_path, "BackendManifest");
            this.exp_dir_syssetting = Path.Combine(dest_work_path, "sys_setting");
            this.exp_dir_revoceryoemlog = Path.Combine(dest_work_path, "RecoveryOEMLog");
            this.dest_srv_path = Path.Combine(dest_work_path, srv_file);
            this.wre_mnt_base = Path.Combine(mnt_root, "winre");
            this.dsp_mnt_base = Path.Combine(mnt_root, "dellsupport");
            this.bcd_mnt_base = Path.Combine(mnt_root, "BCD");
            this.image_mnt_base = Path.Combine(mnt_root, "Image");
            this.dest_raw_mailbox_path = Path.Combine(dest_work_path, @"Mailbox\mailboxdata.txt");
        }

        /// <summary>
        /// Returns work_dir_base, the folder that CollectLogs clears and then fills with the
        /// work\&lt;timestamp&gt; tree.
        /// </summary>
        public string GetLogCollectionDirectory()
        {
            return work_dir_base;
        }

        /// <summary>
        /// Runs part of the capture with no progress updates and no zipping, leaving the collected
        /// files under dest_work_path. Each step is called on the left of &amp;&amp; so it runs
        /// even after an earlier failure; the combined flag is kept only in ok.
        /// </summary>
        public void CollectLogs()
        {
            LogWrapper.Logger.Debug("LogExportForm CollectLogs enter");

            // Delete work directory
            bool ok = true;
            try
            {
                // Clears what an earlier run left behind, read-only files included. A failure is
                // logged and recorded, but collection still goes on.
                utilities.Utils.DeleteReadOnlyDirectory(work_dir_base, true);
            }
            catch (System.Exception ex)
            {
                LogWrapper.Logger.Error
                    ("LogExportForm CollectLogs DeleteReadOnlyDirectory exception, message is " + ex);
                ok = false;
            }

            ok = CollectDiskInfoLog() && ok;
            ok = Collectsoswimversion() && ok;
            ok = CollectWinreversion() && ok;
            ok = CollectManifestFile() && ok;
            ok = CollectSDR() && ok;
            ok = CollectMainOsLog() && ok;
            ok = CollectRecoveryVersionInfo() && ok;
            ok = CollectRecoveryOEMLogs() && ok;
            ok = CollectWINRELog() && ok;
            ok = CollectBCDFiles() && ok;
        }

        /// <summary>
        /// Resolves to &lt;system drive root&gt;\Recovery\OEM\Logs, for example
        /// C:\Recovery\OEM\Logs.
        /// </summary>
        private string OEMLogDirectory
        {
            get { return MakeDirectoryPathUnderSysDrive(oem_log_dir); }
        }

        private string ManifestDirectory
        {
            get { return MakeDirectoryPathUnderSysDrive(manifest_dir); }
        }

        private string BackendManifestDirectory
        {
            get { return MakeDirectoryPathUnderSysDrive(backend_manifest_dir); }
        }

        /// <summary>
        /// Joins a root-relative path to the root of the system folder's drive. For example,
        /// SystemDirectory C:\Windows\System32 with the manifest sub path gives
        /// C:\ProgramData\...\plugin\manifests.
        /// </summary>
        private string MakeDirectoryPathUnderSysDrive(string argSubPath)
        {
            DirectoryInfo parentDirectory = new DirectoryInfo(Environment.SystemDirectory);
            return Path.Combine(parentDirectory.Root.Name, argSubPath);
        }

        /// <summary>
        /// Opens the DisableSos dialog modally, centred on this form. Any exception is logged and
        /// swallowed so that the key handler keeps running.
        /// </summary>
        private void DisableSosComponets()
        {
            try
            {
                new DisableSos { StartPosition = FormStartPosition.CenterParent }.ShowDialog();
            }
            catch (Exception e)
            {
                Logger.Error("disable sos componet window error:" + e);
            }
        }

        /// <summary>
        /// Capture button handler. A non-administrator only gets a message. Before the first
        /// capture it asks for a .zip target and, on OK, starts the worker and swaps the button for
        /// the progress bar and text. After LogThreadCallBack sets isFinish, the same button closes
        /// the form.
        /// </summary>
        private void FileSelecter_Click(object sender, EventArgs e)
        {
            if (Utils.IsAdministrator())
            {
                if (!isFinish)
                {
                    //Set file type is zip
                    saveFileDialog.Filter = GetApplicationResource("CAPTURE_PACKAGE") + " | *.zip";

                    // Cancelling the dialog leaves the form as it was, so the user can click
                    // again.
                    if (saveFileDialog.ShowDialog() == DialogResult.OK)
                    {
                        saveFileName = saveFileDialog.FileName;
                        // The worker starts before the progress controls are shown. Its first
                        // updateProgress call goes through Invoke, so it waits until this handler
                        // has returned to the message loop.
                        _logThread = new Thread(new ThreadStart(LogThreadCallBack));
                        _logThread.Start();
                        ProgressBarTips.Show();
                        isInProgress = true;
                        logProgressBar.Show();
                        CaptureBtn.Hide();
                    }
                }
                else
                {
                    this.Close();
                }
            }
            else
            {
                MessageBox.Show(LogExportForm.GetApplicationResource(_AdmResKey));
            }
        }

        /// <summary>
        /// Worker body. It runs the full capture and then restores the button as a finish button
        /// showing COLLECT_FINISH, hides the progress UI, waits one second and updates isFinish and
        /// isInProgress. These control changes run on the worker thread, which works only because
        /// LogExportForm_Load turns off cross-thread call checks.
        /// </summary>
        public void LogThreadCallBack()
        {
            // The close button stays hidden for the whole capture, so it cannot be used while
            // files are being written.
            this.CloseFormBut.Hide();
            try
            {
                // The bool result is not used here; failures show up only in the log.
                SaveAllLogsIntoZipArchive();
            }
            catch (System.Exception exception)
            {
                // Only the innermost exception's message is printed, and only to the console.
                Console.WriteLine(exception.GetBaseException().Message);
            }
            this.logProgressBar.Hide();
            this.CaptureBtn.Text = GetApplicationResource("COLLECT_FINISH");
            this.CaptureBtn.Show();
            this.ProgressBarTips.Hide();
            Thread.Sleep(1000);
            this.isFinish = true;
            this.isInProgress = false;
            _logThread.Abort();
        }

        // BIOS log and Buildinfo.txt
        private bool CollectBiosLog()
        {
            // Writes CurrentTime, BiosVersion, PlatformName and PlatformID as Key:value lines to
            // BIOSRelat.log. AppendAllLines adds to an existing file rather than replacing it.
            // dest_work_path is created first because it may not exist yet after the work folder
            // was deleted. Any exception, including one from the SystemInfo or SMbios_utils
            // queries, gives false.
            try
            {
                if (!Directory.Exists(dest_work_path))
                {
                    Directory.CreateDirectory(dest_work_path);
                }
                string dest_file = Path.Combine(dest_work_path, biosFile);
                List<string> lines = new List<string>();
                lines.Add("CurrentTime:" + DateTime.Now.ToString("yyyyMMddHHmmss.ffff"));
                lines.Add("BiosVersion:" + SystemInfo.GetBiosVersion());
                lines.Add("PlatformName:" + SystemInfo.GetPlatformName());
                lines.Add("PlatformID:" + SMbios_utils.getPlatformID());
                File.AppendAllLines(dest_file, lines, Encoding.UTF8);
                UpdateLogFileCount(dest_file);
                return true;
            }
            catch (System.Exception ex)
            {
                string exceptionInfo = ex.GetBaseException().Message;
                Logger.Error("Failed to get BIOS log, please refer to log for reason!" + exceptionInfo);
                return false;
            }
        }

        /// <summary>
        /// Mounts the partition at dsp_mnt_base and copies apps\bin\buildinfo.txt out as
        /// buildinfoSOS.txt. It returns false at once on platforms UpdateChecker does not support.
        /// A missing folder or file is not an error. mnt_root is created before the mount and
        /// deleted after the unmount.
        /// </summary>
        private bool CollectBuildinfoLog()
        {
            string src_file = " ";
            bool result = true;
            if (!UpdateChecker.isSupported())
            {
                return false;
            }
            try
            {
                if (!Directory.Exists(mnt_root))
                {
                    Directory.CreateDirectory(mnt_root);
                }
                PartitionHelper.mount_dellsupport(dsp_mnt_base);
                src_file = Path.Combine(dsp_mnt_base, @"apps\bin");
                if (Directory.Exists(src_file))
                {
                    string src_sos_file = Path.Combine(src_file, buildFile);
                    string dest_file = Path.Combine(dest_work_path, sos_buildFile);
                    if (File.Exists(src_sos_file))
                    {
                        File.Copy(src_sos_file, dest_file, true);
                        UpdateLogFileCount(dest_file);
                    }
                }
                PartitionHelper.umount_dellsupport(dsp_mnt_base);
                FileSysUtils.TryToDeleteDirectory(mnt_root);
                result = true;
            }
            catch (System.Exception e)
            {
                Logger.Error("CollectBuildinfo failed with exception:" + e);
                result = false;
            }

            return result;
        }

        /// <summary>
        /// Copies buildinfo.txt from the agent and plugin folders under mainos_buildinfo_dir into
        /// dest_work_path as buildinfoMOS_agent.txt and buildinfoMOS_plugin.txt, overwriting
        /// earlier copies. Missing sources are skipped without a log entry.
        /// </summary>
        private bool Collect_MainOSBuildinfoLog()
        {
            string srcFile_MainOS = Path.Combine(mainos_buildinfo_dir, "agent", buildFile);
            string dstFile_MainOS = Path.Combine(dest_work_path, mos_agent_buildFile);
            string srcFile_MainOS_plugin = Path.Combine(mainos_buildinfo_dir, "plugin", buildFile);
            string dstFile_MainOS_plugin = Path.Combine(dest_work_path, mos_plugin_buildFile);
            bool result = true;

            if (!UpdateChecker.isSupported())
            {
                result =  false;
            }

            try
            {
               
                if (File.Exists(srcFile_MainOS))
                {
                    File.Copy(srcFile_MainOS, dstFile_MainOS, true);
                    UpdateLogFileCount(dstFile_MainOS);
                }

                if (File.Exists(srcFile_MainOS_plugin))
                {
                    File.Copy(srcFile_MainOS_plugin, dstFile_MainOS_plugin, true);
                    UpdateLogFileCount(dstFile_MainOS_plugin);
                }
            }
            catch (System.Exception e)
            {
                Logger.Error("CollectBuildinfo failed with exception:" + e);
                result =  false;
            }
            return result ;
        }


        /// <summary>
        /// Hands diskstatus.log to DiskInfo.CollectDiskInfo and counts it only if the file exists
        /// afterwards. The bare catch logs without any exception details and returns false.
        /// </summary>
        public bool CollectDiskInfoLog()
        {
            try
            {
                Logger.Debug("diskstatus log begin ");
                string dest_file = Path.Combine(dest_work_path, diskinfoFile);
                Logger.Debug("diskstatus log finish");

                DiskInfo.CollectDiskInfo(dest_file);
                UpdateLogFileCount(dest_file);

                return true;
            }
            catch
            {
                Logger.Error("CollectDiskinfo failed with exception");
                return false;
            }
        }

        /// <summary>
        /// Exports the mailbox through MainMailBox into mailboxsave.dat. The using block disposes
        /// the instance returned by GetInstance once the export is done.
        /// </summary>
        public bool CollectMailboxLog()
        {
            try
            {
                string dest_file = Path.Combine(dest_work_path, mailboxFile);
                using (MainMailBox mb = MainMailBox.GetInstance())
                {
                    mb.Export2LocalFile(dest_file);
                }
                UpdateLogFileCount(dest_file);
                return true;
            }
            catch (System.Exception e)
            {
                Logger.Error(e.GetBaseException().Message);
                return false;
            }
        }

        /// <summary>
        /// Same mount, copy and unmount sequence as CollectBuildinfoLog, but it copies
        /// data\MainOSProfile.data from the mounted partition and stores it as osprofile.dat.
        /// </summary>
        public bool CollectOsProfileLog()
        {
            string src_file = "";
            bool result = true;
            if (!UpdateChecker.isSupported())
            {
                return false;
            }
            try
            {
                if (!Directory.Exists(mnt_root))
                {
                    Directory.CreateDirectory(mnt_root);
                }
                PartitionHelper.mount_dellsupport(dsp_mnt_base);
                src_file = Path.Combine(dsp_mnt_base, "data");
                if (Directory.Exists(src_file))
                {
                    string src_sos_file = Path.Combine(src_file, "MainOSProfile.data");
                    string dest_file = Path.Combine(dest_work_path, "osprofile.dat");
                    if (File.Exists(src_sos_file))
                    {
                        File.Copy(src_sos_file, dest_file, true);
                        UpdateLogFileCount(dest_file);
                    }
                }
                PartitionHelper.umount_dellsupport(dsp_mnt_base);
                FileSysUtils.TryToDeleteDirectory(mnt_root);
                result = true;
            }
            catch (System.Exception e)
            {
                Logger.Error(e.GetBaseException().Message);
                result = false;
            }
            return result;
        }

        /// <summary>
        /// Mounts the recovery partition at mount_wre\&lt;timestamp&gt;\win_re and has
        /// WimVersionUtils write the version data of recovery\windowsre\winre.wim to
        /// Winrewimversion.log, then unmounts. It returns true in every case and logs failures only
        /// at Info level, so this step never lowers the overall result.
        /// </summary>
        private bool CollectWinreversion()
        {
            try
            {
                if (!Directory.Exists(dest_work_path))
                {
                    Directory.CreateDirectory(dest_work_path);
                }
                string img_wim_file = Path.Combine(dest_work_path, winrewimversionFile);

                string winre_mnt_base = Path.Combine(mnt_root_winre, "win_re");
                Directory.CreateDirectory(mnt_root_winre);
                PartitionHelper.mount_wre(winre_mnt_base);
                string winre_file = Path.Combine(winre_mnt_base, @"recovery\windowsre\winre.wim");

                WimVersionUtils riVersionCollect = new WimVersionUtils();
                riVersionCollect.Collectwimversion(img_wim_file, winre_file);
                UpdateLogFileCount(img_wim_file);

                PartitionHelper.umount_wre(winre_mnt_base);
            }
            catch (System.Exception)
            {
                Logger.Info("collecwinre() failed");
            }
            return true;
        }

        /// <summary>
        /// Writes the version data of sources\sos.wim, found on the partition mounted at
        /// dsp_mnt_base, to soswimversion.log. The finally block deletes mnt_root on every path,
        /// including the early false return on unsupported platforms.
        /// </summary>
        private bool Collectsoswimversion()
        {
            try
            {
                if (!UpdateChecker.isSupported())
                {
                    return false;
                }
                string img_wim_file = Path.Combine(dest_work_path, soswimversionFile);

                if (!Directory.Exists(mnt_root))
                {
                    Directory.CreateDirectory(mnt_root);
                }
                PartitionHelper.mount_dellsupport(dsp_mnt_base);
                string sos_file = Path.Combine(dsp_mnt_base, @"sources\sos.wim");

                WimVersionUtils riVersionCollect = new WimVersionUtils();
                riVersionCollect.Collectwimversion(img_wim_file, sos_file);
                UpdateLogFileCount(img_wim_file);

                PartitionHelper.umount_dellsupport(dsp_mnt_base);

                return true;
            }
            catch (Exception ex)
            {
                Logger.Error("collect the SOS Version failed:" + ex.Message);
                return false;
            }
            finally
            {
                FileSysUtils.TryToDeleteDirectory(mnt_root);
            }
        }

        /// <summary>
        /// Copies every *.xml file sitting directly in the telemetry folder of the mounted
        /// partition (subfolders are not searched) to dest_work_path\telemetry, then adds the
        /// copied count in one call. Failures are logged but the method still returns true. The
        /// finally block unmounts and removes mnt_root on every path.
        /// </summary>
        private bool CollectTelemetryFile()
        {
            try
            {
                if (!UpdateChecker.isSupported())
                {
                    return false;
                }
                if (!Directory.Exists(mnt_root))
                {
                    Directory.CreateDirectory(mnt_root);
                }
                PartitionHelper.mount_dellsupport(dsp_mnt_base);

                string srcDir = Path.Combine(dsp_mnt_base, "telemetry");
                string destDir = Path.Combine(dest_work_path, "telemetry");
                if (Directory.Exists(srcDir))
                {
                    int fileNumber = 0;
                    if (!Directory.Exists(destDir))
                    {
                        Directory.CreateDirectory(destDir);
                    }
                    foreach (string file in Directory.GetFiles(srcDir, "*.xml"))
                    {
                        string file_dest = Path.Combine(destDir, Path.GetFileName(file));
                        File.Copy(file, file_dest, true);
                        fileNumber++;
                    }
                    // The count is added only after the loop, so if a copy throws partway through,
                    // none of the files already copied are counted.
                    if (fileNumber > 0)
                    {
                        UpdateLogFileCount(fileNumber);
                    }
                }
            }
            catch (System.Exception e)
            {
                Logger.Error("collect the telemetry file failed:" + e);
            }
            finally
            {
                PartitionHelper.umount_dellsupport(dsp_mnt_base);
                FileSysUtils.TryToDeleteDirectory(mnt_root);
            }
            return true;
        }

        /// <summary>
        /// Mirrors the machine-wide SOS log folder into MainosLog through CopyDirectory. A missing
        /// source is not an error and still returns true.
        /// </summary>
        private bool CollectMainOsLog()
        {
            try
            {
                if (Directory.Exists(main_os_sos_log_dir))
                {
                    CopyDirectory(main_os_sos_log_dir, this.exp_dir_sos);
                }
                return true;
            }
            catch (System.Exception e)
            {
                Logger.Error(e.GetBaseException().Message);
                return false;
            }
        }

        /// <summary>
        /// Reads the mailbox from flash through DiagDriverBridge and writes the raw bytes to
        /// Mailbox\mailboxdata.txt. It returns false if the driver is not initialised, if the read
        /// gives null or zero bytes, or if writing fails. SaveAllLogsIntoZipArchive calls it only
        /// on non-release builds.
        /// </summary>
        private bool CollectNVRAMData()
        {
            bool result = true;
            // Ensure the driver has been initalized.
            result = DiagDriverBridge.Instance.Initialized;
            if (!result)
            {
                Logger.Error("DiagDriverBridge hadn't been initialized, can't collect NVRAM data!");
                return result;
            }

            byte[] mailboxData = DiagDriverBridge.Instance.ReadMailboxFromFlash();
            if (null == mailboxData || 0 == mailboxData.Length)
            {
                result = false;
                Logger.Error("Failed to load data from NVRAM, please refer to log for reason!");
            }
            else
            {
                try
                {
                    DirectoryInfo filePath = Directory.GetParent(dest_raw_mailbox_path);
                    if (!filePath.Exists)
                    {
                        filePath.Create();
                    }
                    // FileMode.Create truncates an existing file, so the file holds exactly the
                    // bytes just read.
                    using (BinaryWriter writer = new BinaryWriter(new FileStream(dest_raw_mailbox_path, FileMode.Create)))
                    {
                        writer.Write(mailboxData);
                    }
                    UpdateLogFileCount(dest_raw_mailbox_path);
                }
                catch (System.Exception e)
                {
                    result = false;
                    Logger.Error("Failed to save data to file:" + e);
                }
            }
            return result;
        }

        /// <summary>
        /// Copies the data and logs folders from the partition mounted at dsp_mnt_base into
        /// exp_dir_dsp\data and exp_dir_dsp\logs, skipping a folder that does not exist. On
        /// unsupported platforms it returns false without mounting.
        /// </summary>
        private bool CollectWINRELog()
        {
            List<string> dellsupport_folders = new List<string> { "data", "logs" };
            bool result;
            if (!UpdateChecker.isSupported())
            {
                result = false;
                LogWrapper.Logger.Error("CollectWINRELog not supported platform!");
                return result;
            }
            try
            {
                Directory.CreateDirectory(mnt_root);
                PartitionHelper.mount_dellsupport(dsp_mnt_base);
                foreach (string folder in dellsupport_folders)
                {
                    string src_dir = Path.Combine(dsp_mnt_base, folder);
                    if (Directory.Exists(src_dir))
                    {
                        CopyDirectory(src_dir, Path.Combine(exp_dir_dsp, folder));
                    }
                }
                PartitionHelper.umount_dellsupport(dsp_mnt_base);
                FileSysUtils.TryToDeleteDirectory(mnt_root);
                
                result = true;
            }
            catch (System.Exception e)
            {
                Logger.Error("CollectWINRELog failed with exception:" + e);
                result = false;
            }
            return result;
        }

        /// <summary>
        /// Copies the data and logs folders under CloudSOSBaseDir into cloudsoslog\data and
        /// cloudsoslog\logs. The source is on the running system, so nothing is mounted. Missing
        /// folders are skipped.
        /// </summary>
        private bool CollectCloudSOSLog()
        {
            List<string> folders = new List<string> { "data", "logs" };
            bool result = true;
            try
            {
                foreach (string folder in folders)
                {
                    string src_dir = Path.Combine(CloudSOSBaseDir, folder);

                    if (Directory.Exists(src_dir))
                    {
                        CopyDirectory(src_dir, Path.Combine(CloudSOSLogExp, folder));
                    }
                }
            }
            catch (System.Exception e)
            {
                Logger.Error("CollectCloudSOSLog failed with exception:" + e);
                result = false;
            }

            return result;
        }

        /// <summary>
        /// Mirrors the machine-wide update log folder, main_os_du_log_dir, into UpdateLog. An
        /// absent source still returns true.
        /// </summary>
        private bool CollectPrisaRixLog()
        {
            try
            {
                if (Directory.Exists(main_os_du_log_dir))
                {
                    CopyDirectory(main_os_du_log_dir, this.exp_dir_du);
                }
                return true;
            }
            catch (System.Exception e)
            {
                LogWrapper.Logger.Error("CollectPrisaRixLog failed with exception:" + e);
                return false;
            }
        }

        /// <summary>
        /// Writes the Setup, ForwardedEvents and HardwareEvents channels, each to
        /// EventViewerLog\&lt;name&gt;.txt, through CollectSystemLog. An exception from any
        /// channel, for example while opening its reader, skips the channels after it and returns
        /// false.
        /// </summary>
        private bool CollectEventViewerLog()
        {
            try
            {
                List<string> names = new List<string>();
                names.Add("Setup");
                names.Add("ForwardedEvents");
                names.Add("HardwareEvents");
                foreach (string name in names)
                {
                    CollectSystemLog(name);
                }
                return true;
            }
            catch (System.Exception e)
            {
                LogWrapper.Logger.Error("CollectEventViewerLog failed with exception:" + e);
                return false;
            }
        }


        /// <summary>
        /// Updates the log file count.
        /// </summary>
        /// <param name="LogFilePath">The log file path.</param>
        private void UpdateLogFileCount(string LogFilePath)
        {
            // Counts a file only when the path is non-empty and the file exists, so a copy that
            // produced nothing does not raise _logCount.
            if (!String.IsNullOrEmpty(LogFilePath) && System.IO.File.Exists(LogFilePath))
            {
                _logCount++;
            }
        }

        /// <summary>
        /// Updates the log file count.
        /// </summary>
        /// <param name="fileCount">The log file count.</param>
        private void UpdateLogFileCount(int fileCount)
        {
            // Adds a count worked out elsewhere, for helpers that report how many files they
            // wrote. The value is added exactly as given.
            _logCount += fileCount;
        }

        /// <summary>
        /// Collects the system log.
        /// </summary>
        /// <param name="LogName">Name of the log.</param>
        private void CollectSystemLog(string LogName)
        {
            // Reads the channel from start to end with EventLogReader and writes one UTF-8 line
            // per record in the form [time] [level] [source] [description] followed by CRLF. A
            // missing time or provider leaves that field empty. Each record calls
            // updateProgress(0), so the UI shows 0% with the current file count while these
            // channels are read. The finished text file counts as one collected log.
            EventLogReader eventReader = new EventLogReader(new EventLogQuery(LogName, PathType.LogName));
            EventRecord eventInstance = eventReader.ReadEvent();
            System.IO.Directory.CreateDirectory(System.IO.Path.Combine(dest_work_path, "EventViewerLog"));
            string destinationFile = System.IO.Path.Combine(dest_work_path, "EventViewerLog\\" + LogName + ".txt");
            // The stream is also stored in _currentFS. After the loop it is flushed to disk and
            // closed, and a failure in either step is ignored.
            FileStream f = new FileStream(destinationFile, FileMode.OpenOrCreate);
            _currentFS = f;
            while (eventInstance!=null)
            {
                try
                {
                    string eventTime = "";
                    string eventLevel = "";
                    string eventSource = "";
                    string eventDescription = "";
                     
                    updateProgress(0);
                    if (eventInstance.TimeCreated != null)
                    {
                        eventTime = eventInstance.TimeCreated.ToString();
                    }
                    if (eventInstance.ProviderName != null)
                    {
                        eventSource = eventInstance.ProviderName;
                    }

                    try
                    {
                        
                        if (eventInstance.LevelDisplayName != null)
                        {
                            eventLevel = eventInstance.LevelDisplayName;
                        }     
                        // FormatDescription gives null when no message text can be built. The null
                        // is replaced so the line still has four bracketed fields; an
                        // EventLogException instead writes N/A for both level and description.
                        if ((eventDescription = eventInstance.FormatDescription()) == null)
                        {
                            eventDescription = "";
                        }
                    }
                    catch (EventLogException e)
                    {
                        LogWrapper.Logger.Error("the discription for event Id 0 cannot be found." + e.ToString());
                        eventDescription = "N/A";
                        eventLevel = "N/A";
                    }
                    
                       
                    string newLine = "[" + eventTime + "] [" + eventLevel + "] [" + eventSource + "] [" + eventDescription + "]" + "\r\n";
                    byte[] data = System.Text.Encoding.UTF8.GetBytes(newLine);
                    f.Write(data, 0, data.Length);

                    eventInstance = eventReader.ReadEvent();  
                }
                catch(EventLogNotFoundException e)
                {
                    LogWrapper.Logger.Error("CollectSystemLog() EventLogNotFoundException event log error :" + e.ToString());
                }
            }
            try
            {
                f.Flush(flushToDisk: true);
            }
            catch (System.Exception) { ; }
            try
            {
                f.Close();
            }
            catch (System.Exception) { ; }
            UpdateLogFileCount(destinationFile);
        }

        /// <summary>
        /// Writes Application, Security and System to EventViewerLog\&lt;name&gt;.txt in the same
        /// line format as CollectSystemLog, while moving the progress display up from 31%. The
        /// three EventLog entry counts give the total, and countEveryPercent is the number of
        /// records per percent step. Example: 5,800 entries over the 58 steps from 31 to 89 gives
        /// 100, so every 100 records _logCount grows by 100 and the shown percentage rises by one.
        /// A flush or close failure returns false at once and skips the remaining channels.
        /// </summary>
        private bool CollectSystemLogs()
        {
            List<string> names = new List<string>();
            names.Add("Application");
            names.Add("Security");
            names.Add("System");
            
            EventLog appLog = new EventLog(names[0]);
            EventLog secLog = new EventLog(names[1]);
            EventLog sysLog = new EventLog(names[2]);
            int totalCount = appLog.Entries.Count + secLog.Entries.Count + sysLog.Entries.Count;
                
            Logger.Debug(String.Format("total count ： {0}", totalCount));
            int percentBegin = 31;
            int percentEnd = 89;
            int countEveryPercent = totalCount / (percentEnd - percentBegin);
            Logger.Debug(String.Format("countEveryPercent ： {0}", countEveryPercent));

            foreach(string name in names)
            {
                EventLogReader eventReader = new EventLogReader(new EventLogQuery(name, PathType.LogName));
                EventRecord eventInstance = eventReader.ReadEvent();
                System.IO.Directory.CreateDirectory(System.IO.Path.Combine(dest_work_path, "EventViewerLog"));
                string destinationFile = System.IO.Path.Combine(dest_work_path, "EventViewerLog\\" + name + ".txt");
                FileStream f = new FileStream(destinationFile, FileMode.OpenOrCreate);
                _currentFS = f;
                int tempCount = 0;
                while (eventInstance != null)
                {
                    try
                    {
                        string eventTime = "";
                        string eventLevel = "";
                        string eventSource = "";
                        string eventDescription = "";
                        // tempCount counts records since the last progress step. percentBegin is
                        // incremented after it is shown, so the first step displays 31%.
                        if (tempCount >= countEveryPercent)
                        {
                            _logCount += countEveryPercent;
                            updateProgress(percentBegin++);
                            tempCount = 0;

                        }
                        if (eventInstance.TimeCreated != null)
                        {
                            eventTime = eventInstance.TimeCreated.ToString();
                        }
                        if (eventInstance.ProviderName != null)
                        {
                            eventSource = eventInstance.ProviderName;
                        }

                        try
                        {

                            if (eventInstance.LevelDisplayName != null)
                            {
                                eventLevel = eventInstance.LevelDisplayName;
                            }
                            if ((eventDescription = eventInstance.FormatDescription()) == null)
                            {
                                eventDescription = "";
                            }
                        }
                        catch (EventLogException e)
                        {
                            LogWrapper.Logger.Error("the discription for event Id 0 cannot be found." + e.ToString());
                            eventDescription = "N/A";
                            eventLevel = "N/A";
                        }


                        string newLine = "[" + eventTime + "] [" + eventLevel + "] [" + eventSource + "] [" + eventDescription + "]" + "\r\n";
                        byte[] data = System.Text.Encoding.UTF8.GetBytes(newLine);
                        f.Write(data, 0, data.Length);
                        tempCount++;
                        eventInstance = eventReader.ReadEvent();
                    }
                    catch (EventLogNotFoundException e)
                    {
                        LogWrapper.Logger.Error("CollectSystemLog() EventLogNotFoundException event log error :" + e.ToString());
                    }
                }
                try
                {
                    f.Flush(flushToDisk: true);
                }
                catch (System.Exception) {
                    return false;
                }
                try
                {
                    f.Close();
                }
                catch (System.Exception) {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Returns true when the source file is absent; only an exception from the delete or the
        /// copy gives false.
        /// </summary>
        private bool CollectSDR()
        {
            try
            {
                // isCyberel platforms use mfg.sdr and others use srv_file. Both are read from the
                // system drive root and land in the work folder root under the same name.
                if (Utils.IsCyberel())
                {
                    string _srcFilePath = Path.Combine(Path.GetPathRoot(Environment.SystemDirectory), srv_mfg_path);
                    string _destFilePath = Path.Combine(dest_work_path, srv_mfg_path);

                  if (File.Exists(_srcFilePath))
                    {
                        // The old copy is removed through DeleteFile, which clears a read-only
                        // attribute first, because File.Copy with overwrite throws when the
                        // destination is read-only.
                        if (File.Exists(_destFilePath))
                        {
                            DeleteFile(_destFilePath);
                        }
                        File.Copy(_srcFilePath, _destFilePath, true);
                        UpdateLogFileCount(_destFilePath);
                    }
                }
                else
                {
                    string _srcFilePath = Path.Combine(Path.GetPathRoot(Environment.SystemDirectory), srv_file);
                    string _destFilePath = Path.Combine(dest_work_path, srv_file);
                    if (File.Exists(_srcFilePath))
                    {
                        if (File.Exists(_destFilePath))
                        {
                            DeleteFile(_destFilePath);
                        }
                        File.Copy(_srcFilePath, _destFilePath, true);
                        UpdateLogFileCount(_destFilePath);
                    }
                }
                return true;
            }
            catch (System.Exception e)
            {
                LogWrapper.Logger.Error("CollectSDR failed with exception:" + e);
                return false;
            }
        }

        /// <summary>
        /// Mounts the EFI system partition at mnt_root\esp and copies diags_current.xml and
        /// diags_previous.xml from the EFI logs folder into dest_work_path, replacing existing
        /// copies the same way CollectSDR does. Absent files are skipped. Errors go to the console
        /// rather than the logger and return false. On unsupported platforms it returns false
        /// without mounting.
        /// </summary>
        private bool CollectTorritixDiagsXML()
        {
            List<string> targets = new List<string> { "diags_current.xml", "diags_previous.xml" };
            if (!utilities.UpdateChecker.isSupported())
            {
                return false;
            }
            try
            {
                String esp_mnt_base = System.IO.Path.Combine(mnt_root, "esp");
                Directory.CreateDirectory(mnt_root);
                PartitionHelper.mount_esp(esp_mnt_base);
                String diagsDir = Path.Combine(esp_mnt_base, @"EFI\Torritix\logs");
                foreach (string target in targets)
                {
                    string src_file_path = Path.Combine(diagsDir, target);
                    string dest_file_path = Path.Combine(dest_work_path, target);

                    if (File.Exists(src_file_path))
                    {
                        if (File.Exists(dest_file_path))
                        {
                            DeleteFile(dest_file_path);
                        }
                        File.Copy(src_file_path, dest_file_path, true);
                        UpdateLogFileCount(dest_file_path);
                    }
                }
                PartitionHelper.umount_esp(esp_mnt_base);
                FileSysUtils.TryToDeleteDirectory(mnt_root);
            }
            catch (Exception e)
            {
                Console.WriteLine(e.GetBaseException().Message);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Copies Versions.ini from the recovery OEM log folder into dest_work_path. It returns
        /// true only when the file existed and was copied. File.Copy has no overwrite flag here, so
        /// an existing destination throws, is logged and leaves the result false.
        /// </summary>
        private bool CollectRecoveryVersionInfo()
        {
            bool result = false;
            try
            {
                string sourceFile = Path.Combine(OEMLogDirectory, oem_version);

                if (File.Exists(sourceFile))
                {
                    if (!Directory.Exists(dest_work_path))
                    {
                        Directory.CreateDirectory(dest_work_path);
                    }
                    string destFile = Path.Combine(dest_work_path, oem_version);
                    System.IO.File.Copy(sourceFile, destFile);
                    UpdateLogFileCount(destFile);
                    result = true;
                }

            }
            catch (System.Exception e)
            {
                LogWrapper.Logger.Error("collect recovery oem version fail " + e.ToString());
            }
            return result;
        }

        /// <summary>
        /// Mirrors the recovery OEM log folder into RecoveryOEMLog. A missing source is logged at
        /// Info and returns false, whereas CollectMainOsLog returns true in the same case.
        /// </summary>
        private bool CollectRecoveryOEMLogs()
        {
            bool result = false;
            try
            {
                if (Directory.Exists(OEMLogDirectory))
                {
                    if (!Directory.Exists(exp_dir_revoceryoemlog))
                    {
                        utilities.FileUtils.CreateDirQuietly(exp_dir_revoceryoemlog);
                    }

                    CopyDirectory(OEMLogDirectory, exp_dir_revoceryoemlog);
                    result = true;
                }
                else
                {
                    LogWrapper.Logger.Info("Recovery OEM logs folder " + OEMLogDirectory + " doesn't exist.");
                }
            }
            catch (System.Exception e)
            {
                LogWrapper.Logger.Error("Collect recovery OEM logs failed. Error: " + e.ToString());
            }
            return result;
        }

        /// <summary>
        /// Mirrors the plugin manifest folder into manifest and the backend manifest folder into
        /// BackendManifest. It returns true even when neither folder exists; only an exception
        /// gives false.
        /// </summary>
        private bool CollectManifestFile()
        {
            bool result = false;
            try
            {
                if (Directory.Exists(ManifestDirectory))
                {
                    CopyDirectory(ManifestDirectory, exp_dir_manifest);

                }

                if (Directory.Exists(BackendManifestDirectory))
                {
                    CopyDirectory(BackendManifestDirectory, exp_dir_backendmanifest);

                }


                result = true;

            }
            catch (System.Exception e)
            {
                LogWrapper.Logger.Error("collect menifest file fail " + e.ToString());
            }
            return result;
        }

        /// <summary>
        /// Gathers settings XML files into sys_setting: sys_settings_win.xml from the machine-wide
        /// settings folder, and the two sys_settings_sos.xml files from apps\bin and data on the
        /// partition mounted at dsp_mnt_base. The two SOS files share a name, so they are kept
        /// apart in sys_setting\bin and sys_setting\data. Missing files are skipped. File.Copy has
        /// no overwrite flag, so an existing destination throws and the method returns false.
        /// </summary>
        private bool CollectSysSettingFiles()
        {
            bool isSuccess = false;    // Do we have to say it is successful when none or partial sys_setting files are found?
            try
            {
                if (!Directory.Exists(this.exp_dir_syssetting))
                {
                    Directory.CreateDirectory(this.exp_dir_syssetting);
                }

                if (Directory.Exists(settings_dir_base))
                {
                    string src_file_win = Path.Combine(settings_dir_base, "sys_settings_win.xml");
                    string dest_file_win = Path.Combine(this.exp_dir_syssetting, "sys_settings_win.xml");
                    if (File.Exists(src_file_win))
                    {
                        File.Copy(src_file_win, dest_file_win);
                        UpdateLogFileCount(dest_file_win);
                    }
                }

                PartitionHelper.mount_dellsupport(dsp_mnt_base);
                string src_file = Path.Combine(dsp_mnt_base, "apps", "bin", "sys_settings_sos.xml");
                string dest_file = Path.Combine(this.exp_dir_syssetting, "bin", "sys_settings_sos.xml");

                string src_file_lang = Path.Combine(dsp_mnt_base, "data", "sys_settings_sos.xml");
                string dest_file_lang = Path.Combine(this.exp_dir_syssetting, "data", "sys_settings_sos.xml");

                if (File.Exists(src_file))
                {
                    // File.Copy does not create folders, so the bin and data subfolders are
                    // created just before each copy.
                    string dest_file_dir = Path.Combine(this.exp_dir_syssetting, "bin");
                    if (!Directory.Exists(dest_file_dir))
                    {
                        Directory.CreateDirectory(dest_file_dir);
                    }

                    File.Copy(src_file, dest_file);
                    UpdateLogFileCount(dest_file);
                }

                if (File.Exists(src_file_lang))
                {
                    string dest_file_dir = Path.Combine(this.exp_dir_syssetting, "data");
                    if (!Directory.Exists(dest_file_dir))
                    {
                        Directory.CreateDirectory(dest_file_dir);
                    }

                    File.Copy(src_file_lang, dest_file_lang);
                    UpdateLogFileCount(dest_file_lang);
                }

                PartitionHelper.umount_dellsupport(dsp_mnt_base);

                isSuccess = true;
            }
            catch (System.Exception ex)
            {
                LogWrapper.Logger.Error("Failed while collect system setting files. (Error: " + ex.ToString() + ")");
            }
            return isSuccess;
        }


        /// <summary>
        /// Copies each file named in MainOSContents.dcu_log_filenames from its folder under common
        /// application data into dest_work_path\&lt;dcu_destination_dir&gt;. A missing file or a
        /// failed copy is only logged, and the method returns true unless something throws.
        /// </summary>
        private bool CollectDCULogs()
        {
            bool ret = false;
            try
            {
                string srcDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                                    TorritixExcaliburShare.MainOSContents.dcu_log_dir);

                for (int i = 0; i < TorritixExcaliburShare.MainOSContents.dcu_log_filenames.Length; i++)
                {
                    String srcFileName = Path.Combine(srcDir, TorritixExcaliburShare.MainOSContents.dcu_log_filenames[i]);
                    FileInfo log = new FileInfo(srcFileName);

                    if (log.Exists)
                    {
                        String destFileName = Path.Combine(Path.Combine(dest_work_path,
                            TorritixExcaliburShare.MainOSContents.dcu_destination_dir),
                            log.Name);
                        if (!FileUtils.CopyFileQuietly(srcFileName, destFileName))
                        {
                            Logger.Error(String.Format("Failed to copy DCU log {0}.", log.Name));
                        }
                        else
                        {
                            UpdateLogFileCount(destFileName);
                        }
                    }
                    else
                    {
                        Logger.Warn(String.Format("System didn't find DCU log file {0}.", log.Name));
                    }
                }
                ret = true;
            }
            catch (Exception ex)
            {
                Logger.Error("Failed while collect system setting files. (Error: " + ex.ToString() + ")");
            }
            return ret;
        }

        /// <summary>
        /// Gets one sysinfo file path from OSRISysInfoManifestParser and copies that file into
        /// dest_work_path\&lt;CloudOSRI_destination_dir&gt; if it exists. As in CollectDCULogs, a
        /// missing file or a failed copy is logged and still returns true, while a null path throws
        /// in the FileInfo constructor and returns false.
        /// </summary>
        private bool CollectCloudOSRILogs()
        {
            bool ret = false;
            try
            {
                String srcFileName = OSRIUtils.OSRISysInfoManifestParser.GetOSRISysInfoPathFromPluggedInDisk();

                FileInfo log = new FileInfo(srcFileName);

                if (log.Exists)
                {
                    String destFileName = Path.Combine(Path.Combine(dest_work_path,
                        TorritixExcaliburShare.MainOSContents.CloudOSRI_destination_dir),
                        log.Name);
                    if (!FileUtils.CopyFileQuietly(srcFileName, destFileName))
                    {
                        Logger.Error(String.Format("Failed to copy Cloud OSRI log {0}.", log.Name));
                    }
                    else
                    {
                        UpdateLogFileCount(destFileName);
                    }
                }
                else
                {
                    Logger.Warn(String.Format("System didn't find Cloud OSRI log file {0}.", log.Name));
                }
                ret = true;
            }
            catch (Exception ex)
            {
                Logger.Error("Collect Cloud OSRI log file failed. Error: " + ex.Message);
            }
            return ret;
        }

        /// <summary>
        /// These three wrappers each pass one LogSource constant to CollectLogsImpl. The source
        /// folder is resolved against osRootDir and the output folder against dest_work_path.
        /// </summary>
        private bool CollectOsriToolLogs()
        {
            return CollectLogsImpl(LogCapturerSettingsConstants.MAIN_OS_OSRI_TOOL_LOG);
        }

        private bool CollectDismToolLogs()
        {
            return CollectLogsImpl(LogCapturerSettingsConstants.MAIN_OS_DISM_TOOL_LOG);
        }

        private bool CollectRecoveryAssitantLogs()
        {
            return CollectLogsImpl(LogCapturerSettingsConstants.MAIN_OS_RECOVERY_HELPER_LOG);
        }

        private bool CollectLogsImpl(LogSource source)
        {
            return CollectLogsImpl(source, osRootDir, dest_work_path);
        }

        /// <summary>
        /// Turns a LogSource into absolute folders. For example, osRootDir C:\ with SourceDirectory
        /// X gives C:\X, which is copied to dest_work_path\&lt;OutputDirectory&gt;.
        /// </summary>
        private bool CollectLogsImpl(LogSource source, string sourceBaseDirecotry, string destinationBaseDirecotry)
        {
            string sourceDirOnMainOS = Path.Combine(sourceBaseDirecotry, source.SourceDirectory);
            string destinationDirInWorkFolder = Path.Combine(destinationBaseDirecotry, source.OutputDirectory);

            return CollectLogsImpl(sourceDirOnMainOS, destinationDirInWorkFolder, source.Name);
        }

        /// <summary>
        /// Copies a whole folder without overwriting existing files and returns what
        /// CopyDirectoryQuietly reports. A null, blank or missing source is logged as a warning and
        /// returns false, as does any exception. The ?? makes the messages print &lt;null&gt;
        /// instead of an empty path.
        /// </summary>
        private bool CollectLogsImpl(string sourceDir, string destinationDir, string toolName)
        {
            bool isCollected = false;
            try
            {
                if (!String.IsNullOrWhiteSpace(sourceDir) && Directory.Exists(sourceDir))
                {
                    isCollected = FileUtils.CopyDirectoryQuietly(sourceDir, destinationDir, overWrite: false);
                }
                else
                {
                    LogWrapper.Logger.Warn("Cannot find '" + toolName + "' logs directory - '" + (sourceDir ?? "<null>") + "'.");
                }
            }
            catch (Exception ex)
            {
                LogWrapper.Logger.Error("Failed to collect '" + toolName + "' logs under " + (sourceDir ?? "<null>") + ". \r\nException details" + ex);
            }
            return isCollected;
        }

        /// <summary>
        /// Mounts the EFI system partition at mnt_root\BCD, lets Utils.ExportBCDFiles write into
        /// dest_work_path and adds the file count it returns. Only mnt_root is created beforehand.
        /// The finally block unmounts on every path, including after an exception.
        /// </summary>
        private bool CollectBCDFiles()
        {
            try
            {
                if (!Directory.Exists(this.bcd_mnt_base))
                {
                    System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(this.bcd_mnt_base));
                }
                PartitionHelper.mount_esp(this.bcd_mnt_base);

                int fileCount = Utils.ExportBCDFiles(this.bcd_mnt_base, dest_work_path);

                UpdateLogFileCount(fileCount);

                return true;
            }
            catch (System.Exception ex)
            {
                LogWrapper.Logger.Error("Failed while collect BCD files. (Error: " + ex.ToString() + ")");
                return false;
            }
            finally
            {
                PartitionHelper.umount_esp(this.bcd_mnt_base);
            }
        }

        /// <summary>
        /// Copies Windows setup and audit logs into WindowsSetup under fixed names, then saves the
        /// reagentc output to reagentc_status.log. With SystemDirectory C:\Windows\System32, file1
        /// is C:\Windows\Panther\setupact.log, but file3 is built from the system folder itself:
        /// C:\Windows\System32\Recovery\ReAgent.xml. Missing files are logged at Info. File.Copy
        /// has no overwrite flag here, so a destination that already exists throws and ends the
        /// whole method with false.
        /// </summary>
        private bool CollectWindowsSetupLogs()
        {
            try
            {
                string parentDir = Environment.SystemDirectory;
                DirectoryInfo parentDirectory = new DirectoryInfo(parentDir);
                string file1 = System.IO.Path.Combine(parentDirectory.Root.Name, @"Windows\Panther\setupact.log");
                string file2 = System.IO.Path.Combine(parentDirectory.Root.Name, @"Windows\Panther\UnattendGC\setupact.log");
                string file3 = System.IO.Path.Combine(parentDir,@"Recovery\ReAgent.xml");
                string file6 = System.IO.Path.Combine(parentDirectory.Root.Name, @"Windows\csup.txt");
                string file7 = System.IO.Path.Combine(parentDirectory.Root.Name, @"Windows\Panther\unattend.xml");
                string file8 = System.IO.Path.Combine(parentDirectory.Root.Name, @"Windows\Panther\audit_control\logs\CustomAudit.log");
                string file9 = System.IO.Path.Combine(parentDirectory.Root.Name, @"Windows\Panther\audit_control\logs\LaunchAudit.log");

                string destDir = System.IO.Path.Combine(dest_work_path, @"WindowsSetup");
                if (!System.IO.Directory.Exists(destDir))
                {
                    System.IO.Directory.CreateDirectory(destDir);
                }
                if (System.IO.File.Exists(file1))
                {
                    string destFile1 = System.IO.Path.Combine(destDir, "setupact.log");
                    System.IO.File.Copy(file1, destFile1);
                    UpdateLogFileCount(destFile1);
                }
                else
                {
                    LogWrapper.Logger.Info("Windows setup file doesn't exist. (File: " + file1 + ")");
                }

                if (System.IO.File.Exists(file2))
                {
                    // Both setupact.log files have the same name, so the UnattendGC copy gets a
                    // prefix to keep the two apart.
                    string destFile2 = System.IO.Path.Combine(destDir, "UnattendGC_setupact.log");
                    System.IO.File.Copy(file2, destFile2);
                    UpdateLogFileCount(destFile2);
                }
                else
                {
                    LogWrapper.Logger.Info("Windows setup file doesn't exist. (File: " + file2 + ")");
                }

                if (System.IO.File.Exists(file3))
                {
                    string destFile3 = System.IO.Path.Combine(destDir, "reagent.xml");
                    // ReAgent.xml goes through XMLNondestructiveCopy, which runs cmd COPY. That
                    // helper reports nothing, so the count rises only if a file actually appeared
                    // at the destination.
                    XMLNondestructiveCopy(file3, destFile3);
                    UpdateLogFileCount(destFile3);
                }
                else
                {
                    LogWrapper.Logger.Info("Windows setup file doesn't exist. (File: " + file3 + ")");
                }

                if (System.IO.File.Exists(file6))
                {
                    string destFile6 = System.IO.Path.Combine(destDir, "csup.txt");
                    System.IO.File.Copy(file6, destFile6);
                    UpdateLogFileCount(destFile6);
                }
                else
                {
                    LogWrapper.Logger.Info("Windows setup file doesn't exist. (File: " + file6 + ")");
                }

                if (System.IO.File.Exists(file7))
                {
                    string destFile7 = System.IO.Path.Combine(destDir, "unattend.xml");
                    System.IO.File.Copy(file7, destFile7);
                    UpdateLogFileCount(destFile7);
                }
                else
                {
                    LogWrapper.Logger.Info("Windows setup file doesn't exist. (File:" + file7 + ")");
                }

                if (System.IO.File.Exists(file8))
                {
                    string destFile8 = System.IO.Path.Combine(destDir, "CustomAudit.log");
                    System.IO.File.Copy(file8, destFile8);
                    UpdateLogFileCount(destFile8);
                }
                else
                {
                    LogWrapper.Logger.Info("Windows setup file doesn't exist. (File:" + file8 + ")");
                }

                if (System.IO.File.Exists(file9))
                {
                    string destFile9 = System.IO.Path.Combine(destDir, "LaunchAudit.log");
                    System.IO.File.Copy(file9, destFile9);
                    UpdateLogFileCount(destFile9);
                }
                else
                {
                    LogWrapper.Logger.Info("Windows setup file doesn't exist. (File:" + file9 + ")");
                }

                // Export Reagentc command output.
                string reagentcInforFilePath = System.IO.Path.Combine(destDir, "reagentc_status.log");
                // The output file is counted only if ExportReagentcInfoOutput actually created it.
                Utils.ExportReagentcInfoOutput(reagentcInforFilePath);
                UpdateLogFileCount(reagentcInforFilePath);

                return true;
            }
            catch (System.Exception ex)
            {
                LogWrapper.Logger.Error("Failed while collect windows setup files. (Error: " + ex.ToString() + ")");
                return false;
            }
        }

        /// <summary>
        /// Writes a listing of the WIM files on the image partition to Image_part_contents.log
        /// through Utils.ExportWimsInImagePartition, which is given image_mnt_base as its mount
        /// point. Only the parent folder, mnt_root, is created here.
        /// </summary>
        private bool ExportWimInfoInImagePartition()
        {
            try
            {
                if (!Directory.Exists(this.image_mnt_base))
                {
                    System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(this.image_mnt_base));
                }
                string destFile1 = System.IO.Path.Combine(dest_work_path, "Image_part_contents.log");
                Utils.ExportWimsInImagePartition(destFile1, this.image_mnt_base);
                UpdateLogFileCount(destFile1);

                return true;
            }
            catch (System.Exception ex)
            {
                LogWrapper.Logger.Error("Failed while collect windows setup files. (Error: " + ex.ToString() + ")");
                return false;
            }
        }

        /// <summary>
        /// Copies a file by running cmd.exe /c COPY "src" "dst" with no window and waiting for it
        /// to exit, after deleting any existing destination. When a 32-bit process runs on 64-bit
        /// Windows, the Sysnative path reaches the real 64-bit System32 rather than the redirected
        /// one. A missing cmd.exe or any exception is only logged, and the exit code is not read,
        /// so callers learn the result only by checking whether the destination exists.
        /// </summary>
        private void XMLNondestructiveCopy(string argSourceFilePath, string argDestinationPath)
        {
            try
            {
                if (System.IO.File.Exists(argDestinationPath))
                {
                    System.IO.File.Delete(argDestinationPath);
                }
                string fullCmdPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows),
                                                   Environment.Is64BitOperatingSystem && !Environment.Is64BitProcess ?
                                                    @"Sysnative\cmd.exe" : @"System32\cmd.exe");
                string arguments = "/c COPY \"" + argSourceFilePath + "\" \"" + argDestinationPath + "\"";

                if (!File.Exists(fullCmdPath))
                {
                    LogWrapper.Logger.Error("cmd.exe deson't exist.");
                    return;
                }


                ProcessStartInfo info = new ProcessStartInfo(fullCmdPath, arguments);

                info.UseShellExecute = false;
                info.RedirectStandardOutput = true;
                info.WindowStyle = ProcessWindowStyle.Hidden;
                info.CreateNoWindow = true;

                using (Process p = new Process { StartInfo = info })
                {
                    p.Start();
                    p.WaitForExit();
                }
            }
            catch (System.Exception ex)
            {
                LogWrapper.Logger.Error("Failed when make nondestructive file copy through windows command. Error: " + ex.Message);
            }
        }

        /// <summary>
        /// Copies the listed files from $SysReset\Logs on the system drive into PBREventLogs,
        /// overwriting earlier copies. Listed files that do not exist are skipped. A missing
        /// $SysReset folder is logged at Info and still returns true.
        /// </summary>
        private bool ExportPBREventLog()
        {
            // All files:
            // diagerr.xml  diagwrn.xml  reagent.xml  SessionID.xml  setupact.log  setuperr.log  Timestamp.xml
            // Basically, we target at xml files (*.xml).
            try
            {
                DirectoryInfo parentDirectory = new DirectoryInfo(Environment.SystemDirectory);
                string sysResetLogDir = Path.Combine(parentDirectory.Root.Name, @"$SysReset\Logs\");

                if (System.IO.Directory.Exists(sysResetLogDir))
                {
                    List<string> fileNames = new List<string>();
                    fileNames.Add(@"diagerr.xml");
                    fileNames.Add(@"diagwrn.xml");
                    fileNames.Add(@"SessionID.xml");
                    fileNames.Add(@"setupact.log");
                    fileNames.Add(@"setuperr.log");
                    fileNames.Add(@"Timestamp.xml");

                    string destDir = System.IO.Path.Combine(dest_work_path, @"PBREventLogs");
                    if (!System.IO.Directory.Exists(destDir))
                    {
                        System.IO.Directory.CreateDirectory(destDir);
                    }

                    for (int i = 0; i < fileNames.Count; i++)
                    {
                        string srcFile = System.IO.Path.Combine(sysResetLogDir, fileNames[i]);

                        if (System.IO.File.Exists(srcFile))
                        {
                            string dstFile = System.IO.Path.Combine(destDir, fileNames[i]);
                            System.IO.File.Copy(srcFile, dstFile, true);                            // Overwrite the original file if already exists. Otherwise, IOException would be thrown.
                            UpdateLogFileCount(dstFile);
                        }
                    }
                }
                else
                {
                    LogWrapper.Logger.Info("$SysReset folder doesn't exist.");
                }

                return true;
            }
            catch (System.Exception ex)
            {
                LogWrapper.Logger.Error("Failed while collect PBR event log files. (Error: " + ex.ToString() + ")");
                return false;
            }
        }

        /// <summary>
        /// Always logs the message with the exception. On non-release builds it also shows a
        /// message box, going through Invoke when called from the worker thread.
        /// </summary>
        private void ShowErrorMessage(string contextMessage, Exception e)
        {
            LogWrapper.Logger.Error(contextMessage + "\r\nException:" + e);

            if (!Utils.IsReleaseBuild())
            {
                if (this.InvokeRequired)
                {
                    // In this thread, it's not allowed to access other UI.
                    // Therefore, we need to invoke in UI thread.
                    this.Invoke((Action)(() =>
                    {
                        System.Windows.Forms.MessageBox.Show(contextMessage + "\r\nException details: " + e);
                    }));
                }
                else
                {
                    System.Windows.Forms.MessageBox.Show(contextMessage + "\r\nException details: " + e);
                }
            }
        }

        /// <summary>
        /// Full capture, run on the worker thread. It deletes work_dir_base and runs the steps with
        /// fixed progress marks from 0 to 30, lets CollectSystemLogs move the display from 31
        /// towards 89, then zips dest_work_path into work_dir_base\logs.zip, copies the zip to
        /// saveFileName and deletes work_dir_base again. Each step is written as Step() &amp;&amp;
        /// result, so it is always called; swapping the operands would skip every step after the
        /// first failure.
        /// </summary>
        public bool SaveAllLogsIntoZipArchive()
        {
            bool wholeWorkflow_Result = true;

            // Delete work directory
            try
            {
                // Removes what any earlier run left behind, read-only files included. A failure is
                // reported through ShowErrorMessage, but collection continues.
                utilities.Utils.DeleteReadOnlyDirectory(work_dir_base, true);
            }
            catch (System.Exception ex)
            {
                wholeWorkflow_Result = false;
                string context = "SaveAllLogsIntoZipArchive failed to delete work_dir_base.";
                ShowErrorMessage(context, ex);
            }

            // Collect logs(first 89%).
            updateProgress(0);
            // Each number passed to updateProgress is the percentage shown just before the next
            // step runs, together with the file count so far.
            wholeWorkflow_Result = CollectEventViewerLog() && wholeWorkflow_Result;

            updateProgress(1);
            wholeWorkflow_Result = CollectBiosLog() && wholeWorkflow_Result;            // Internal method would call Logger to do the things.

            updateProgress(2);
            wholeWorkflow_Result = CollectDiskInfoLog() && wholeWorkflow_Result;        // Ditto.

            updateProgress(3);
            wholeWorkflow_Result = CollectMailboxLog() && wholeWorkflow_Result;

            updateProgress(4);
            wholeWorkflow_Result = CollectOsProfileLog() && wholeWorkflow_Result;

            updateProgress(5);
            wholeWorkflow_Result = CollectBuildinfoLog() && wholeWorkflow_Result;

            updateProgress(7);
            wholeWorkflow_Result = Collect_MainOSBuildinfoLog() && wholeWorkflow_Result;

            updateProgress(8);
            wholeWorkflow_Result = Collectsoswimversion() && wholeWorkflow_Result;

            updateProgress(9);
            wholeWorkflow_Result = CollectWinreversion() && wholeWorkflow_Result;

            updateProgress(10);
            wholeWorkflow_Result = CollectManifestFile() && wholeWorkflow_Result;

            updateProgress(11);
            wholeWorkflow_Result = CollectTelemetryFile() && wholeWorkflow_Result;

            updateProgress(12);
            wholeWorkflow_Result = CollectSDR() && wholeWorkflow_Result;

            updateProgress(13);
            wholeWorkflow_Result = CollectRecoveryOEMLogs() && wholeWorkflow_Result;

            updateProgress(14);
            wholeWorkflow_Result = CollectPrisaRixLog() && wholeWorkflow_Result;

            updateProgress(15);
            wholeWorkflow_Result = CollectMainOsLog() && wholeWorkflow_Result;

            updateProgress(16);
            wholeWorkflow_Result = CollectRecoveryVersionInfo() && wholeWorkflow_Result;


            updateProgress(17);
            wholeWorkflow_Result = CollectTorritixDiagsXML() && wholeWorkflow_Result;

            updateProgress(18);
            wholeWorkflow_Result = CollectWINRELog() && wholeWorkflow_Result;

            updateProgress(19);
            // NVRAM data is read only on non-release builds. Progress stays at 19 for both this
            // step and the CloudSOS step.
            if (!Utils.IsReleaseBuild())
            {
                updateProgress(19);
                wholeWorkflow_Result = CollectNVRAMData() && wholeWorkflow_Result;
            }
            wholeWorkflow_Result = CollectCloudSOSLog() && wholeWorkflow_Result;

            updateProgress(20);
            wholeWorkflow_Result = CollectBCDFiles() && wholeWorkflow_Result;

            updateProgress(21);
            wholeWorkflow_Result = CollectWindowsSetupLogs() && wholeWorkflow_Result;

            updateProgress(22);
            wholeWorkflow_Result = ExportWimInfoInImagePartition() && wholeWorkflow_Result;

            updateProgress(23);
            wholeWorkflow_Result = ExportPBREventLog() && wholeWorkflow_Result;

            updateProgress(24);
            wholeWorkflow_Result = CollectSysSettingFiles() && wholeWorkflow_Result;

            updateProgress(25);
            wholeWorkflow_Result = CollectDCULogs() && wholeWorkflow_Result;

            updateProgress(26);
            wholeWorkflow_Result = CollectCloudOSRILogs() && wholeWorkflow_Result;

            updateProgress(27);
            wholeWorkflow_Result = CollectOsriToolLogs() && wholeWorkflow_Result;

            updateProgress(28);
            wholeWorkflow_Result = CollectDismToolLogs() && wholeWorkflow_Result;

            updateProgress(29);
            wholeWorkflow_Result = CollectRecoveryAssitantLogs() && wholeWorkflow_Result;

            updateProgress(30);
            // This step updates the progress itself, moving the display from 31 towards 89 as
            // records are written.
            wholeWorkflow_Result = CollectSystemLogs() && wholeWorkflow_Result;

            updateProgress(89);

            // Start to save logs into zip archive(89-90%).

            try
            {
                // Any older logs.zip is removed first because ZipFile.CreateFromDirectory throws
                // if the target file already exists.
                wholeWorkflow_Result = FileUtils.DeleteFileQuietly(dest_zip_path) && wholeWorkflow_Result;
            }
            catch (System.Exception ex)
            {
                Logger.Error("Failed to delete existed log package file " + dest_zip_path + ".\r\nException details: ", ex);
                wholeWorkflow_Result = false;
            }

            try
            {
                // With includeBaseDirectory false, the contents of dest_work_path sit at the
                // archive root and the work\<timestamp> folder names are not stored.
                ZipFile.CreateFromDirectory(dest_work_path, dest_zip_path, CompressionLevel.Optimal, false);
            }
            catch (System.Exception)
            {
                Logger.Error("Failed to create zip file '" + dest_zip_path + "' of source directory '" + dest_work_path + "'!");
                wholeWorkflow_Result = false;
            }

            updateProgress(90);
            // Copies the archive to the file the user chose. The working copy under work_dir_base
            // is deleted in the next step.
            wholeWorkflow_Result = FileUtils.CopyFileQuietly(dest_zip_path, saveFileName) && wholeWorkflow_Result;

            // Clean up work folder.
            try
            {
                // The recursive delete also removes logs.zip, so after this the archive exists
                // only at saveFileName.
                wholeWorkflow_Result = FileUtils.DeleteDirQuietly(work_dir_base, recursive: true) && wholeWorkflow_Result;
            }
            catch (System.Exception exception)
            {
                Logger.Error("Failed to delete workining base folder '" + work_dir_base + "'! Exception:" + exception);
                wholeWorkflow_Result = false;
            }

            return wholeWorkflow_Result;
        }

        /// <summary>
        /// Sets the progress text on the UI thread through Invoke, which blocks the worker until
        /// the text is applied. The text is the localised prefix, the percentage and _logCount on
        /// separate lines: ratio 12 with 5 files gives "prefix \n 12% \n 5", and with
        /// RightToLeftLayout the percent sign comes first (%12). Invoke needs a window handle,
        /// which a form built with the headless constructor does not have.
        /// </summary>
        void updateProgress(int ratio)
        {
            this.Invoke((Action)(() =>
            {
                if (this.RightToLeftLayout)
                {
                    this.ProgressBarTips.Text = String.Format("{0} \n %{1} \n {2}", GetApplicationResource(_ProgressResKey), ratio, _logCount);
                }
                else
                {
                    this.ProgressBarTips.Text = String.Format("{0} \n {1}% \n {2}", GetApplicationResource(_ProgressResKey), ratio, _logCount);
                }
            }
        ));
        }
        
        /// <summary>
        /// Deletes a folder tree depth-first: subfolders first, then the files in this folder, then
        /// the folder itself through FileSysUtils.TryToDeleteDirectory. A null, empty or missing
        /// path returns at once. A file delete that fails throws out of the whole walk.
        /// </summary>
        private void DeleteRecursionDirectory(string strDirectory)
        {
            if (String.IsNullOrEmpty(strDirectory) || !Directory.Exists(strDirectory))
            {
                return;
            }

            DirectoryInfo info = new DirectoryInfo(strDirectory);
            foreach (DirectoryInfo dir in info.GetDirectories())
            {
                DeleteRecursionDirectory(dir.FullName);
            }
            foreach (FileInfo file in info.GetFiles())
            {
                file.Delete();
            }

            FileSysUtils.TryToDeleteDirectory(strDirectory);
        }

        /// <summary>
        /// Copies sourceDirectory into destDirectory recursively: the files go through CopyFile,
        /// then each subfolder is copied, except those named sec at any depth. Missing destination
        /// folders are created. A subfolder's target is destDirectory joined with its path relative
        /// to sourceDirectory; for example, source C:\a with subfolder C:\a\b maps to
        /// &lt;dest&gt;\b.
        /// </summary>
        public void CopyDirectory(string sourceDirectory, string destDirectory)
        {
            LogWrapper.Logger.FatalIf(!sourceDirectory.EndsWith("\\") && !sourceDirectory.EndsWith("/"), "CopyDirectory wrong sourceDirectory:" + sourceDirectory);
            LogWrapper.Logger.FatalIf(!destDirectory.EndsWith("\\") && !destDirectory.EndsWith("/"), "CopyDirectory wrong destDirectory:" + destDirectory);
          
            if (!Directory.Exists(sourceDirectory))
            {
                LogWrapper.Logger.Error("CopyDirectory sourceDirectory doesn't exist! sourceDirectory:" + sourceDirectory);
                Directory.CreateDirectory(sourceDirectory);
            }

            if (!Directory.Exists(destDirectory))
            {
                Directory.CreateDirectory(destDirectory);
            }

            CopyFile(sourceDirectory, destDirectory);
            var subdirs = Directory.GetDirectories(sourceDirectory);
            foreach (string srcdir in subdirs)
            {
                DirectoryInfo subdir = new DirectoryInfo(srcdir);
                if (subdir.Name == "sec")
                {
                    continue;
                }
                string destdir = Path.Combine(destDirectory, getSubPath(sourceDirectory, srcdir));
                CopyDirectory(srcdir, destdir);
            }
        }

        /// <summary>
        /// Copies only the files directly inside sourceDirectory, not its subfolders, to the same
        /// relative names under destDirectory. Existing files are overwritten, and each copy is
        /// counted in _logCount.
        /// </summary>
        public void CopyFile(string sourceDirectory, string destDirectory)
        {
            LogWrapper.Logger.FatalIf(!sourceDirectory.EndsWith("\\") && !sourceDirectory.EndsWith("/"), "CopyFile wrong sourceDirectory:" + sourceDirectory);
            LogWrapper.Logger.FatalIf(!destDirectory.EndsWith("\\") && !destDirectory.EndsWith("/"), "CopyFile wrong destDirectory:" + destDirectory);

            var fileList = Directory.GetFiles(sourceDirectory);
            foreach (string srcfile in fileList)
            {
                string destfile = Path.Combine(destDirectory, getSubPath(sourceDirectory, srcfile));
                if (File.Exists(destfile))
                {
                    File.Copy(srcfile, destfile, true);
                    UpdateLogFileCount(destfile);
                }
                else
                {
                    File.Copy(srcfile, destfile);
                    UpdateLogFileCount(destfile);
                }
            }
        }

        /// <summary>
        /// Deletes a file after clearing a read-only attribute, since File.Delete refuses read-only
        /// files. The check looks for ReadOnly in the attribute names, for example "ReadOnly,
        /// Archive". Setting Normal also clears every other attribute.
        /// </summary>
        public static void DeleteFile(string destinationFile)
        {
            FileInfo destinfo = new FileInfo(destinationFile);
            if (destinfo.Attributes.ToString().IndexOf("ReadOnly") != -1)             // destinfo is readonly.
            {
                destinfo.Attributes = System.IO.FileAttributes.Normal;               // Remove read-only property.
            }

            File.Delete(destinationFile);
        }

        /// <summary>
        /// Returns fullPath with the baseDir prefix and one leading separator removed. baseDir C:\a
        /// and fullPath C:\a\b.txt give b.txt, and baseDir C:\a\ gives the same result. The prefix
        /// is cut by length only and never compared.
        /// </summary>
        private static string getSubPath(string baseDir, string fullPath)
        {
            string subPath = fullPath.Substring(baseDir.Length);
            if (subPath.StartsWith(@"\") || subPath.StartsWith(@"/"))
            {
                subPath = subPath.Substring(1);
            }
            return subPath;
        }
        private void LogExportForm_FormClosed(object sender, FormClosedEventArgs e)
        {
            // Aborts the capture worker if one was ever started.
            if (_logThread != null)
            {
                //强制关闭不可取消，所以需要先关闭线程
                _logThread.Abort();
            }
        }

        private void CloseFormBut_Click(object sender, EventArgs e)
        {
            //关闭应用
            this.Close();
        }
        /// <summary>
        /// Load handler, run again by SetCulture through OnLoad. It sets the thread UI culture to
        /// Resx.Resource.Culture so that GetApplicationResource resolves in that language, sets the
        /// layout direction and copies it to the progress bar, and reapplies the localised texts.
        /// It also sets Control.CheckForIllegalCrossThreadCalls to false, so control access from
        /// the worker in LogThreadCallBack raises no cross-thread exception, and then applies the
        /// theme.
        /// </summary>
        private void LogExportForm_Load(object sender, EventArgs e)
        {
            KeyPreview = true;
            //Set default culture
            System.Threading.Thread.CurrentThread.CurrentUICulture = Resx.Resource.Culture;

            UIHelper.setupFormDirectionBasedOnCurrentCultureInfomation(this);
            logProgressBar.RightToLeftLayout = this.RightToLeftLayout;

            //Set localization string
            this.CollectionName.Text = LogExportForm.GetApplicationResource(_NameResKey);
            this.CaptureBtn.Text = LogExportForm.GetApplicationResource(_CaptureResKey);
            this.ProgressBarTips.Text = LogExportForm.GetApplicationResource(_ProgressResKey);
            this.FunctionTips.Text = LogExportForm.GetApplicationResource(_FunctionResKey);
            this.CollectTitle.Text = LogExportForm.GetApplicationResource(_TitleResKey);
            //Deal with illegal cross thread call
            Control.CheckForIllegalCrossThreadCalls = false;

            //set cyberel CAPTURE theme
            isCyberel = Utils.IsCyberel();

            SetAppTheme();
        }

        /// <summary>
        /// Looks up a string in the LogCollectionTool.Resx.Resource table for the current thread's
        /// UI culture, building a new ResourceManager on every call. An exception is logged and
        /// gives an empty string; an unknown key gives null, as ResourceManager.GetString does.
        /// </summary>
        public static string GetApplicationResource(string strResourceKey)
        {
            string strResource = "";
            try
            {
                ResourceManager rm = new ResourceManager("LogCollectionTool.Resx.Resource", typeof(LogExportForm).Assembly);
                strResource = rm.GetString(strResourceKey);
            }
            catch (Exception ex)
            {
                LogWrapper.Logger.Error("Exception occurred when GetApplicationResource : " + ex);
            }
            return strResource;
        }

        private void CollectTitle_MouseDown(object sender, MouseEventArgs e)
        {
            // The CollectTitle_* handlers are wired to CollectTitle and the label4_* handlers to the
            // header strip. Both move the form by the mouse delta since the last event.
            mov = true;
            // Screen coordinates from Control.MousePosition are used rather than e.X and e.Y, so
            // moving the form under the pointer does not distort the next delta.
            xpos = Control.MousePosition.X;
            ypos = Control.MousePosition.Y;
        }

        /// <summary>
        /// Leaving the label ends the drag, so a pointer that moves faster than the label follows
        /// stops moving the form.
        /// </summary>
        private void CollectTitle_MouseLeave(object sender, EventArgs e)
        {
            xpos = 0;
            ypos = 0;
            mov = false;
        }

        /// <summary>
        /// Moves the form by how far the pointer travelled since the last event, then stores the
        /// new position. For example, a pointer moving from (100,50) to (110,45) shifts the form 10
        /// right and 5 up.
        /// </summary>
        private void CollectTitle_MouseMove(object sender, MouseEventArgs e)
        {
            if (mov)
            {
                this.Left = this.Left + (Control.MousePosition.X - xpos);
                this.Top = this.Top + (Control.MousePosition.Y - ypos);
                xpos = Control.MousePosition.X;
                ypos = Control.MousePosition.Y;
            }
        }

        private void CollectTitle_MouseUp(object sender, MouseEventArgs e)
        {
            mov = false;
        }

        /// <summary>
        /// Same drag logic as the CollectTitle handlers, for the header strip that lies behind the
        /// title.
        /// </summary>
        private void label4_MouseDown(object sender, MouseEventArgs e)
        {
            mov = true;
            xpos = Control.MousePosition.X;
            ypos = Control.MousePosition.Y;
        }

        private void label4_MouseLeave(object sender, EventArgs e)
        {
            xpos = 0;
            ypos = 0;
            mov = false;
        }

        private void label4_MouseMove(object sender, MouseEventArgs e)
        {
            if (mov)
            {
                this.Left = this.Left + (Control.MousePosition.X - xpos);
                this.Top = this.Top + (Control.MousePosition.Y - ypos);
                xpos = Control.MousePosition.X;
                ypos = Control.MousePosition.Y;
            }
        }

        private void label4_MouseUp(object sender, MouseEventArgs e)
        {
            mov = false;
        }

        /// <summary>
        /// With KeyPreview on, the form sees keys before its controls. Alt+F4 is marked handled
        /// only while a capture is running, Ctrl+K opens the DisableSos dialog at any time, and
        /// Ctrl+Alt+T steps through UI cultures on non-release builds.
        /// </summary>
        private void LogExportForm_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.F4 && e.Modifiers == Keys.Alt && isInProgress)
            {
                // Intercept ALT + F4 keystroke.
                e.Handled = true;
            }

            if (e.Control && e.KeyCode == Keys.K)
            {
                DisableSosComponets();
            }
            if (Program.IsReleaseBuild() == false
                && e.Control
                && e.Alt
                && e.KeyCode == Keys.T)
            {

                TraverseAllSupportedLocales();
            }
        }

        /// <summary>
        /// Static, so the position in the rotation is kept across forms.
        /// TraverseAllSupportedLocales refills it from Program.LocaleList whenever it is empty.
        /// </summary>
        private static Queue<string> SupportedLocales = new Queue<string>();

        /// <summary>
        /// Each call switches to the next locale in Program.LocaleList order. After the last one
        /// the queue is refilled and the cycle starts again. An empty LocaleList leaves the culture
        /// unchanged.
        /// </summary>
        private void TraverseAllSupportedLocales()
        {
            if (SupportedLocales.Count == 0)
            {
                Program.LocaleList.ForEach((locale) => { SupportedLocales.Enqueue(locale); });
            }
            if (SupportedLocales.Count > 0)
            {
                SetCulture(new System.Globalization.CultureInfo(SupportedLocales.Dequeue()));
            }
        }

        /// <summary>
        /// Sets the resource culture and reruns OnLoad, which raises Load, so LogExportForm_Load
        /// reapplies culture, direction and texts. That handler does not read the null EventArgs.
        /// </summary>
        private void SetCulture(System.Globalization.CultureInfo culinfo)
        {
            Resx.Resource.Culture = culinfo;
            OnLoad(null);
        }

        /// <summary>
        /// Only the isCyberel branch changes anything: black backgrounds and a different logo and
        /// button image. Otherwise the designer colours stay.
        /// </summary>
        private void SetAppTheme()
        {

            if (this.isCyberel)
            {
                this.Delllogo.Image = Resx.Resource.cyberel_logo_25x35;
                this.Delllogo.BackColor = Color.Black;
                this.CollectTitle.BackColor = Color.Black;
                this.label4.BackColor = Color.Black;
                this.CloseFormBut.BackColor = Color.Black;
                this.CaptureBtn.BackColor = Color.Black;
                this.CaptureBtn.BackgroundImage = Resx.Resource.ButtonCyberel;
            }

        }

        /// <summary>
        /// Hover highlight for the close button, used only in the isCyberel theme; MouseLeave sets
        /// it back to black.
        /// </summary>
        private void CloseFormBut_MouseEnter(object sender, EventArgs e)
        {
            if (this.isCyberel)
            {
                this.CloseFormBut.BackColor = Color.LightGray;
            }
        }

        private void CloseFormBut_MouseLeave(object sender, EventArgs e)
        {
            if (this.isCyberel)
            {
                this.CloseFormBut.BackColor = Color.Black;
            }
        }

        /// <summary>
        /// Disposes the designer component container together with the form.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer layout. label4 is the full-width header strip. It is added to Controls last, so
        /// it sits lowest in the z-order and the logo, title and close button draw on top of it.
        /// CaptureBtn.Click is wired to FileSelecter_Click, and the form's Load, KeyDown and
        /// FormClosed events to their handlers.
        /// </summary>
        private void InitializeComponent()
        {
            this.FunctionTips = new System.Windows.Forms.Label();
            this.saveFileDialog = new System.Windows.Forms.SaveFileDialog();
            this.CloseFormBut = new System.Windows.Forms.Button();
            this.CollectionName = new System.Windows.Forms.Label();
            this.ProgressBarTips = new System.Windows.Forms.Label();
            this.CollectTitle = new System.Windows.Forms.Label();
            this.Delllogo = new System.Windows.Forms.PictureBox();
            this.CaptureBtn = new System.Windows.Forms.Button();
            this.label4 = new System.Windows.Forms.Label();
            this.logProgressBar = new NewProgressBar();
            ((System.ComponentModel.ISupportInitialize)(this.Delllogo)).BeginInit();
            this.SuspendLayout();
            // 
            // FunctionTips
            // 
            this.FunctionTips.BackColor = System.Drawing.SystemColors.ButtonShadow;
            this.FunctionTips.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F);
            this.FunctionTips.ForeColor = System.Drawing.Color.White;
            this.FunctionTips.Location = new System.Drawing.Point(67, 217);
            this.FunctionTips.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.FunctionTips.Name = "FunctionTips";
            this.FunctionTips.Size = new System.Drawing.Size(487, 121);
            this.FunctionTips.TabIndex = 0;
            // 
            // CloseFormBut
            // 
            this.CloseFormBut.BackColor = System.Drawing.Color.FromArgb(0, 133, 195);
            this.CloseFormBut.FlatAppearance.BorderSize = 2;
            this.CloseFormBut.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.CloseFormBut.ForeColor = System.Drawing.Color.White;
            this.CloseFormBut.Location = new System.Drawing.Point(565, 15);
            this.CloseFormBut.Margin = new System.Windows.Forms.Padding(4);
            this.CloseFormBut.Name = "CloseFormBut";
            this.CloseFormBut.Size = new System.Drawing.Size(35, 32);
            this.CloseFormBut.TabIndex = 1;
            this.CloseFormBut.Text = "X";
            this.CloseFormBut.UseVisualStyleBackColor = false;
            this.CloseFormBut.Click += new System.EventHandler(this.CloseFormBut_Click);
            this.CloseFormBut.MouseEnter += new System.EventHandler(this.CloseFormBut_MouseEnter);
            this.CloseFormBut.MouseLeave += new System.EventHandler(this.CloseFormBut_MouseLeave);
            // 
            // CollectionName
            // 
            this.CollectionName.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.CollectionName.BackColor = System.Drawing.Color.White;
            this.CollectionName.Font = new System.Drawing.Font("Microsoft Sans Serif", 16F);
            this.CollectionName.ForeColor = System.Drawing.Color.FromArgb(0, 133, 195);
            this.CollectionName.Location = new System.Drawing.Point(100, 103);
            this.CollectionName.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.CollectionName.Name = "CollectionName";
            this.CollectionName.Size = new System.Drawing.Size(400, 98);
            this.CollectionName.TabIndex = 2;
            this.CollectionName.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // ProgressBarTips
            // 
            this.ProgressBarTips.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
            | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.ProgressBarTips.BackColor = System.Drawing.Color.White;
            this.ProgressBarTips.Font = new System.Drawing.Font("Microsoft Sans Serif", 10F);
            this.ProgressBarTips.ForeColor = System.Drawing.Color.FromArgb(0, 133, 195);
            this.ProgressBarTips.Location = new System.Drawing.Point(20, 415);
            this.ProgressBarTips.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.ProgressBarTips.Name = "ProgressBarTips";
            this.ProgressBarTips.Size = new System.Drawing.Size(577, 122);
            this.ProgressBarTips.TabIndex = 3;
            this.ProgressBarTips.TextAlign = System.Drawing.ContentAlignment.TopCenter;
            // 
            // CollectTitle
            // 
            this.CollectTitle.AutoSize = true;
            this.CollectTitle.BackColor = System.Drawing.Color.FromArgb(0, 133, 195);
            this.CollectTitle.Font = new System.Drawing.Font("Microsoft Sans Serif", 20F);
            this.CollectTitle.ForeColor = System.Drawing.Color.White;
            this.CollectTitle.Location = new System.Drawing.Point(76, 11);
            this.CollectTitle.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.CollectTitle.Name = "CollectTitle";
            this.CollectTitle.Size = new System.Drawing.Size(227, 39);
            this.CollectTitle.TabIndex = 5;
            this.CollectTitle.Text = "SupportAssist";
            this.CollectTitle.MouseDown += new System.Windows.Forms.MouseEventHandler(this.CollectTitle_MouseDown);
            this.CollectTitle.MouseLeave += new System.EventHandler(this.CollectTitle_MouseLeave);
            this.CollectTitle.MouseMove += new System.Windows.Forms.MouseEventHandler(this.CollectTitle_MouseMove);
            this.CollectTitle.MouseUp += new System.Windows.Forms.MouseEventHandler(this.CollectTitle_MouseUp);
            // 
            // Delllogo
            // 
            this.Delllogo.BackColor = System.Drawing.Color.FromArgb(0, 133, 195);
            this.Delllogo.Image = global::LogCollectionTool.Properties.Resources.Delllogo;
            this.Delllogo.Location = new System.Drawing.Point(20, 11);
            this.Delllogo.Margin = new System.Windows.Forms.Padding(4);
            this.Delllogo.Name = "Delllogo";
            this.Delllogo.Size = new System.Drawing.Size(48, 50);
            this.Delllogo.TabIndex = 6;
            this.Delllogo.TabStop = false;
            // 
            // CaptureBtn
            // 
            this.CaptureBtn.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.CaptureBtn.BackColor = System.Drawing.Color.FromArgb(0, 133, 195);
            this.CaptureBtn.BackgroundImage = global::LogCollectionTool.Properties.Resources.Button;
            this.CaptureBtn.FlatAppearance.BorderSize = 0;
            this.CaptureBtn.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.CaptureBtn.Font = new System.Drawing.Font("Microsoft Sans Serif", 16F);
            this.CaptureBtn.ForeColor = System.Drawing.Color.White;
            this.CaptureBtn.Location = new System.Drawing.Point(164, 541);
            this.CaptureBtn.Margin = new System.Windows.Forms.Padding(4);
            this.CaptureBtn.Name = "CaptureBtn";
            this.CaptureBtn.Size = new System.Drawing.Size(256, 42);
            this.CaptureBtn.TabIndex = 0;
            this.CaptureBtn.UseVisualStyleBackColor = false;
            this.CaptureBtn.Click += new System.EventHandler(this.FileSelecter_Click);
            // 
            // label4
            // 
            this.label4.BackColor = System.Drawing.Color.FromArgb(0, 133, 195);
            this.label4.Location = new System.Drawing.Point(0, 0);
            this.label4.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(620, 62);
            this.label4.TabIndex = 7;
            this.label4.MouseDown += new System.Windows.Forms.MouseEventHandler(this.label4_MouseDown);
            this.label4.MouseLeave += new System.EventHandler(this.label4_MouseLeave);
            this.label4.MouseMove += new System.Windows.Forms.MouseEventHandler(this.label4_MouseMove);
            this.label4.MouseUp += new System.Windows.Forms.MouseEventHandler(this.label4_MouseUp);
            // 
            // logProgressBar
            // 
            this.logProgressBar.ForeColor = System.Drawing.Color.FromArgb(0, 133, 195);
            this.logProgressBar.Location = new System.Drawing.Point(107, 379);
            this.logProgressBar.Margin = new System.Windows.Forms.Padding(4);
            this.logProgressBar.Name = "logProgressBar";
            this.logProgressBar.RightToLeft = System.Windows.Forms.RightToLeft.Yes;
            this.logProgressBar.Size = new System.Drawing.Size(407, 32);
            this.logProgressBar.Style = System.Windows.Forms.ProgressBarStyle.Marquee;
            this.logProgressBar.TabIndex = 4;
            // 
            // LogExportForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 16F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.AutoValidate = System.Windows.Forms.AutoValidate.EnableAllowFocusChange;
            this.BackColor = System.Drawing.Color.White;
            this.ClientSize = new System.Drawing.Size(620, 638);
            this.Controls.Add(this.Delllogo);
            this.Controls.Add(this.CollectTitle);
            this.Controls.Add(this.logProgressBar);
            this.Controls.Add(this.ProgressBarTips);
            this.Controls.Add(this.CollectionName);
            this.Controls.Add(this.CloseFormBut);
            this.Controls.Add(this.FunctionTips);
            this.Controls.Add(this.CaptureBtn);
            this.Controls.Add(this.label4);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.KeyPreview = true;
            this.Margin = new System.Windows.Forms.Padding(4);
            this.Name = "LogExportForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "LogCollectionTool";
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.LogExportForm_FormClosed);
            this.Load += new System.EventHandler(this.LogExportForm_Load);
            this.KeyDown += new System.Windows.Forms.KeyEventHandler(this.LogExportForm_KeyDown);
            ((System.ComponentModel.ISupportInitialize)(this.Delllogo)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
