/*
 * Runs one update pass in a progress form: on Load it downloads Update.manifest into
 * Program.CurrentPath, loads it and hands it to an ApplicationDeploymentProcess, whose download
 * and install events feed the labels, progress bar and tray icon. Closing is gated by
 * _cancelApproved: until it is set, any close only hides the window to the tray. Before install,
 * manifest entries are marked Ignore by OS bitness or by file version, and installed services
 * named by an entry are removed through its provider library. After install, the services of
 * entries that were not ignored are installed again, and the machine may be rebooted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Diagnostics;

namespace AU
{
    internal class frmAutoUpdate : Form
    {
        /// <summary>
        /// Static, so it is shared by every instance. It is written on failure, on the reboot path
        /// and after each progress report; the download progress handler passes it back as the
        /// process's cancel flag.
        /// </summary>
        private static bool userCanceled = false;

        private PictureBox pictureBox1;
        private ContextMenuStrip contextMenuStripNotify;
        private ToolStripMenuItem cancelToolStripMenuItem;
        private ToolStripMenuItem showWindowToolStripMenuItem;
        private Label labelFileName;
        private NotifyIcon notifyIcon;
        private Label labelMsg;
        private ProgressBar progressBarFile;
        private ToolStripMenuItem hideprocessToolStripMenuItem;

        /// <summary>
        /// In this class, LoadLibrary and GetProcAddress are used only to look up IsWow64Process at
        /// run time.
        /// </summary>
        [DllImport("kernel32", SetLastError = true)]
        public static extern IntPtr LoadLibrary(string libraryName);

        [DllImport("kernel32", SetLastError = true)]
        public static extern IntPtr GetProcAddress(IntPtr hwnd, string procedureName);

        /// <summary>
        /// Supplies ManifestPath, which is resolved against Program.UPDATEURL for the manifest and
        /// download URLs.
        /// </summary>
        UpdateInfo _updateInfo = null;
        /// <summary>
        /// Null until the manifest download completes; the install handlers read its Downloads list
        /// and the Ignore flags set on those entries.
        /// </summary>
        DeploymentManifest _manifest = null;

        /// <summary>
        /// When true, the form starts minimized and hidden, and the Load handler shows a tray
        /// balloon instead.
        /// </summary>
        private bool _bStartupHide = false;

        internal frmAutoUpdate(UpdateInfo updateInfo, bool bStartupHide)
        {
            _updateInfo = updateInfo;

            // This call creates the menu items, so it must come before the line below uses them.
            InitializeComponent();
            hideprocessToolStripMenuItem.Visible = false;

            _bStartupHide = bStartupHide;
            if (_bStartupHide)
            {
                this.WindowState = FormWindowState.Minimized;
                HideProcess();
            }

        }

        internal DeploymentManifest CurrentManifest
        {
            get { return _manifest; }
            set { _manifest = value; }
        }

        /// <summary>
        /// NotifyIcon.Text accepts at most 63 characters in Windows Forms, so longer messages are
        /// cut. For example, an 80-character message keeps only its first 63 characters there,
        /// while the balloon text keeps the full string.
        /// </summary>
        internal void UpdateTipMessage(string strMessage)
        {
            notifyIcon.BalloonTipTitle = "收款小精灵升级信息";
            notifyIcon.BalloonTipText = strMessage;
            notifyIcon.BalloonTipIcon = ToolTipIcon.Info;
            notifyIcon.Text = strMessage.Length > 63 ? strMessage.Substring(0, 63) : strMessage;
        }

        internal void UpdateMessage(string strMessage)
        {
            labelMsg.Text = strMessage;
            UpdateTipMessage(strMessage);
        }
        // to prevent updating the same file name again and again
        private int _currentFileNumber = 0;

        // if operation is cancelled 
        private bool _cancelApproved = false;

        /// <summary>
        /// Mirrors one download progress report in the form. It returns true only when the form has
        /// just been closed, either because the report carried an error or because a cancel was
        /// approved earlier; the caller forwards that result as its cancel request.
        /// </summary>
        internal bool UpdateInfo(string filename,
            int currentFileNumber,
            int totalFiles,
            long bytesReceived, long totalBytesToReceive
             , System.Exception error)
        {
            this.Height = 179;
            labelMsg.Text = "总共 " + totalFiles + " 文件，目前正在下载第 " + currentFileNumber + " 文件";
            // Sizes are integer-divided by 1024, so 5000 bytes shows as 4 K.
            labelFileName.Text = filename
                + "  - 已经下载 " + bytesReceived / 1024 + " K / 总共 " + totalBytesToReceive / 1024 + " K";


            // _currentFileNumber starts at 0, so the first report updates the tooltip. After that
            // the tooltip changes only when the file number moves, for example from 1 to 2, not on
            // every byte report.
            if (_currentFileNumber != currentFileNumber)
            {
                _currentFileNumber = currentFileNumber;
                string strMsg = "正在下载文件 " + filename;
                UpdateTipMessage(strMsg);
            }

            if (error == null)
            {
                progressBarFile.Maximum = (int)totalBytesToReceive;
                progressBarFile.Minimum = 0;
                progressBarFile.Value = (int)bytesReceived;
            }
            else
            {
                // An error counts as an approved cancel, so the check below closes the form and
                // returns true.
                MessageBox.Show(this, error.Message);
                _cancelApproved = true;
            }

            if (_cancelApproved)
            {
                this.Close();
                return true;
            }

            return false;
        }

        /// <summary>
        /// Sets approval before Close so OnFormClosing lets the close through and hides the tray
        /// icon. Success, empty-manifest and failure paths all end here.
        /// </summary>
        internal void DownloadCompleted()
        {
            _cancelApproved = true;
            this.Close();
        }

        /// <summary>
        /// Answering No leaves _cancelApproved false, so the download keeps running.
        /// </summary>
        private void Cancel()
        {
            DialogResult result = MessageBox.Show("正在下载中，你想退出下载吗",
                "取消下载新版本", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (result == DialogResult.Yes)
            {
                _cancelApproved = true;
                this.Close();
            }
        }

        /// <summary>
        /// Applies to every close request, including the title-bar button. Without approval the
        /// close is cancelled and the window is hidden to the tray, with the menu switched to offer
        /// showing it again.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            base.OnFormClosing(e);
            if (!_cancelApproved)
            {
                e.Cancel = true;
                this.Visible = false;
                showWindowToolStripMenuItem.Visible = true;
                hideprocessToolStripMenuItem.Visible = false;
            }
            else
            {
                notifyIcon.Visible = false;
            }
        }

        private void cancelToolStripMenuItem_Click(object sender, EventArgs e)
        {
            Cancel();
        }


        /// <summary>
        /// Also restores the Normal state, since the startup-hide path leaves the form minimized.
        /// </summary>
        private void ShowProcess()
        {
            this.Visible = true;
            if (this.WindowState == FormWindowState.Minimized)
            {
                this.WindowState = FormWindowState.Normal;
            }
            showWindowToolStripMenuItem.Visible = false;
            hideprocessToolStripMenuItem.Visible = true;
        }

        private void showWindowToolStripMenuItem_Click(object sender, EventArgs e)
        {
            ShowProcess();
        }

        private void HideProcess()
        {
            this.Visible = false;
            showWindowToolStripMenuItem.Visible = true;
            hideprocessToolStripMenuItem.Visible = false;
        }

        private void hideprocessToolStripMenuItem_Click(object sender, EventArgs e)
        {
            HideProcess();
            notifyIcon.ShowBalloonTip(30, "收款小精灵", "正在升级.....", ToolTipIcon.Info);
        }

        /// <summary>
        /// Toggles visibility, then sets both menu items from the new state, so exactly one of show
        /// or hide is offered.
        /// </summary>
        private void notifyIcon_MouseDoubleClick(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            this.Visible = !this.Visible;
            showWindowToolStripMenuItem.Visible = !this.Visible;
            hideprocessToolStripMenuItem.Visible = this.Visible;
        }

        /// <summary>
        /// Starts the manifest check every time the form loads; with a startup hide, it first shows
        /// a tray balloon.
        /// </summary>
        private void UpdateProgressForm_Load(object sender, EventArgs e)
        {
            if (_bStartupHide)
            {
                notifyIcon.ShowBalloonTip(30, "收款小精灵", "正在升级.....", ToolTipIcon.Info);
            }
            CheckForUpdateAsync();
        }

        /// <summary>
        /// Completion is reported through the DownloadCompleted event, which
        /// ManifestDownloader_DownloadCompleted handles.
        /// </summary>
        internal void CheckForUpdateAsync()
        {
            UpdateMessage("正在检查升级信息...");

            // get the correct manifest url according to the base url
            string path = Program.CurrentPath;
            string url = Program.GetCorrectUrl(new Uri(Program.UPDATEURL), _updateInfo.ManifestPath);

            // Any earlier Update.manifest is deleted first, so the File.Exists check in the
            // completion handler refers to this download.
            string manifestFile = Path.Combine(path, "Update.manifest");
            if (File.Exists(manifestFile))
            {
                File.Delete(manifestFile);
            }

            FileDownloader downloader = new FileDownloader();
            downloader.DownloadHtml = true;
            downloader.Overwrite = false;
            downloader.DownloadFilename = "Update.manifest";
            downloader.DownloadCompleted += new EventHandler<FileDownloadCompletedEventArgs>(ManifestDownloader_DownloadCompleted);
            downloader.Download(url, path);
        }

        private void ManifestDownloader_DownloadCompleted(object sender, FileDownloadCompletedEventArgs e)
        {
            // e.Result is taken as the local path of the downloaded manifest.
            string filename = e.Result;
            if (e.Error == null && File.Exists(filename))
            {
                CurrentManifest = DeploymentManifest.Load(filename);
                // A manifest that fails to load or lists no downloads ends the pass: the form
                // closes and nothing is updated.
                if (CurrentManifest == null || CurrentManifest.Downloads.Count == 0)
                {
                    DownloadCompleted();
                    return;
                }
                // can update right now
                OnManifestCompleted();
            }
            else
            {
                // A failed or missing manifest sets both flags, so the close below is not turned
                // back into a hide.
                MessageBox.Show("不能发现升级信息， 可能是下载问题. 请重新检查升级信息.\r\n" + (e.Error != null ? e.Error.Message : ""));
                userCanceled = true;
                _cancelApproved = true;
                DownloadCompleted();
            }
        }

        /// <summary>
        /// Runs the deployment into a "NewVersion" folder. A new update saves its state and then
        /// downloads. An earlier update whose download is complete skips straight to install,
        /// subscribing only to the install events. Any other earlier update downloads again. Only
        /// one of the two flags ends up true, so Run is called once.
        /// </summary>
        private void OnManifestCompleted()
        {
            if (CurrentManifest == null)
            {
                DownloadCompleted();
                return;
            }

            UpdateMessage("发现新版本，准备下载新版本...");
            string url = Program.GetCorrectUrl(new Uri(Program.UPDATEURL), _updateInfo.ManifestPath);
            ApplicationDeploymentProcess process = new ApplicationDeploymentProcess("NewVersion", _updateInfo, CurrentManifest, url);
            bool bDownload = true;
            bool bInstall = false;
            if (process.NewUpdate)
            {
                // because it need save 
                process.SaveState();
            }
            else
            {
                if (process.IsDownloadCompleted)
                {
                    bInstall = true;
                    bDownload = false;
                }
            }

            if (bDownload)
            {
                process.DownloadProgressReport += new EventHandler<ProgressReportEventArgs>(process_DownloadProgressReport);
                process.DownloadCompleted += new EventHandler(process_DownloadCompleted);
                process.InstallReady += new System.ComponentModel.CancelEventHandler(process_InstallReady);
                process.InstallProgressReport += new EventHandler<InstallReportEventArgs>(process_InstallProgressReport);
                process.InstallCompleted += new EventHandler(process_InstallCompleted);
                process.Run();
            }
            if (bInstall)
            {
                process.InstallReady += new System.ComponentModel.CancelEventHandler(process_InstallReady);
                process.InstallProgressReport += new EventHandler<InstallReportEventArgs>(process_InstallProgressReport);
                process.InstallCompleted += new EventHandler(process_InstallCompleted);
                process.Run();
            }
        }

        private void process_DownloadProgressReport(object sender, ProgressReportEventArgs e)
        {
            // so that the user can cancel the downloading
            userCanceled = this.UpdateInfo(e.CurrentFileName,
                e.CurrentFileNumber,
                e.AllFilesCount,
                e.BytesReceived,
                e.TotalBytesToReceive,
                e.Error);

            // A true result from UpdateInfo means the form closed, and the process is asked to
            // stop.
            e.Cancel = userCanceled;
        }

        private void process_DownloadCompleted(object sender, EventArgs e)
        {
            UpdateMessage("新版本已经下载完毕.");
        }


        /// <summary>
        /// Resolves ServiceProvider against Program.CurrentPath, or against "." if that is empty,
        /// and returns null when the result falls outside that folder or resolving throws. For
        /// example, base C:\App with provider ..\x.dll gives C:\x.dll, which does not start with
        /// C:\App\, so the result is null.
        /// </summary>
        private static string GetServiceProviderPath(DownloadEntry de)
        {
            try
            {
                string basePath = Path.GetFullPath(string.IsNullOrEmpty(Program.CurrentPath) ? "." : Program.CurrentPath);
                string fullPath = Path.GetFullPath(Path.Combine(basePath, de.ServiceProvider));
                // The trailing separator keeps a sibling folder such as C:\App2 from matching the
                // base C:\App.
                if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString()))
                {
                    basePath += Path.DirectorySeparatorChar;
                }
                if (!fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase))
                {
                    return null;
                }
                return fullPath;
            }
            catch (System.Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Loads the provider library, looks up its IsServiceInstalled export and calls it with
        /// ServiceCode; a nonzero return means installed. A rejected path, a failed load, a missing
        /// export or an exception all give false.
        /// </summary>
        private bool IsServiceInstalled(DownloadEntry de)
        {
            bool bInstall = false;
            string assemblyPath = GetServiceProviderPath(de);
            IntPtr hlib = IntPtr.Zero;

            if (assemblyPath == null)
            {
                return bInstall;
            }

            try
            {
                hlib = Win32.LoadLibraryA(assemblyPath);
            }
            catch (System.Exception)
            {
                return bInstall;
            }

            if (hlib == IntPtr.Zero)
            {
                return bInstall;
            }

            try
            {
                IsServiceInstalledDelegate fp = (IsServiceInstalledDelegate)Win32.GetFunctionAddress(hlib, "IsServiceInstalled", typeof(IsServiceInstalledDelegate));
                if (fp == null)
                {
                    return bInstall;
                }

                if (fp(de.ServiceCode) != 0)
                {
                    bInstall = true;
                }
            }
            catch (System.Exception)
            {
            }
            finally
            {
                // The library is freed on every path once it has loaded.
                Win32.FreeLibrary(hlib);
            }

            return bInstall;
        }

        /// <summary>
        /// Uses the same load, lookup and free pattern as IsServiceInstalled, calling the
        /// RemoveService export; every failure is silently ignored.
        /// </summary>
        private void RemoveService(DownloadEntry de)
        {
            string assemblyPath = GetServiceProviderPath(de);
            IntPtr hlib = IntPtr.Zero;
            if (assemblyPath == null)
            {
                return;
            }
            try
            {
                hlib = Win32.LoadLibraryA(assemblyPath);
            }
            catch (System.Exception)
            {

                return;
            }

            if (hlib == IntPtr.Zero)
            {
                return;
            }

            try
            {
                RemoveServiceDelegate fp = (RemoveServiceDelegate)Win32.GetFunctionAddress(hlib, "RemoveService", typeof(RemoveServiceDelegate));
                if (fp != null)
                    fp(de.ServiceCode);
            }
            catch (System.Exception)
            {
            }
            finally
            {
                Win32.FreeLibrary(hlib);
            }

        }


        /// <summary>
        /// Uses the same pattern again with the InstallService export; failures are ignored.
        /// </summary>
        private void InstallService(DownloadEntry de)
        {
            string assemblyPath = GetServiceProviderPath(de);
            IntPtr hlib = IntPtr.Zero;
            if (assemblyPath == null)
            {
                return;
            }
            try
            {
                hlib = Win32.LoadLibraryA(assemblyPath);
            }
            catch (System.Exception)
            {

                return;
            }

            if (hlib == IntPtr.Zero)
            {
                return;
            }

            try
            {
                InstallServiceDelegate fp = (InstallServiceDelegate)Win32.GetFunctionAddress(hlib, "InstallService", typeof(InstallServiceDelegate));
                if (fp != null)
                    fp(de.ServiceCode);
            }
            catch (System.Exception)
            {
            }
            finally
            {
                Win32.FreeLibrary(hlib);
            }
        }

        private void Reboot()
        {
            Win32.ExitWin(Win32.EWX_REBOOT);
        }

        /// <summary>
        /// Builds the staged path CurrentPath\NewVersion\[TargetPath]\name. The name is the last
        /// segment of the resolved download URI, with any query after '?' removed, unless
        /// TargetFilename overrides it. For example, bin/app.exe?v=2 with TargetPath lib gives
        /// CurrentPath\NewVersion\lib\app.exe.
        /// </summary>
        private string GetNewFile(DownloadEntry download)
        {
            string baseUri = Program.GetCorrectUrl(new Uri(Program.UPDATEURL), _updateInfo.ManifestPath);

            string path = Program.CurrentPath;
            path = Path.Combine(path, "NewVersion");
            if (!string.IsNullOrEmpty(download.TargetPath))
            {
                path = Path.Combine(path, download.TargetPath);
            }

            string filename = Path.GetFileName(Program.GetCorrectUrl(new Uri(baseUri), download.Uri));
            if (string.IsNullOrEmpty(filename))
                filename = "";
            int i = filename.IndexOf("?");
            if (i >= 0)
            {
                filename = filename.Substring(0, i);
            }

            if (!string.IsNullOrEmpty(download.TargetFilename))
            {
                filename = download.TargetFilename;
            }
            path = Path.Combine(path, filename);
            return path;
        }

        /// <summary>
        /// Maps a staged file to its installed location, keeping only its file name. InWindow
        /// entries go to the parent of the system directory, for example
        /// C:\Windows\System32\..\app.exe; other entries go to CurrentPath\[TargetPath]. Combining
        /// with an empty string leaves the path unchanged.
        /// </summary>
        private string getTargetFile(DownloadEntry download, string newFile)
        {
            string path = "";
            if (download.InWindow)
            {
                path = Environment.SystemDirectory + "\\..\\";
            }
            else
            {
                path = Program.CurrentPath;
                path = Path.Combine(path, "");
                if (!string.IsNullOrEmpty(download.TargetPath))
                {
                    path = Path.Combine(path, download.TargetPath);
                }
            }

            path = Path.Combine(path, Path.GetFileName(newFile));


            return path;
        }


        /// <summary>
        /// These signatures must match the provider library's exports, each taking the entry's
        /// ServiceCode.
        /// </summary>
        private delegate int IsServiceInstalledDelegate(int code);
        private delegate void RemoveServiceDelegate(int code);
        private delegate void InstallServiceDelegate(int code);


        /// <summary>
        /// Returns true for a 64-bit process, or for a 32-bit process running under WOW64 on a
        /// 64-bit OS.
        /// </summary>
        public static bool IsOS64Bit()
        {
            if (!(IntPtr.Size == 8 || (IntPtr.Size == 4
              && Is32BitProcessOn64BitProcessor())))
            {
                return false;
            }
            else
            {
                return true;
            }
        }
        /// <summary>
        /// Looks up IsWow64Process dynamically, so a kernel32 without that export yields null
        /// instead of an exception at the call.
        /// </summary>
        private static IsWow64ProcessDelegate GetIsWow64ProcessDelegate()
        {
            IntPtr handle = LoadLibrary("kernel32");

            if (handle != IntPtr.Zero)
            {
                IntPtr fnPtr = GetProcAddress(handle, "IsWow64Process");
                if (fnPtr != IntPtr.Zero)
                {
                    return (IsWow64ProcessDelegate)Marshal.GetDelegateForFunctionPointer(fnPtr, typeof(IsWow64ProcessDelegate));
                }
            }
            return null;
        }

        private static bool Is32BitProcessOn64BitProcessor()
        {
            IsWow64ProcessDelegate fnDelegate = GetIsWow64ProcessDelegate();

            if (fnDelegate == null)
            {
                return false;
            }

            bool isWow64;
            bool retVal = fnDelegate.Invoke(Process.GetCurrentProcess().Handle, out isWow64);

            // If the API call fails, the OS is treated as not 64-bit.
            if (retVal == false)
            {
                return false;
            }

            return isWow64;
        }
        private delegate bool IsWow64ProcessDelegate([In] IntPtr handle, out bool isWow64Process);


        /// <summary>
        /// Prepares the manifest before the files are installed. X64 value 1 skips an entry on a
        /// 64-bit OS, and 2 skips it on a 32-bit OS; other values apply to both. The Ignore flags
        /// set here are read again by process_InstallCompleted.
        /// </summary>
        private void process_InstallReady(object sender, CancelEventArgs e)
        {
            UpdateMessage("新版本已经下载完毕，准备安装");

            if (_manifest == null) return;

            bool is64Bit = IsOS64Bit();

            bool bReboot = false;
            foreach (DownloadEntry download in _manifest.Downloads)
            {
                if (download.X64 == 1 && is64Bit)
                {
                    download.Ignore = true;
                    continue;
                }

                if (download.X64 == 2 && !is64Bit)
                {
                    download.Ignore = true;
                    continue;
                }


                if (download.CheckVersion)
                {
                    string strNewMainPath = GetNewFile(download);
                    string strOldMainPath = getTargetFile(download, strNewMainPath);

                    if (File.Exists(strOldMainPath))
                    {
                        FileVersionInfo newVersionInfo = FileVersionInfo.GetVersionInfo(strNewMainPath);
                        FileVersionInfo oldVersionInfo = FileVersionInfo.GetVersionInfo(strOldMainPath);

                        if (newVersionInfo != null && oldVersionInfo != null && newVersionInfo.FileVersion != null && oldVersionInfo.FileVersion != null
                        && new Version(newVersionInfo.FileMajorPart, newVersionInfo.FileMinorPart, newVersionInfo.FileBuildPart, newVersionInfo.FilePrivatePart)
                        .CompareTo(new Version(oldVersionInfo.FileMajorPart, oldVersionInfo.FileMinorPart, oldVersionInfo.FileBuildPart, oldVersionInfo.FilePrivatePart)) <= 0)
                        {
                            // ignore
                            download.Ignore = true;
                            continue;
                        }
                    }
                }

                // Entries without a positive ServiceCode and a ServiceProvider have no service to
                // handle.
                if (download.ServiceCode <= 0) continue;
                string assemblyPath = download.ServiceProvider;
                if (string.IsNullOrEmpty(assemblyPath)) continue;
                // An installed service is removed before its files are replaced, and it may ask
                // for a reboot.
                if (IsServiceInstalled(download))
                {
                    RemoveService(download);
                    if (download.ServiceRebootSystem)
                    {
                        bReboot = true;
                    }
                }


            }

            // Cancels the install, requests the reboot, sets both flags and exits the application.
            if (bReboot)
            {
                e.Cancel = true;
                Reboot();
                userCanceled = true;
                _cancelApproved = true;
                Application.Exit();
            }
        }

        /// <summary>
        /// An install error is shown, counted as a cancel, and the form is closed.
        /// </summary>
        private void process_InstallProgressReport(object sender, InstallReportEventArgs e)
        {
            if (e.Error == null)
            {
                string strMsg = "总共 " + e.AllFilesCount + " 文件，目前正在安装第 " + e.CurrentFileNumber + " 文件\n" + e.CurrentFileName;
                UpdateMessage(strMsg);
            }
            else
            {
                MessageBox.Show(this, "安装错误!\r\n" + e.Error.Message, "出错");
                userCanceled = true;
                DownloadCompleted();
            }
        }

        /// <summary>
        /// Reinstalls the services of entries that were not ignored, then closes the form. A reboot
        /// is requested only after that, if any such entry has AfterRebootSystem set.
        /// </summary>
        private void process_InstallCompleted(object sender, EventArgs e)
        {
            bool bReboot = false;
            foreach (DownloadEntry download in _manifest.Downloads)
            {
                if (download.Ignore) continue;
                if (download.ServiceCode <= 0) continue;
                string assemblyPath = download.ServiceProvider;
                if (string.IsNullOrEmpty(assemblyPath)) continue;
                InstallService(download);
                if (download.AfterRebootSystem)
                {
                    bReboot = true;
                }

            }

            UpdateMessage("新版本安装完毕，重新执行应用.");
            DownloadCompleted();

            if (bReboot)
            {
                Reboot();
            }
        }
        #region Windows Form Designer generated code

        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // components owns the context menu and the tray icon, so disposing it disposes both.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(frmAutoUpdate));
            this.pictureBox1 = new System.Windows.Forms.PictureBox();
            this.contextMenuStripNotify = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.cancelToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.showWindowToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.hideprocessToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.labelFileName = new System.Windows.Forms.Label();
            this.notifyIcon = new System.Windows.Forms.NotifyIcon(this.components);
            this.labelMsg = new System.Windows.Forms.Label();
            this.progressBarFile = new System.Windows.Forms.ProgressBar();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
            this.contextMenuStripNotify.SuspendLayout();
            this.SuspendLayout();
            // 
            // pictureBox1
            // 
            this.pictureBox1.BackColor = System.Drawing.Color.Transparent;
            this.pictureBox1.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("pictureBox1.BackgroundImage")));
            this.pictureBox1.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Stretch;
            this.pictureBox1.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.pictureBox1.Location = new System.Drawing.Point(25, 8);
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.Size = new System.Drawing.Size(41, 46);
            this.pictureBox1.TabIndex = 17;
            this.pictureBox1.TabStop = false;
            // 
            // contextMenuStripNotify
            // 
            this.contextMenuStripNotify.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.cancelToolStripMenuItem,
            this.showWindowToolStripMenuItem,
            this.hideprocessToolStripMenuItem});
            this.contextMenuStripNotify.Name = "contextMenuStripNotify";
            this.contextMenuStripNotify.Size = new System.Drawing.Size(153, 92);
            // 
            // cancelToolStripMenuItem
            // 
            this.cancelToolStripMenuItem.Name = "cancelToolStripMenuItem";
            this.cancelToolStripMenuItem.Size = new System.Drawing.Size(152, 22);
            this.cancelToolStripMenuItem.Text = "取消下载";
            this.cancelToolStripMenuItem.Click += new System.EventHandler(this.cancelToolStripMenuItem_Click);
            // 
            // showWindowToolStripMenuItem
            // 
            this.showWindowToolStripMenuItem.Name = "showWindowToolStripMenuItem";
            this.showWindowToolStripMenuItem.RightToLeft = System.Windows.Forms.RightToLeft.No;
            this.showWindowToolStripMenuItem.Size = new System.Drawing.Size(152, 22);
            this.showWindowToolStripMenuItem.Text = "显示进度窗口";
            this.showWindowToolStripMenuItem.Click += new System.EventHandler(this.showWindowToolStripMenuItem_Click);
            // 
            // hideprocessToolStripMenuItem
            // 
            this.hideprocessToolStripMenuItem.Name = "hideprocessToolStripMenuItem";
            this.hideprocessToolStripMenuItem.Size = new System.Drawing.Size(152, 22);
            this.hideprocessToolStripMenuItem.Text = "隐含进度窗口";
            this.hideprocessToolStripMenuItem.Click += new System.EventHandler(this.hideprocessToolStripMenuItem_Click);
            // 
            // labelFileName
            // 
            this.labelFileName.BackColor = System.Drawing.Color.Transparent;
            this.labelFileName.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.labelFileName.Location = new System.Drawing.Point(25, 64);
            this.labelFileName.Name = "labelFileName";
            this.labelFileName.RightToLeft = System.Windows.Forms.RightToLeft.No;
            this.labelFileName.Size = new System.Drawing.Size(364, 15);
            this.labelFileName.TabIndex = 16;
            // 
            // notifyIcon
            // 
            this.notifyIcon.BalloonTipIcon = System.Windows.Forms.ToolTipIcon.Info;
            this.notifyIcon.BalloonTipTitle = "正在下载新版本";
            this.notifyIcon.ContextMenuStrip = this.contextMenuStripNotify;
            this.notifyIcon.Icon = ((System.Drawing.Icon)(resources.GetObject("notifyIcon.Icon")));
            this.notifyIcon.Text = "正在下载新版本";
            this.notifyIcon.Visible = true;
            this.notifyIcon.MouseDoubleClick += new System.Windows.Forms.MouseEventHandler(this.notifyIcon_MouseDoubleClick);
            // 
            // labelMsg
            // 
            this.labelMsg.BackColor = System.Drawing.Color.Transparent;
            this.labelMsg.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.labelMsg.Location = new System.Drawing.Point(72, 8);
            this.labelMsg.Name = "labelMsg";
            this.labelMsg.Size = new System.Drawing.Size(305, 46);
            this.labelMsg.TabIndex = 14;
            this.labelMsg.Text = "正在下载文件 ...\r\n请等待 ...";
            this.labelMsg.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // progressBarFile
            // 
            this.progressBarFile.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.progressBarFile.Location = new System.Drawing.Point(25, 82);
            this.progressBarFile.Name = "progressBarFile";
            this.progressBarFile.Size = new System.Drawing.Size(364, 21);
            this.progressBarFile.TabIndex = 12;
            // 
            // frmAutoUpdate
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(414, 125);
            this.Controls.Add(this.pictureBox1);
            this.Controls.Add(this.labelFileName);
            this.Controls.Add(this.labelMsg);
            this.Controls.Add(this.progressBarFile);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "frmAutoUpdate";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "收款小精灵";
            this.Load += new System.EventHandler(this.UpdateProgressForm_Load);
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
            this.contextMenuStripNotify.ResumeLayout(false);
            this.ResumeLayout(false);

        }

        #endregion
    }
}
