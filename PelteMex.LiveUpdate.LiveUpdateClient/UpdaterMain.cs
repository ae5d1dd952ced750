/*
 * Runs the update client, either as a visible window or from the tray only. It finds the local
 * installation through the registry and asks a web server whether the updater itself is current.
 * It then checks the user's login, fetches news and uploads an inventory of installed modules to
 * get back the list of applicable updates. Chosen updates and their notes are queued on a
 * DownloadManager, and its events are marshalled with InvokeRequired/Invoke so handlers touch
 * controls only on the UI thread. When every download has finished, each confirmed installer is
 * run in turn, the installation is re-scanned and each verified install is reported to the server.
 * SetEnvironment must run before any check, because it fills the paths, temp folder and encrypted
 * serial that every server call and module scan read.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text;
using System.Windows.Forms;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.Configuration;
using System.Reflection;

using Microsoft.Win32;

using log4net;

using PelteMex.SettingsManager;
using PelteMex.LiveUpdate.DataAccess;

using ICSharpCode.SharpZipLib.Zip;

namespace PelteMex.LiveUpdate.LiveUpdateClient
{
    public partial class UpdaterMain : Form
    {

        #region Import Section
        /// <summary>
        /// Main logger for progress and errors of every step.
        /// </summary>
        private static readonly ILog logger = LogManager.GetLogger(typeof(UpdaterMain));
        /// <summary>
        /// Separate named logger, written only in hosting mode, that records which Windows account
        /// checked which login and with what result.
        /// </summary>
        private static readonly ILog logonLogger = LogManager.GetLogger("LogonLogger");
        #endregion

        #region Private Constants
        /// <summary>
        /// Format strings that take the drive letter as {0}; SetEnvironment fills them, so drive F
        /// gives F:\NextUpdate\Documenti\ and F:\NextUpdate\Temp\.
        /// </summary>
        private static string DOCUMENTS_DOWNLOAD_PATH = @"{0}:\NextUpdate\Documenti\";
        private static string TEMP_DOWNLOAD_PATH = @"{0}:\NextUpdate\Temp\";
        /// <summary>
        /// Subkey created under the vendor key in HKEY_CURRENT_USER; its General child holds the
        /// stored paths and serial.
        /// </summary>
        private static string REGISTRY_APP_KEY = @"NextUpdate";
        /// <summary>
        /// Inventory file written into tempPath by CheckInstalledModules, uploaded, then deleted.
        /// </summary>
        private static string INSTALLEDMODULES_FILENAME = @"installedmodules.lst";
        /// <summary>
        /// Process name without extension, which is the form Process.GetProcessesByName expects;
        /// matching processes in the current session are killed before each installer runs.
        /// </summary>
        private static string PROCESS_TO_KILL = "wruncbl";
        /// <summary>
        /// Value names under the General key: SetEnvironment reads the three paths and writes
        /// defaults back, and the serial is stored as a binary value.
        /// </summary>
        private static string HKCU_INSTALLLOGPATH_KEY = @"InstallLogPath";
        private static string HKCU_BASEMODULESINIPATH_KEY = @"BaseModulesIniPath";
        private static string HKCU_GATEWAYINIPATH_KEY = @"GatewayIniPath";
        private static string HKCU_SERIALNUMBER_KEY = @"SerialNumber";
        /// <summary>
        /// Balloon display time in milliseconds passed to every ShowBalloonTip call.
        /// </summary>
        private static int NOTIFY_BALOON_TIMEOUT = 60000;
        #endregion

        #region Delegates
        /// <summary>
        /// Delegate types that let each Handle... method re-enter itself on the UI thread through
        /// Control.Invoke when a DownloadManager event arrives on another thread.
        /// </summary>
        delegate void HandleAllDownloadsCompletedCallback(DownloadEventArgs e);
        delegate void HandleDownloadFileCompletedCallback(DownloadEventArgs e);
        delegate void HandleDownloadFileStartedCallback(DownloadEventArgs e);
        delegate void HandleDownloadProgressChangedCallback(DownloadEventArgs e);
        #endregion

        #region Properties
        public string AssemblyCopyright
        {
            get
            {
                object[] attributes = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyCopyrightAttribute), false);
                if (attributes.Length == 0)
                {
                    // With no attribute present the footer shows only the trailing rights
                    // sentence.
                    return "";
                }
                return ((AssemblyCopyrightAttribute)attributes[0]).Copyright;
            }
        }
        #endregion

        #region Private Members
        private PelteMexSettings settings;
        /// <summary>
        /// Single WebClient shared by every server request. Each caller clears or replaces
        /// QueryString before use, because UploadFile leaves the user parameter in it.
        /// </summary>
        private WebClient wc;
        /// <summary>
        /// Queues files, downloads them and raises the four events wired in the constructor;
        /// SetEnvironment sets its TempFolder.
        /// </summary>
        private DownloadManager dm;
        /// <summary>
        /// Builds the installed-module inventory from ini files and the install log, both before
        /// the server check and after each installer to verify it.
        /// </summary>
        private InstalledModulesGateway imgw;
        private UpdatesGateway ugw;
        /// <summary>
        /// Installers go under the user's app data in downloadPath, release notes go in
        /// documentsDownloadPath, and scratch files such as the inventory and license dump go in
        /// tempPath.
        /// </summary>
        private string downloadPath;
        private string documentsDownloadPath;
        private string tempPath;
        /// <summary>
        /// Inventory source files; SetEnvironment loads them from the registry or fills defaults on
        /// the selected drive.
        /// </summary>
        private string installLogPath;
        private string baseModulesIniPath;
        private string gatewayIniPath;
        /// <summary>
        /// Encrypted serial bytes; CryptoUtility.DecryptString turns them into the user value sent
        /// with each request. While null, CheckCredentials reports a communication error and sends
        /// nothing.
        /// </summary>
        private byte[] serialNumber;
        /// <summary>
        /// Set once the updater's own new version has been launched. It stops that installer from
        /// being deleted in hosting mode and blocks opening the home page.
        /// </summary>
        private bool isUpdatingClient;
        /// <summary>
        /// When true, the form starts minimized and out of the taskbar and reports through the tray
        /// balloon instead of message boxes. Clicking the balloon or the icon clears it, so later
        /// prompts become visible.
        /// </summary>
        private bool silentMode;
        /// <summary>
        /// Last balloon text built by a check; WndProc shows it again on request.
        /// </summary>
        private string labelUpdates;
        /// <summary>
        /// Hosting mode acts on balloons without a click, deletes installers after use and logs
        /// credential checks to logonLogger.
        /// </summary>
        private bool isHostingMode;
        /// <summary>
        /// True when the server reported a newer updater. A tray click then starts the download
        /// queued by CheckForUpdates instead of showing the module chooser.
        /// </summary>
        private bool newVersionAvailable;
        private bool sendRemoteNotify;
        /// <summary>
        /// Updates returned for the installed modules; ChooseAndInstallUpdates empties the list
        /// after showing the chooser.
        /// </summary>
        private List<VersionData> availableUpdates;
        /// <summary>
        /// Whether the last check found module updates. It is passed to the news dialog and decides
        /// whether closing is offered after the news.
        /// </summary>
        private bool updatesAvailable;
        /// <summary>
        /// News from the last check and its unread count; ShowLatestNews needs both a non-null
        /// collection and a count above zero.
        /// </summary>
        private NewsCollection latestNews;
        private int latestNewsCount;
        #endregion

        #region Constructor
        /// <summary>
        /// Builds all helpers and state, then resolves the installation environment; the check
        /// itself starts later, from OnShown in silent mode or from the update button. When
        /// readFromKey is set, pSerial is replaced by the binary serial stored in the registry,
        /// which is null if none has been saved yet.
        /// </summary>
        public UpdaterMain(bool silentMode, bool hostingMode, bool sendRemoteNotify, bool readFromKey, object pSerial)
        {
            InitializeComponent();

            // Looks for settings.dat in the per-user app data folder, then in the common app data
            // folder. It finally falls back to the executable's folder without checking that the
            // file exists there.
            string userSettingsFile = Path.Combine(Application.UserAppDataPath, @"settings.dat");
            if (!File.Exists(userSettingsFile))
            {
                userSettingsFile = Path.Combine(Application.CommonAppDataPath, @"settings.dat");
                if (!File.Exists(userSettingsFile))
                {
                    userSettingsFile = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), @"settings.dat");
                }
            }
            settings = new PelteMexSettings(userSettingsFile);

            // An empty or missing proxyAddress setting leaves both DownloadManager and WebClient
            // on their default proxy.
            string proxyAddress = ConfigurationManager.AppSettings["proxyAddress"];

            dm = new DownloadManager(proxyAddress);
            // These events may be raised off the UI thread; each handler forwards to a Handle...
            // method that marshals with Invoke.
            dm.DownloadFileStarted += new DownloadEventHandler(OnDownloadFileStarted);
            dm.DownloadFileCompleted += new DownloadEventHandler(OnDownloadFileCompleted);
            dm.DownloadProgressChanged += new DownloadEventHandler(OnDownloadProgressChanged);
            dm.AllDownloadsCompleted += new DownloadEventHandler(OnAllDownloadsCompleted);

            wc = new WebClient();
            if (!String.IsNullOrEmpty(proxyAddress))
            {
                wc.Proxy = new WebProxy(proxyAddress);
                // Parameters required to enable windows authentication proxy pass through
                wc.Proxy.Credentials = CredentialCache.DefaultCredentials;
            }

            imgw = new InstalledModulesGateway();
            ugw = new UpdatesGateway();

            latestNews = null;
            latestNewsCount = 0;

            isUpdatingClient = false;

            this.silentMode = silentMode;
            isHostingMode = hostingMode;
            this.sendRemoteNotify = sendRemoteNotify;

            newVersionAvailable = false;
            availableUpdates = null;
            labelUpdates = String.Empty;

            Text = Application.ProductName;

            lblCopyrightInfo.Text = String.Format("{0} Tutti i diritti riservati.", AssemblyCopyright);

            // In silent mode the window stays out of sight until the tray icon or balloon is
            // clicked.
            if (silentMode)
            {
                WindowState = FormWindowState.Minimized;
                ShowInTaskbar = false;
            }

            notifyIcon.Text = Application.ProductName;
            notifyIcon.DoubleClick += new EventHandler(OnNotifyIconClicked);
            notifyIcon.BalloonTipClicked += new EventHandler(OnBaloonTipClicked);

            // The combo is shown only when several drives are configured. The handler is attached
            // before the items are filled, so setting SelectedIndex below already applies the
            // first environment.
            cboEnvironments.Visible = false;
            cboEnvironments.SelectedIndexChanged += new EventHandler(OnChangeEnvironment);
            try
            {
                // Installers are always kept under the user's app data Downloads folder, whatever
                // drive is selected.
                downloadPath = String.Format(@"{0}\Downloads\", Application.UserAppDataPath);
                if (!Directory.Exists(downloadPath))
                {
                    Directory.CreateDirectory(downloadPath);
                }

                // Opens, or creates when missing, the vendor key, REGISTRY_APP_KEY and General
                // under HKEY_CURRENT_USER; here they are needed only to read the saved serial.
                RegistryKey software = Registry.CurrentUser.OpenSubKey("Software", true);

                RegistryKey pelteMex = software.OpenSubKey("pelteMex", true);
                if (pelteMex == null)
                {
                    pelteMex = software.CreateSubKey("pelteMex");
                }

                RegistryKey app_key = pelteMex.OpenSubKey(REGISTRY_APP_KEY, true);
                if (app_key == null)
                {
                    app_key = pelteMex.CreateSubKey(REGISTRY_APP_KEY);
                }

                RegistryKey general = app_key.OpenSubKey("General", true);
                if (general == null)
                {
                    general = app_key.CreateSubKey("General");
                }

                // snValue is null when readFromKey is set and nothing was stored; SetEnvironment
                // then derives a new serial from the installation.
                object snValue = pSerial;
                if (readFromKey)
                {
                    snValue = general.GetValue(HKCU_SERIALNUMBER_KEY, null);
                }

                // Each registry value named conf_X yields drive letter X. With two or more drives
                // the combo path calls SetEnvironment with forceOverwrite and no serial, so the
                // serial is derived again. With one drive or none, the first match or an empty
                // string is used together with the serial from above, and stored paths are kept.
                ICollection<string> logicalDrives = GetLogicalDrives();
                string logicalDrive;
                if (logicalDrives.Count > 1)
                {
                    cboEnvironments.Visible = true;
                    foreach (string envDrive in logicalDrives)
                    {
                        cboEnvironments.Items.Add(String.Format("conf_{0}", envDrive));
                    }
                    cboEnvironments.SelectedIndex = 0;
                }
                else
                {
                    logicalDrive = GetLogicalDrive();
                    SetEnvironment(logicalDrive, false, snValue);
                }
                general.Close();
                app_key.Close();
                pelteMex.Close();
                software.Close();

                // NewsManager keeps its data under the per-user app data folder.
                NewsManager.Initialize(Application.UserAppDataPath);
            }
            catch (Exception ex)
            {
                // Any failure while resolving the environment is only logged; the form still
                // opens, possibly with paths or serial unset.
                logger.Error(ex);
            }
        }
        #endregion

        #region Private Methods

        /// <summary>
        /// Combo items have the form conf_X, so index 5 holds the drive letter: conf_F gives F. A
        /// drive chosen here always overwrites the stored paths and re-derives the serial.
        /// </summary>
        private void OnChangeEnvironment(object sender, EventArgs e)
        {
            string selItem = cboEnvironments.SelectedItem as string;
            if (!string.IsNullOrEmpty(selItem))
            {
                string logicalDrive = selItem.Substring(5, 1);
                SetEnvironment(logicalDrive);
            }
        }

        /// <summary>
        /// Leaves silent mode and restores the window. It then either starts downloading the
        /// updater queued by CheckForUpdates, or shows news and the module chooser. It is also
        /// called directly in hosting mode to act without a click.
        /// </summary>
        void OnBaloonTipClicked(object sender, EventArgs e)
        {
            silentMode = false;
            ShowInTaskbar = true;
            WindowState = FormWindowState.Normal;
            notifyIcon.Text = Application.ProductName;
            if (newVersionAvailable)
            {
                rtxtLog.Text += String.Format("\r\nE' disponibile un aggiornamento per {0}. Download in corso... ", Application.ProductName);
                dm.Start();
            }
            else
            {
                ShowLatestNews();
                ChooseAndInstallUpdates();
            }
        }

        /// <summary>
        /// Same steps as OnBaloonTipClicked, for a double click on the tray icon.
        /// </summary>
        void OnNotifyIconClicked(object sender, EventArgs e)
        {
            silentMode = false;
            ShowInTaskbar = true;
            WindowState = FormWindowState.Normal;
            notifyIcon.Text = Application.ProductName;
            if (newVersionAvailable)
            {
                rtxtLog.Text += String.Format("\r\nE' disponibile un aggiornamento per {0}. Download in corso... ", Application.ProductName);
                dm.Start();
            }
            else
            {
                ShowLatestNews();
                ChooseAndInstallUpdates();
            }
        }

        /// <summary>
        /// Handles WM_SHOWUPDATES by showing the last balloon text again, and in hosting mode by
        /// going on as if the balloon were clicked. Every other message must reach base.WndProc, or
        /// the form stops working.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            const int WM_SHOWUPDATES = 0x0415;
            if (m.Msg == WM_SHOWUPDATES)
            {
                notifyIcon.ShowBalloonTip(NOTIFY_BALOON_TIMEOUT, Application.ProductName, labelUpdates, ToolTipIcon.Info);

                if (isHostingMode)
                {
                    OnBaloonTipClicked(this, EventArgs.Empty);
                }
            }
            else
            {
                base.WndProc(ref m);
            }
        }

        void OnDownloadFileStarted(object sender, DownloadEventArgs e)
        {
            HandleDownloadFileStarted(e);
        }

        /// <summary>
        /// If called from the download thread, it re-invokes itself through Invoke, which blocks
        /// that thread until the log line is appended on the UI thread.
        /// </summary>
        private void HandleDownloadFileStarted(DownloadEventArgs e)
        {
            if (InvokeRequired)
            {
                HandleDownloadFileStartedCallback d = new HandleDownloadFileStartedCallback(HandleDownloadFileStarted);
                this.Invoke(d, new object[] { e });
            }
            else
            {
                // UserState carries the FileToDownload whose Description was given to
                // EnqueueForDownload.
                FileToDownload input = (FileToDownload)e.UserState;
                rtxtLog.Text += String.Format("\r\nDownload di {0} in corso... ", input.Description);
            }
        }

        void OnAllDownloadsCompleted(object sender, DownloadEventArgs e)
        {
            HandleAllDownloadsCompleted(e);
        }

        /// <summary>
        /// Runs the installers on the UI thread once every queued file is down. Files are handled
        /// in the order FilesDownloaded returns them, and only .exe files are acted on; note
        /// documents are reached through VersionData.DocumentPath. For each confirmed module
        /// installer, matching processes are killed, the installer runs to completion, the
        /// installation is re-scanned and success is reported. At the end the user may start a new
        /// check.
        /// </summary>
        private void HandleAllDownloadsCompleted(DownloadEventArgs e)
        {
            try
            {
                if (InvokeRequired)
                {
                    HandleAllDownloadsCompletedCallback d = new HandleAllDownloadsCompletedCallback(HandleAllDownloadsCompleted);
                    this.Invoke(d, new object[] { e });
                }
                else
                {
                    // Records module keys whose installer was declined or not found installed
                    // afterwards, so later releases of the same module in this pass are not
                    // offered.
                    ICollection<FileToDownload> downloadedFiles = dm.FilesDownloaded;
                    Dictionary<string, string> skippedModules = new Dictionary<string, string>();

                    bool exists = false;
                    string releaseKey = String.Empty;
                    foreach (FileToDownload fd in downloadedFiles)
                    {
                        string filePath = fd.FilePath;
                        // Only executables are run; the note downloads queued with
                        // PostDownloadAction.Show pass through untouched.
                        if (filePath.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                        {
                            // The updater's own download was queued with the product name as
                            // description and no VersionData. It is launched and the application
                            // is asked to exit so the new version can run.
                            if (fd.Description == Application.ProductName)
                            {
                                releaseKey = Application.ProductName;
                                exists = true;
                                isUpdatingClient = true;
                                Process.Start(filePath);
                                Application.Exit();
                            }
                            else
                            {
                                VersionData releaseInfo = (VersionData)fd.DownloadInfo;
                                string releaseNotes = string.Empty;
                                exists = false;
                                if (releaseInfo != null)
                                {
                                    // The key joins the grandparent and parent KeyName of the
                                    // release, so grandparent X and parent Y give XY, and all
                                    // releases of one module share a key.
                                    releaseKey = String.Format("{0}{1}", releaseInfo.Parent.Parent.KeyName, releaseInfo.Parent.KeyName);
                                    // Any later release of a module already in skippedModules is
                                    // passed over without showing notes or prompting.
                                    if (skippedModules.ContainsKey(releaseKey))
                                    {
                                        exists = false;
                                    }
                                    else
                                    {
                                        exists = true;
                                    }

                                    if (exists)
                                    {
                                        // DocumentPath was set in ChooseAndInstallUpdates and may
                                        // contain forward slashes from GeneratePath, which OpenPDF
                                        // turns into backslashes.
                                        releaseNotes = releaseInfo.DocumentPath;
                                        if (File.Exists(releaseNotes))
                                        {
                                            if (releaseNotes.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
                                            {
                                                OpenPDF(releaseNotes); 
                                            }
                                            else if (releaseNotes.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
                                            {
                                                // A notes zip is extracted next to itself and the
                                                // PDF with the same base name is opened, so
                                                // ...\notes.zip gives ...\notes.pdf. An extraction
                                                // error is rethrown and ends the whole pass in the
                                                // outer catch.
                                                UnzipArchive(releaseNotes, Path.GetDirectoryName(releaseNotes));
                                                string pdfFile = String.Format("{0}\\{1}.pdf", Path.GetDirectoryName(releaseNotes), Path.GetFileNameWithoutExtension(releaseNotes));
                                                OpenPDF(pdfFile);
                                            }
                                        }
                                        // Inline release notes text, if any, is shown after the
                                        // document.
                                        if (releaseInfo.ReleaseNotes.Length > 0)
                                        {
                                            MessageBox.Show(this, releaseInfo.ReleaseNotes, Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Information);
                                        }
                                    }
                                }

                                if (exists)
                                {
                                    string msgText = String.Format("Prima di procedere con l'installazione si consiglia di leggere le note correlate e chiudere le applicazioni aperte. Procedere con l'installazione di {0}?", fd.Description);
                                    if (MessageBox.Show(this, msgText, Application.ProductName, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                                    {
                                        // Processes named PROCESS_TO_KILL in this session are
                                        // killed before the installer starts. WaitForExit below
                                        // keeps installers strictly one at a time.
                                        DetectRunningProcesses(true);
                                        rtxtLog.Text += String.Format("\r\nInstallazione di {0} in corso... ", fd.Description);
                                        logger.InfoFormat("Installazione di {0} in corso", fd.Description);
                                        Process process = Process.Start(fd.FilePath);
                                        process.WaitForExit();
                                        logger.InfoFormat("Installazione di {0} completata", fd.Description);
                                        rtxtLog.Text += "completata\r\n";

                                        // The installation is re-scanned from disk. If the release
                                        // is still not found it counts as skipped; otherwise the
                                        // server is told it was installed.
                                        if (!HasInstalledVersion(releaseInfo))
                                        {
                                            skippedModules.Add(releaseKey, releaseKey);
                                        }
                                        else
                                        {
                                            NotifyUpdate(releaseInfo);
                                        }
                                    }
                                    else
                                    {
                                        // A declined installer also blocks the module's later
                                        // releases in this pass.
                                        skippedModules.Add(releaseKey, releaseKey);
                                    }
                                }
                            }


                            // In hosting mode each executable is deleted after use, except while
                            // the updater is replacing itself.
                            if (isHostingMode && !isUpdatingClient)
                            {
                                logger.DebugFormat("Eliminazione file {0}", filePath);
                                File.Delete(filePath);
                            }
                        }
                    }
                    // Re-enabled here because OnCheckUpdates disabled it. Answering Yes starts a
                    // full new check, which again begins with the updater version.
                    btnUpdate.Enabled = true;
                    if (MessageBox.Show(this, "Tutte le operazioni sono state completate. Si desidera verificare la disponibilità di ulteriori aggiornamenti?", Application.ProductName, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                    {
                        OnCheckUpdates(this, EventArgs.Empty);
                    }
                }
            }
            catch (ObjectDisposedException)
            {
                // don't care
            }
            catch (Win32Exception winEx)
            {
                logger.Error(winEx.ToString());
            }
            catch (Exception ex)
            {
                logger.Error(ex);
            }
        }

        void OnDownloadProgressChanged(object sender, DownloadEventArgs e)
        {
            HandleDownloadProgressChanged(e);
        }

        /// <summary>
        /// Shows progress in KB with two decimals in the current culture, so 1536 of 4096 bytes
        /// reads as 1.50 KB of 4.00 KB with a point separator.
        /// </summary>
        private void HandleDownloadProgressChanged(DownloadEventArgs e)
        {
            if (InvokeRequired)
            {
                HandleDownloadProgressChangedCallback d = new HandleDownloadProgressChangedCallback(HandleDownloadProgressChanged);
                this.Invoke(d, new object[] { e });
            }
            else
            {
                FileToDownload input = (FileToDownload)e.UserState;
                // Each progress event relabels the status with the file now downloading.
                lblStatus.Text = String.Format("Download in corso di {0}...", input.Description);

                float kbReceived = e.BytesReceived / 1024f;
                float kbTotal = e.TotalBytesToReceive / 1024f;

                lblDownloadSize.Text = String.Format("{0:F2} KB di {1:F2} KB", kbReceived, kbTotal);

                // Maximum is set before Value so that the new value is already within range when
                // it is assigned.
                progressBar.Minimum = 0;
                progressBar.Maximum = (int)e.TotalBytesToReceive;
                progressBar.Value = (int)e.BytesReceived;
            }
        }

        void OnDownloadFileCompleted(object sender, DownloadEventArgs e)
        {
            HandleDownloadFileCompleted(e);
        }

        /// <summary>
        /// Cancelled is checked before Error, so a cancelled download reports as interrupted even
        /// if an error is also set. The result goes to both the status label and the log.
        /// </summary>
        private void HandleDownloadFileCompleted(DownloadEventArgs e)
        {
            if (InvokeRequired)
            {
                HandleDownloadFileCompletedCallback d = new HandleDownloadFileCompletedCallback(HandleDownloadFileCompleted);
                this.Invoke(d, new object[] { e });
            }
            else
            {
                FileToDownload input = (FileToDownload)e.UserState;

                string result = string.Empty;
                if (e.Cancelled)
                {
                    result = String.Format("Download di {0} interrotto", input.Description);
                }
                else if (e.Error != null)
                {
                    result = String.Format("Si è verificato un problema durante il download di {0}", input.Description);
                }
                else
                {
                    result = String.Format("Download di {0} completato", input.Description);
                }

                lblStatus.Text = result;
                rtxtLog.Text += "\r\n" + result;
            }
        }

        /// <summary>
        /// Runs the whole check synchronously on the UI thread, in a fixed order: updater version,
        /// credentials, news, installed modules. Each step runs only when the previous one returned
        /// the expected response. A newer updater version ends the chain and its download takes
        /// over. The update button stays disabled until a branch re-enables it, the form closes or
        /// the downloads finish.
        /// </summary>
        void OnCheckUpdates(object sender, EventArgs e)
        {
            btnUpdate.Enabled = false;

            updatesAvailable = false;

            rtxtLog.Text += "\r\nInizializzazione in corso...\r\n";
            // The server calls block the UI thread, so Refresh paints the message before they
            // start.
            rtxtLog.Refresh();

            CheckResponse chkResult = CheckForUpdates();
            if (chkResult == CheckResponse.LatestVersion)
            {
                chkResult = CheckCredentials();
                if (chkResult == CheckResponse.UserAllowed)
                {
                    // A news failure does not stop the check; latestNewsCount is updated only from
                    // valid, non-null news.
                    chkResult = CheckLatestNews(out latestNews);
                    if (chkResult == CheckResponse.ValidData && latestNews != null)
                    {
                        latestNewsCount = latestNews.UnreadNewsCount;
                    }

                    string modules = string.Empty;
                    // The reply is the server's update list, handed to UpdatesGateway through
                    // LoadXml.
                    chkResult = CheckInstalledModules(out modules);
                    if (chkResult == CheckResponse.ValidData)
                    {
                        ugw.LoadXml(modules);
                        availableUpdates = ugw.GetAvailableUpdates();
                        logger.InfoFormat("{0} aggiornamenti disponibili", availableUpdates.Count);
                        updatesAvailable = availableUpdates.Count > 0;
                        if (availableUpdates.Count > 0)
                        {
                            lblStatus.Text = String.Format("Sono disponibili {0} aggiornamenti", availableUpdates.Count);
                            lblStatus.Refresh();

                            // Silent mode only announces the updates in the balloon. The chooser
                            // appears when the balloon or icon is clicked, or at once in hosting
                            // mode.
                            if (silentMode)
                            {
                                labelUpdates = String.Format("Sono disponibili {0} aggiornamenti. Fare clic qui per visualizzare e installare gli aggiornamenti.", availableUpdates.Count);
                                notifyIcon.Text = String.Format("{0} - Sono disponibili degli aggiornamenti.", Application.ProductName);
                                notifyIcon.ShowBalloonTip(NOTIFY_BALOON_TIMEOUT, Application.ProductName, labelUpdates, ToolTipIcon.Info);

                                // in modialità hosting visualizza automaticamente gli aggiornamenti disponibili per il prodotto
                                if (isHostingMode)
                                {
                                    OnBaloonTipClicked(this, EventArgs.Empty);
                                }
                            }
                            else
                            {
                                ShowLatestNews();
                                ChooseAndInstallUpdates();
                            }
                        }
                        else
                        {
                            HandleNoUpdatesAvailable();
                        }
                    }
                    else if (chkResult == CheckResponse.CommunicationError || chkResult == CheckResponse.InvalidData)
                    {
                        if (silentMode)
                        {
                            logger.Info("Si è verificato un problema di connessione con il server degli aggiornamenti.");

                            Close();
                        }
                        else
                        {
                            btnUpdate.Enabled = true;
                            MessageBox.Show(this, "Si è verificato un problema di connessione con il server degli aggiornamenti. Si prega di riprovare più tardi.", Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Information);
                        }
                    }
                    else
                    {
                        HandleNoUpdatesAvailable();
                    }
                }
                else if (chkResult == CheckResponse.UserRejected)
                {
                    // A rejected user always ends the session; the warning is shown only in
                    // interactive mode.
                    if (!silentMode)
                    {
                        MessageBox.Show(this, "Si è verificato un problema di connessione. Si prega di contattare l'assistenza. L'applicazione verrà chiusa.", Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                    Close();
                }
                else if (chkResult == CheckResponse.CommunicationError)
                {
                    if (silentMode)
                    {
                        logger.Info("Si è verificato un problema di connessione con il server degli aggiornamenti.");

                        Close();
                    }
                    else
                    {
                        btnUpdate.Enabled = true;
                        MessageBox.Show(this, "Si è verificato un problema di connessione con il server degli aggiornamenti. Si prega di riprovare più tardi.", Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                }
            }
            else if (chkResult == CheckResponse.NewerVersionAvailable)
            {
                // The updater download was already queued by CheckForUpdates. Interactively it
                // starts at once; in silent mode it waits for a click on the balloon, or goes
                // ahead at once in hosting mode.
                newVersionAvailable = true;
                if (silentMode)
                {
                    labelUpdates = String.Format("E' disponibile un aggiornamento per {0}. Fare clic qui per scaricare ed installare l'aggiornamento.", Application.ProductName);
                    notifyIcon.Text = String.Format("E' disponibile un aggiornamento per {0}.", Application.ProductName);
                    notifyIcon.ShowBalloonTip(NOTIFY_BALOON_TIMEOUT, Application.ProductName, labelUpdates, ToolTipIcon.Info);

                    // in modialità hosting, controlla la nuova versione aggiorna automaticamente l'updater
                    if (isHostingMode)
                    {
                        OnBaloonTipClicked(this, EventArgs.Empty);
                    }
                }
                else
                {
                    rtxtLog.Text += String.Format("\r\nE' disponibile un aggiornamento per {0}. Download in corso... ", Application.ProductName);
                    dm.Start();
                }

            }
            else if (chkResult == CheckResponse.CommunicationError)
            {
                if (silentMode)
                {
                    logger.Info("Si è verificato un problema di connessione con il server degli aggiornamenti.");

                    Close();
                }
                else
                {
                    btnUpdate.Enabled = true;
                    MessageBox.Show(this, "Si è verificato un problema di connessione con il server degli aggiornamenti. Si prega di riprovare più tardi.", Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
        }

        /// <summary>
        /// Called when no module updates are to be offered. Pending news is announced the way
        /// updates would be. Without news, a silent run closes and an interactive one offers to
        /// close.
        /// </summary>
        private void HandleNoUpdatesAvailable()
        {
            btnUpdate.Enabled = true;
            if (latestNewsCount > 0)
            {
                if (silentMode)
                {
                    labelUpdates = String.Format("Sono disponibili {0} notizie. Fare clic qui per visualizzarle.", latestNewsCount);
                    notifyIcon.Text = String.Format("{0} - Sono disponibili {1} notizie.", Application.ProductName, latestNewsCount);
                    notifyIcon.ShowBalloonTip(NOTIFY_BALOON_TIMEOUT, Application.ProductName, labelUpdates, ToolTipIcon.Info);

                    // in modialità hosting visualizza automaticamente gli aggiornamenti disponibili per il prodotto
                    if (isHostingMode)
                    {
                        OnBaloonTipClicked(this, EventArgs.Empty);
                    }
                }
                else
                {
                    ShowLatestNews();
                }
            }
            else
            {
                if (silentMode)
                {
                    Close();
                }
                else
                {
                    if (MessageBox.Show(this, "Non sono disponibili aggiornamenti per i moduli installati. Si desidera chiudere ora?", Application.ProductName, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                    {
                        Close();
                    }
                }
            }
        }

        /// <summary>
        /// Shows the news dialog only when there is unread news. When no updates are waiting, it
        /// then offers to close the form.
        /// </summary>
        private void ShowLatestNews()
        {
            if (latestNews != null && latestNewsCount > 0)
            {
                LatestNewsDialog latestNewsDialog = new LatestNewsDialog(latestNews, updatesAvailable, settings.Reseller);
                latestNewsDialog.ShowDialog(this);

                if (!updatesAvailable)
                {
                    if (MessageBox.Show(this, "Non sono disponibili aggiornamenti per i moduli installati. Si desidera chiudere ora?", Application.ProductName, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                    {
                        Close();
                    }
                }
            }
        }

        /// <summary>
        /// Lets the user pick from availableUpdates and queues each pick's notes document, to be
        /// shown, and its installer, to be run, under a year/module subfolder. dm.Clear first drops
        /// anything queued before. availableUpdates is emptied whatever the outcome, so a repeated
        /// tray click does not show the chooser again until a new check refills it.
        /// </summary>
        private void ChooseAndInstallUpdates()
        {
            if (availableUpdates != null && availableUpdates.Count > 0)
            {
                ChooseDownloadDialog dlgChooser = new ChooseDownloadDialog(availableUpdates);
                if (dlgChooser.ShowDialog(this) == DialogResult.OK)
                {
                    List<VersionData> selectedUpdates = dlgChooser.GetSelectedUpdates();
                    logger.InfoFormat("{0} aggiornamenti selezionati", selectedUpdates.Count);
                    lblStatus.Text = String.Format("{0} aggiornamenti selezionati", selectedUpdates.Count);
                    lblStatus.Refresh();

                    if (selectedUpdates.Count > 0)
                    {
                        dm.Clear();

                        foreach(VersionData selectedUpdate in selectedUpdates)
                        {
                            logger.InfoFormat("Agg. selezionato: {0} del {1}", selectedUpdate.Description, selectedUpdate.Date.ToString("dd/MM/yyyy"));

                            if (selectedUpdate.DocumentUrl.Length > 0)
                            {
                                string path = GeneratePath(documentsDownloadPath, selectedUpdate);
                                // The local path is stored on the VersionData so
                                // HandleAllDownloadsCompleted can find the notes after download.
                                selectedUpdate.DocumentPath = path + Path.GetFileName(selectedUpdate.DocumentUrl);
                                dm.EnqueueForDownload(selectedUpdate.DocumentUrl, selectedUpdate.DocumentHash, "Note - " + selectedUpdate.Description, PostDownloadAction.Show, selectedUpdate, path);
                            }
                            if (selectedUpdate.UpdateUrl.Length > 0)
                            {
                                string path = GeneratePath(downloadPath, selectedUpdate);
                                selectedUpdate.UpdatePath = path + Path.GetFileName(selectedUpdate.UpdateUrl);
                                dm.EnqueueForDownload(selectedUpdate.UpdateUrl, selectedUpdate.UpdateHash, selectedUpdate.Description, PostDownloadAction.Execute, selectedUpdate, path);
                            }
                        }
                        dm.Start();
                    }
                    else
                    {
                        btnUpdate.Enabled = true;
                        lblStatus.Text = "Nessun aggiornamento selezionato";
                        lblStatus.Refresh();
                    }
                }
                else
                {
                    // Cancelling the chooser leaves nothing queued and only re-enables the button.
                    btnUpdate.Enabled = true;
                }
                availableUpdates.Clear();
            }
        }

        private void btnClose_Click(object sender, EventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Loads the reseller logo from its URL synchronously. If the image is smaller than the box
        /// in both dimensions, the box shrinks to it, its right edge moves 2 px left and its top
        /// moves 2 px down. A box right of 664 and an image 100 wide give Left = 664 - 100 - 2 =
        /// 562. Any failure, including an unreachable logo, is swallowed.
        /// </summary>
        private void ChangeLogo()
        {
            try
            {
                picLogo.Load(settings.Reseller.CompanyLogoUrl);
                int oldRight = picLogo.Right;
                if (picLogo.Image.Width < picLogo.Width && picLogo.Image.Height < picLogo.Height)
                {
                    picLogo.SuspendLayout();
                    picLogo.Width = picLogo.Image.Width;
                    picLogo.Height = picLogo.Image.Height;
                    picLogo.Left = oldRight - picLogo.Width - 2;
                    picLogo.Top = picLogo.Top + 2;
                    picLogo.ResumeLayout();
                    picLogo.Refresh();
                }
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Once the form is first displayed the logo is loaded. A silent run then starts the check
        /// by itself; an interactive run waits for the update button.
        /// </summary>
        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);

            bool canUpdate = true;

            ChangeLogo(); 
            if (canUpdate)
            {
                if (silentMode)
                {
                    OnCheckUpdates(this, EventArgs.Empty);
                }
            }
            else
            {
                logger.InfoFormat("{0} non abilitato all'installazione di aggiornamenti in hosting. Chiusura {1}", Environment.UserName, Application.ProductName);
                if (silentMode)
                {
                    Close();
                }
                else
                {
                    MessageBox.Show(this, "ATTENZIONE: utente non abilitato all'installazione di aggiornamenti in hosting.", Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    Close();
                }
            }
        }

        /// <summary>
        /// Joins basePath, the four-digit year and the module name with forward slashes, so year
        /// 812 and name M give basePath + "0812/M/". basePath must end with a separator, as both
        /// download roots do.
        /// </summary>
        private string GeneratePath(string basePath, VersionData data)
        {
            return String.Format(@"{0}{1:D4}/{2}/", basePath, data.Date.Year, data.Parent.Parent.Name);
        }

        /// <summary>
        /// First step of every check: asks the server whether this updater is current. For a newer
        /// version, the installer is queued in downloadPath with the product name as description
        /// and no VersionData, which is how HandleAllDownloadsCompleted recognises it. Starting the
        /// download is left to the caller. Any exception becomes CommunicationError.
        /// </summary>
        private CheckResponse CheckForUpdates()
        {
            string newVersionUrl = string.Empty;
            string newVersionHash = string.Empty;

            CheckResponse checkResult = CheckResponse.CommunicationError;
            try
            {
                logger.InfoFormat("Verifica disponibilità aggiornamenti per {0} {1}", Application.ProductName, silentMode);
                lblStatus.Text = String.Format("Verifica disponibilità aggiornamenti per {0}", Application.ProductName);
                rtxtLog.Text += String.Format("\r\nVerifica disponibilità aggiornamenti per {0} in corso... ", Application.ProductName);

                checkResult = CheckLatestVersion(out newVersionUrl, out newVersionHash);
                if (checkResult == CheckResponse.LatestVersion)
                {
                    logger.InfoFormat("Non sono disponibili aggiornamenti per {0}", Application.ProductName);
                    lblStatus.Text = String.Format("Non sono disponibili aggiornamenti per {0}", Application.ProductName);
                    rtxtLog.Text += "completata\r\n";
                }
                else if (checkResult == CheckResponse.NewerVersionAvailable)
                {
                    logger.InfoFormat("E' disponibile un aggiornamento per {0}", Application.ProductName);
                    dm.EnqueueForDownload(newVersionUrl, newVersionHash, Application.ProductName, PostDownloadAction.Execute, null, downloadPath);
                }
            }
            catch (Exception ex)
            {
                checkResult = CheckResponse.CommunicationError;
                logger.Error(ex);
            }
            return checkResult;
        }

        /// <summary>
        /// Posts the decrypted login to CheckCredentials.aspx under the configured domain and
        /// decodes the reply as ASCII. Replies starting with ALLOWED or REJECTED map to those
        /// results. Any other reply, a null serial or an exception yields CommunicationError.
        /// </summary>
        private CheckResponse CheckCredentials()
        {
            CheckResponse checkResult = CheckResponse.CommunicationError;
            string loginName = string.Empty;
            try
            {
                if (serialNumber != null)
                {
                    wc.QueryString.Clear();

                    NameValueCollection parameters = new NameValueCollection();
                    loginName = CryptoUtility.DecryptString(serialNumber);
                    parameters.Add("user", loginName);
                    string remUrl = String.Format("{0}/CheckCredentials.aspx", settings.GetSetting("domain"));
                    byte[] response = wc.UploadValues(remUrl, "POST", parameters);
                    string success = Encoding.ASCII.GetString(response);
                    if (success.StartsWith("ALLOWED"))
                    {
                        checkResult = CheckResponse.UserAllowed;
                    }
                    else if (success.StartsWith("REJECTED"))
                    {
                        checkResult = CheckResponse.UserRejected;
                    }
                }
            }
            catch (Exception ex)
            {
                checkResult = CheckResponse.CommunicationError;
                logger.Error(ex);
            }

            if (isHostingMode)
            {
                logonLogger.DebugFormat(@"{0}\{1} [{2}] = {3}", Environment.UserDomainName, Environment.UserName, loginName, checkResult);
            }
            
            return checkResult;
        }

        /// <summary>
        /// Rebuilds the module inventory, writes it to tempPath, uploads it and returns the reply
        /// text in response. A reply starting with ERROR gives InvalidData; any other reply, even
        /// an empty one, gives ValidData. On an exception the response is emptied and
        /// CommunicationError is returned.
        /// </summary>
        private CheckResponse CheckInstalledModules(out string response)
        {
            CheckResponse checkResult = CheckResponse.CommunicationError;
            response = string.Empty;

            string exportFilePath = tempPath + INSTALLEDMODULES_FILENAME;
            try
            {
                logger.InfoFormat("Analisi moduli installati in corso {0}", exportFilePath);

                // Clearing first keeps modules from an earlier scan out of this export; the parse
                // order matches HasInstalledVersion.
                imgw.ClearInstalledModules();
                imgw.ParseBaseModules(baseModulesIniPath);
                imgw.ParseBaseModules(gatewayIniPath);
                imgw.ParseInstalledModules(installLogPath);
                imgw.DetectTeamPortalVersion();
                imgw.ExportInstalledModules(exportFilePath);

                logger.Info("Invio moduli installati al server");
                string remUrl = String.Format("{0}/GetUpdatesEx.aspx", settings.GetSetting("domain"));

                response = UploadFile(exportFilePath, remUrl);

                if (response.StartsWith("ERROR"))
                {
                    checkResult = CheckResponse.InvalidData;
                }
                else
                {
                    checkResult = CheckResponse.ValidData;
                }
                logger.InfoFormat("Ricevuto elenco aggiornamenti dal server {0}", checkResult);

                // The inventory file is removed once the server has answered.
                File.Delete(exportFilePath);
            }
            catch (Exception ex)
            {
                checkResult = CheckResponse.CommunicationError;
                response = string.Empty;
                logger.Error(ex);
            }

            return checkResult;
        }

        /// <summary>
        /// Posts this application's ProductVersion to CheckUpdaterVersion.aspx. An OK reply means
        /// the updater is current. A UPD reply is split on '|', so UPD|u|h gives URL u and hash h.
        /// An empty or unknown reply leaves CommunicationError with both outputs empty, and a UPD
        /// reply with too few fields throws into the catch.
        /// </summary>
        private CheckResponse CheckLatestVersion(out string newVersionUrl, out string newVersionHash)
        {
            CheckResponse checkResult = CheckResponse.CommunicationError;
            newVersionUrl = string.Empty;
            newVersionHash = string.Empty;
            try
            {
                wc.QueryString.Clear();

                NameValueCollection parameters = new NameValueCollection();
                parameters.Add("ver", Application.ProductVersion);

                logger.InfoFormat("Verifica ultima versione {0}", Application.ProductVersion);
                string remUrl = String.Format("{0}/CheckUpdaterVersion.aspx", settings.GetSetting("domain"));
                byte[] response = wc.UploadValues(remUrl, "POST", parameters);
                string input = Encoding.ASCII.GetString(response);
                if (!string.IsNullOrEmpty(input))
                {
                    if (input.StartsWith("OK"))
                    {
                        checkResult = CheckResponse.LatestVersion;
                    }
                    else if (input.StartsWith("UPD"))
                    {
                        checkResult = CheckResponse.NewerVersionAvailable;

                        string[] data = input.Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
                        newVersionUrl = data[1].Trim();
                        newVersionHash = data[2].Trim();

                        logger.InfoFormat("Nuova versione disponibile {0} ({1})", newVersionUrl, newVersionHash);
                    }
                }

            }
            catch (Exception ex)
            {
                checkResult = CheckResponse.CommunicationError;
                newVersionHash = string.Empty;
                newVersionUrl = string.Empty;
                logger.Error(ex);
            }
            return checkResult;
        }

        /// <summary>
        /// Posts the decrypted user to GetLatestNews.aspx and decodes the reply as UTF-8. ERROR
        /// gives InvalidData, and any other non-empty reply is parsed as XML into news and gives
        /// ValidData. An empty reply leaves an empty collection with CommunicationError, while an
        /// exception sets news to null.
        /// </summary>
        private CheckResponse CheckLatestNews(out NewsCollection news)
        {
            CheckResponse checkResult = CheckResponse.CommunicationError;
            news = new NewsCollection();
            try
            {
                wc.QueryString.Clear();

                NameValueCollection parameters = new NameValueCollection();
                string user = CryptoUtility.DecryptString(serialNumber);
                parameters.Add("user", user);

                logger.InfoFormat("Verifica latest news");
                string remUrl = String.Format("{0}/GetLatestNews.aspx", settings.GetSetting("domain"));
                byte[] response = wc.UploadValues(remUrl, "POST", parameters);
                string input = Encoding.UTF8.GetString(response);
                if (!string.IsNullOrEmpty(input))
                {
                    if (input.StartsWith("ERROR"))
                    {
                        checkResult = CheckResponse.InvalidData;
                    }
                    else
                    {
                        checkResult = CheckResponse.ValidData;
                        news.FromXml(input);
                    }
                }

            }
            catch (Exception ex)
            {
                checkResult = CheckResponse.CommunicationError;
                news = null;
                logger.Error(ex);
            }
            return checkResult;
        }

        /// <summary>
        /// Uploads the file through WebClient.UploadFile with the user value in the query string
        /// and returns the reply as UTF-8 text. Errors are not caught here; the caller handles
        /// them. The user parameter stays in wc.QueryString afterwards, which is why the other
        /// requests clear it first.
        /// </summary>
        private string UploadFile(string fileName, string uploadUrl)
        {
            wc.QueryString.Clear();

            NameValueCollection parameters = new NameValueCollection();
            string user = CryptoUtility.DecryptString(serialNumber);
            parameters.Add("user", user);

            wc.QueryString = parameters;

            byte[] responseBytes = wc.UploadFile(uploadUrl, fileName);

            return Encoding.UTF8.GetString(responseBytes);
        }

        /// <summary>
        /// Tells NotifyUpdate.aspx that the release with this UniqueId was installed for the user.
        /// The reply is ignored, failures are only logged and nothing is sent without a serial.
        /// </summary>
        private void NotifyUpdate(VersionData version)
        {
            string user = string.Empty;
            try
            {
                if (serialNumber != null)
                {
                    wc.QueryString.Clear();

                    NameValueCollection parameters = new NameValueCollection();
                    user = CryptoUtility.DecryptString(serialNumber);
                    parameters.Add("user", user);
                    parameters.Add("uid", version.UniqueId);

                    string remUrl = String.Format("{0}/NotifyUpdate.aspx", settings.GetSetting("domain"));
                    wc.UploadValues(remUrl, "POST", parameters);
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex);
            }
        }

        /// <summary>
        /// Returns true when any process with this name exists in any session, but kills only those
        /// in the current process's session. Errors are logged and the flag reached so far is
        /// returned.
        /// </summary>
        private bool DetectRunningProcesses(bool killProcesses)
        {
            bool detectedProcesses = false;
            try
            {
                Process[] runningProcesses = Process.GetProcessesByName(PROCESS_TO_KILL);
                if (runningProcesses.Length > 0)
                {
                    detectedProcesses = true;
                    if (killProcesses)
                    {
                        int csid = Process.GetCurrentProcess().SessionId;
                        for (int i = 0; i < runningProcesses.Length; i++)
                        {
                            if (csid == runningProcesses[i].SessionId)
                            {
                                logger.InfoFormat("Killing process pid {0} {1} (sid {2} on {3}) csid {4}", runningProcesses[i].Id, runningProcesses[i].MainWindowTitle, runningProcesses[i].SessionId, runningProcesses[i].MachineName, csid);
                                runningProcesses[i].Kill();
                                logger.InfoFormat("Killed process pid {0} {1} (sid {2} on {3}) csid {4}", runningProcesses[i].Id, runningProcesses[i].MainWindowTitle, runningProcesses[i].SessionId, runningProcesses[i].MachineName, csid);
                            }
                        }
                    }
                }
            }
            catch (Win32Exception e)
            {
                logger.Error(e.ToString());
            }
            catch (Exception ex)
            {
                logger.Error(ex);
            }
            return detectedProcesses;
        }

        /// <summary>
        /// Extracts every entry of the archive under outputPath. Each entry's full path is
        /// resolved, and entries resolving outside outputPath, such as a name starting with ..\,
        /// are logged and skipped. Missing directories are created, and file entries are copied in
        /// 2048-byte chunks until Read returns 0 at the end of the entry. Errors are logged and
        /// rethrown.
        /// </summary>
        private void UnzipArchive(string archivePath, string outputPath)
        {
            try
            {
                using (ZipInputStream s = new ZipInputStream(File.OpenRead(archivePath)))
                {
                    logger.InfoFormat("Decompressione di {0} in {1} in corso", archivePath, outputPath);
                    // The trailing separator makes the prefix test match whole folder names: with
                    // base C:\a\ an entry resolving to C:\ab\x does not pass.
                    string baseFullPath = Path.GetFullPath(outputPath + @"\");
                    ZipEntry theEntry;
                    while ((theEntry = s.GetNextEntry()) != null)
                    {
                        string entryPath = Path.GetFullPath(outputPath + @"\" + theEntry.Name);
                        if (!entryPath.StartsWith(baseFullPath, StringComparison.OrdinalIgnoreCase))
                        {
                            logger.WarnFormat("Voce {0} ignorata: percorso esterno a {1}", theEntry.Name, outputPath);
                            continue;
                        }

                        string directoryName = Path.GetDirectoryName(entryPath);
                        // An entry name ending in a separator has an empty file name, so only its
                        // directory is created.
                        string fileName = Path.GetFileName(theEntry.Name);

                        // create directory
                        if (directoryName.Length > 0 && !Directory.Exists(directoryName))
                        {
                            logger.InfoFormat("Creazione directory {0}", directoryName);
                            Directory.CreateDirectory(directoryName);
                        }

                        if (!String.IsNullOrEmpty(fileName))
                        {
                            // not a directory.
                            using (FileStream streamWriter = File.Create(entryPath))
                            {
                                logger.InfoFormat("Estrazione di {0} in corso", theEntry.Name);
                                int size = 2048;
                                byte[] data = new byte[2048];
                                while (true)
                                {
                                    size = s.Read(data, 0, data.Length);
                                    if (size > 0)
                                    {
                                        streamWriter.Write(data, 0, size);
                                    }
                                    else
                                    {
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex);
                throw ex;
            }
        }

        /// <summary>
        /// Returns the drive letter from the first value whose name starts with conf_, so conf_F
        /// gives F, or an empty string when there is none. The vendor key is read from
        /// HKEY_CURRENT_USER and, only when it is absent there, from HKEY_LOCAL_MACHINE.
        /// </summary>
        private string GetLogicalDrive()
        {
            string logicalDrive = string.Empty;

            RegistryKey software = Registry.CurrentUser.OpenSubKey("Software");
            if (software != null)
            {
                RegistryKey teamsystem = software.OpenSubKey("TeamSystem");
                if (teamsystem == null)
                {
                    software.Close();
                    // The HKEY_CURRENT_USER key is closed before the variable is reused for
                    // HKEY_LOCAL_MACHINE, so the single Close below covers whichever key is open.
                    software = Registry.LocalMachine.OpenSubKey("SOFTWARE");
                    if (software != null)
                    {
                        teamsystem = software.OpenSubKey("TeamSystem");
                    }
                }

                if (teamsystem != null)
                {
                    RegistryKey sysintw = teamsystem.OpenSubKey("SysintW");
                    if (sysintw != null)
                    {
                        string[] sysintw_values = sysintw.GetValueNames();
                        if (sysintw_values != null)
                        {
                            for (int i = 0; i < sysintw_values.Length; i++)
                            {
                                if (sysintw_values[i].StartsWith("conf_"))
                                {
                                    logicalDrive = sysintw_values[i].Substring(5, 1);
                                    break;
                                }
                            }
                        }

                        sysintw.Close();
                    }

                    teamsystem.Close();
                }

                software.Close();
            }

            return logicalDrive;
        }

        /// <summary>
        /// Same registry walk as GetLogicalDrive, but it collects the letter of every conf_ value
        /// in the order GetValueNames returns them. An empty list means no drive is configured.
        /// </summary>
        private ICollection<string> GetLogicalDrives()
        {
            ICollection<string> logicalDrives = new List<string>();

            RegistryKey software = Registry.CurrentUser.OpenSubKey("Software");
            if (software != null)
            {
                RegistryKey teamsystem = software.OpenSubKey("TeamSystem");
                if (teamsystem == null)
                {
                    software.Close();
                    software = Registry.LocalMachine.OpenSubKey("SOFTWARE");
                    if (software != null)
                    {
                        teamsystem = software.OpenSubKey("TeamSystem");
                    }
                }

                if (teamsystem != null)
                {
                    RegistryKey sysintw = teamsystem.OpenSubKey("SysintW");
                    if (sysintw != null)
                    {
                        string[] sysintw_values = sysintw.GetValueNames();
                        if (sysintw_values != null)
                        {
                            for (int i = 0; i < sysintw_values.Length; i++)
                            {
                                if (sysintw_values[i].StartsWith("conf_"))
                                {
                                    string logicalDrive = sysintw_values[i].Substring(5, 1);
                                    logicalDrives.Add(logicalDrive);
                                }
                            }
                        }

                        sysintw.Close();
                    }

                    teamsystem.Close();
                }

                software.Close();
            }

            return logicalDrives;
        }

        /// <summary>
        /// Runs vutil.exe from the drive so that it writes license.dat into tempPath, then passes
        /// up to 4096 characters of that file to CryptoUtility.ExtractSerialNumber and deletes the
        /// file. tempPath must already be set, as SetEnvironment does before calling. On any
        /// failure the error is logged and an empty string is returned, which the caller still
        /// encrypts and stores.
        /// </summary>
        private string DetermineSerialNumber(string logicalDrive)
        {
            string serialNumber = String.Empty;

            string exePath = String.Format(@"{0}:\SYSINT\ACU\vutil.exe", logicalDrive);
            string licencePath = tempPath + @"license.dat";
            string arguments = String.Format(@"-u arclic {0}", licencePath);
            try
            {
                Process process = new Process();
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.FileName = exePath;
                process.StartInfo.Arguments = arguments;
                process.StartInfo.WorkingDirectory = String.Format(@"{0}:\TEAMSY\", logicalDrive);
                process.StartInfo.RedirectStandardError = true;
                process.StartInfo.RedirectStandardOutput = true;
                process.Start();
                process.WaitForExit();

                char[] input = new char[4096];

                using (StreamReader reader = new StreamReader(licencePath))
                {
                    // Only the first 4096 characters are read; anything longer is cut off.
                    reader.Read(input, 0, 4096);
                }

                serialNumber = CryptoUtility.ExtractSerialNumber(input);

                File.Delete(licencePath);
            }
            catch (Exception ex)
            {
                logger.Error(ex);
            }
            return serialNumber;
        }


        /// <summary>
        /// Opens the reseller website with the shell's default handler, except while the updater is
        /// replacing itself.
        /// </summary>
        private void OpenHomePage()
        {
            try 
	        {
                if (!isUpdatingClient)
                {
                    Process.Start(settings.Reseller.WebSiteUrl);
                }
	        }
	        catch (Win32Exception winEx)
	        {
                logger.Error(winEx.ToString());
	        }
	        catch (Exception ex)
            {
                logger.Error(ex);
            }
        }

        /// <summary>
        /// GeneratePath builds paths with forward slashes, so they are turned into backslashes
        /// before the existence check. An existing file opens in its associated program; a missing
        /// one is skipped without a message.
        /// </summary>
        private void OpenPDF(string fileName)
        {
            try
            {
                string f = fileName.Replace("/", "\\");
                if (File.Exists(f))
                {
                    Process.Start(f);
                } 
            }
            catch (Win32Exception winEx)
            {
                logger.Error(winEx.ToString());
            }
            catch (Exception ex)
            {
                logger.Error(ex);
            }
        }

        /// <summary>
        /// Repeats the scan sequence of CheckInstalledModules without exporting, so the result
        /// reflects the state after the installer that just ran.
        /// </summary>
        private bool HasInstalledVersion(VersionData version)
        {
            imgw.ClearInstalledModules();
            imgw.ParseBaseModules(baseModulesIniPath);
            imgw.ParseBaseModules(gatewayIniPath);
            imgw.ParseInstalledModules(installLogPath);
            imgw.DetectTeamPortalVersion();

            return imgw.HasInstalledModule(version);
        }

        #endregion

        private void lnkHomePage_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            OpenHomePage();
        }

        private void lnkAbout_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            // Shows the about box with the reseller details from settings.
            AboutBox dlg = new AboutBox(settings.Reseller);
            dlg.ShowDialog(this);
        }

        /// <summary>
        /// Used for a drive chosen in the combo: stored paths are overwritten and, with no serial
        /// given, the serial is derived again.
        /// </summary>
        private void SetEnvironment(string drive)
        {
            SetEnvironment(drive, true, null);
        }

        /// <summary>
        /// Resolves paths and serial for a drive letter. If the drive root and its program folder
        /// exist, folders are created on the drive, stored inventory paths are kept or replaced by
        /// defaults, and the serial is either the given one or derived and saved. With no usable
        /// drive but a serial, the system temp and user app data folders are used. Otherwise
        /// checking is disabled with an error.
        /// </summary>
        private void SetEnvironment(string drive, bool forceOverwrite, object serial)
        {
            try
            {
                // Enabled first so that a valid environment re-enables the button after an earlier
                // failed one; the failure branches disable it again.
                btnUpdate.Enabled = true;

                RegistryKey software = Registry.CurrentUser.OpenSubKey("Software", true);

                RegistryKey pelteMex = software.OpenSubKey("pelteMex", true);
                if (pelteMex == null)
                {
                    pelteMex = software.CreateSubKey("pelteMex");
                }

                RegistryKey app_key = pelteMex.OpenSubKey(REGISTRY_APP_KEY, true);
                if (app_key == null)
                {
                    app_key = pelteMex.CreateSubKey(REGISTRY_APP_KEY);
                }

                RegistryKey general = app_key.OpenSubKey("General", true);
                if (general == null)
                {
                    general = app_key.CreateSubKey("General");
                }

                // Missing values read as empty strings, which count as unset below.
                object ilpValue = general.GetValue(HKCU_INSTALLLOGPATH_KEY, string.Empty);
                object bmipValue = general.GetValue(HKCU_BASEMODULESINIPATH_KEY, string.Empty);
                object gipValue = general.GetValue(HKCU_GATEWAYINIPATH_KEY, string.Empty);

                installLogPath = Convert.ToString(ilpValue);
                baseModulesIniPath = Convert.ToString(bmipValue);
                gatewayIniPath = Convert.ToString(gipValue);

                string logicalDriveRoot = String.Format(@"{0}:\", drive);

                if (!String.IsNullOrEmpty(drive) && Directory.Exists(logicalDriveRoot))
                {
                    string d = String.Format(@"{0}:\SYSINT", drive);
                    // A drive without this folder is treated as having no installation, even
                    // though its root exists.
                    if (Directory.Exists(d))
                    {
                        documentsDownloadPath = String.Format(DOCUMENTS_DOWNLOAD_PATH, drive);
                        if (!Directory.Exists(documentsDownloadPath))
                        {
                            Directory.CreateDirectory(documentsDownloadPath);
                        }

                        tempPath = String.Format(TEMP_DOWNLOAD_PATH, drive);
                        if (!Directory.Exists(tempPath))
                        {
                            Directory.CreateDirectory(tempPath);
                        }
                        // The DownloadManager stages its downloads in the same temp folder.
                        dm.TempFolder = tempPath;

                        // A path is replaced when unset or when forceOverwrite is true. For drive
                        // F, the install log becomes install.log in the drive's cnf folder, and
                        // the new value is saved to the registry for later runs.
                        if (String.IsNullOrEmpty(installLogPath) || forceOverwrite)
                        {
                            installLogPath = String.Format(@"{0}:\SYSINT\cnf\install.log", drive);
                            general.SetValue(HKCU_INSTALLLOGPATH_KEY, installLogPath, RegistryValueKind.String);
                        }

                        if (String.IsNullOrEmpty(baseModulesIniPath) || forceOverwrite)
                        {
                            baseModulesIniPath = String.Format(@"{0}:\SYSINT\client\common\SYSWREL.INI", drive);
                            general.SetValue(HKCU_BASEMODULESINIPATH_KEY, baseModulesIniPath, RegistryValueKind.String);
                        }

                        if (String.IsNullOrEmpty(gatewayIniPath) || forceOverwrite)
                        {
                            gatewayIniPath = String.Format(@"{0}:\SYSINT\SG\file\sg_ver.ins", drive);
                            general.SetValue(HKCU_GATEWAYINIPATH_KEY, gatewayIniPath, RegistryValueKind.String);
                        }

                        if (serial == null)
                        {
                            // The derived serial is stored encrypted as a binary registry value,
                            // which the constructor reads back when readFromKey is set.
                            serialNumber = CryptoUtility.EncryptString(DetermineSerialNumber(drive));
                            general.SetValue(HKCU_SERIALNUMBER_KEY, serialNumber, RegistryValueKind.Binary);
                        }
                        else
                        {
                            // A supplied serial must already be the encrypted byte array; any
                            // other type makes the cast throw into the outer catch, which only
                            // logs it.
                            serialNumber = (byte[])serial;
                        }
                    }
                    else
                    {
                        logger.InfoFormat("Impossibile trovare il drive SYSINT/W - {0}", drive);
                        if (!silentMode)
                        {
                            MessageBox.Show(this, "Impossibile trovare il drive SYSINT/W. Si prega di verificare la configurazione o contattare l'assistenza tecnica.", Application.ProductName);
                        }
                        // The log text is replaced rather than appended, so the message stands
                        // alone.
                        rtxtLog.Text = "Impossibile trovare il drive SYSINT/W. Si prega di verificare la configurazione o contattare l'assistenza tecnica.";
                        btnUpdate.Enabled = false;
                    }
                }
                else if (serial != null)
                {
                    serialNumber = (byte[])serial;

                    // Without a local drive, scratch files go to the system temp folder and notes
                    // go to the user's app data.
                    tempPath = Path.GetTempPath();
                    dm.TempFolder = tempPath;

                    documentsDownloadPath = String.Format(@"{0}\Documenti\", Application.UserAppDataPath);
                    if (!Directory.Exists(documentsDownloadPath))
                    {
                        Directory.CreateDirectory(documentsDownloadPath);
                    }
                }
                else
                {
                    logger.InfoFormat("Impossibile trovare il drive SYSINT/W - {0}", drive);
                    if (!silentMode)
                    {
                        MessageBox.Show(this, "Impossibile trovare il drive SYSINT/W. Si prega di verificare la configurazione o contattare l'assistenza tecnica.", Application.ProductName);
                    }
                    rtxtLog.Text = "Impossibile trovare il drive SYSINT/W. Si prega di verificare la configurazione o contattare l'assistenza tecnica.";
                    btnUpdate.Enabled = false;
                }

                general.Close();
                app_key.Close();
                pelteMex.Close();
                software.Close();

            }
            catch (Exception ex)
            {
                // Any failure is only logged, leaving whichever paths and serial were set before
                // it.
                logger.Error(ex);
            }

        }
    }
}
