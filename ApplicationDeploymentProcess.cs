/*
 * Downloads each manifest entry into a staging folder under the program directory, then installs
 * it by copying or unzipping into the program or system directory. Initialize reloads a saved
 * state file and keeps its list of finished downloads only when the update version matches, so an
 * interrupted run resumes; otherwise the staging folder is wiped. Run walks one shared enumerator:
 * DownloadNext starts one asynchronous download, and its completion handler records the URL, saves
 * state and calls DownloadNext again. When the enumerator is exhausted, DownloadCompleted and the
 * cancelable InstallReady events fire before Install runs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;

namespace AU {
	internal class ApplicationDeploymentProcess {
		private ApplicationDeploymentProcessState state;
		private Uri _manifestUri;
		/// <summary>
		/// Shared by DownloadNext and both downloader handlers, which read Current as the entry
		/// being downloaded.
		/// </summary>
		IEnumerator<DownloadEntry> downloads;
		internal event EventHandler<ProgressReportEventArgs> DownloadProgressReport;
		internal event EventHandler DownloadCompleted;
		internal event System.ComponentModel.CancelEventHandler InstallReady;
		internal event EventHandler<InstallReportEventArgs> InstallProgressReport;
		internal event EventHandler InstallCompleted;

		private string tempPath = "NewVersion";
		/// <summary>
		/// True when Initialize discarded saved state and started a fresh update.
		/// </summary>
		private bool newUpdate = false;

		internal ApplicationDeploymentProcess(string tempPath, UpdateInfo updateInfo, DeploymentManifest manifest, string manifestUrl) {
			_manifestUri = new Uri(manifestUrl);
			Initialize(tempPath, updateInfo, manifest);
		}
		#region Public Properties.
		internal bool NewUpdate {
			get {
				return newUpdate;
			}
		}
		internal int TotalDownloadingFiles {
			get {
				return state.Manifest.Downloads.Count;
			}
		}
		internal bool IsDownloadCompleted {
			get {
				// Compares counts only; a URL is added once per completed download, and skipped
				// entries were already listed.
				return state.DownloadedFiles.Count == state.Manifest.Downloads.Count;
			}
		}
		#endregion

		#region Public Functions.

		internal void Run() {
			downloads = state.Manifest.Downloads.GetEnumerator();
			downloads.Reset();
			DownloadNext();
		}

		//安装检查
		private void InstallCheckActionCondition()
		{
			// Retry repeats the process check; Cancel throws, which Install catches and reports as
			// a failed install.
			while (true) {
				Process[] cashClientProcesses= Process.GetProcessesByName("CashClient");
				bool isCashClientRunning = cashClientProcesses.Length > 0;
				
				if (isCashClientRunning)
				{
					string showMessage = "安装程序检查发现：\n" +
						"收款小精灵 正在运行\n" +
						"\n\n" +
						"为了能系统升级成功，请您关闭正在运行的收款小精灵，然后重试\n";

					bool isButtonCancelClick = MessageBox.Show(showMessage, "安装", MessageBoxButtons.RetryCancel)
						== System.Windows.Forms.DialogResult.Cancel;

					if (isButtonCancelClick)
					{
						throw new Exception("收款小精灵 正在运行");
					}
				}
				else
				{
					break;
				}
			}
		}
		private void Install() {
			bool success = true;
			int currentFileNumber = 0;
			try {
				InstallCheckActionCondition();

				foreach (DownloadEntry download in state.Manifest.Downloads) {
					// IndexOf finds the first equal entry, so duplicate entries report the earlier
					// number.
					currentFileNumber = state.Manifest.Downloads.IndexOf(download) + 1;
					if (InstallProgressReport != null) {
						InstallReportEventArgs iea = new InstallReportEventArgs(download.TargetFilename,
							 state.Manifest.Downloads.Count,
							 currentFileNumber);
						InstallProgressReport(this, iea);
					}
					if (download.Ignore) {
						// Ignored entries were still downloaded; their staged copy is discarded
						// instead of installed.
						File.Delete(GetDownloadTemporaryPath(download));
					} else {
						switch (download.InstallAction) {
							case InstallAction.Copy:
								CopyToInstallDirectory(GetDownloadTemporaryPath(download),
									download.TargetPath,
									true, download.InWindow);
                                break;
							case InstallAction.UnzipCopy:
								UnzipToInstallDirectory(GetDownloadTemporaryPath(download),
									download.TargetPath, download.InWindow);
								break;
						}
					}
				}
			} catch (Exception ex) {
				// Any failure, including a cancelled process check, is reported with an empty file
				// name and the number of the file in progress, and the remaining entries are not
				// installed.
				if (InstallProgressReport != null) {
					InstallReportEventArgs iea = new InstallReportEventArgs("",
						state.Manifest.Downloads.Count,
						currentFileNumber, ex);
					InstallProgressReport(this, iea);
				}
				success = false;
			}
			if (success) {
				Program.Updated = true;
				// The new version is persisted only after the loop finishes without an exception,
				// and the staging folder, including state.sav, is removed so the next run starts
				// fresh.
				Program.Setting.AppSettings.Settings["targetVersion"].Value = state.UpdateInfo.Version;
				Program.Setting.Save();

				Directory.Delete(GetDownloadTemporaryPath(), true);
				if (InstallCompleted != null)
					InstallCompleted(this, EventArgs.Empty);
			}else{
				Program.Updated = false;
			}
		}

		internal void SaveState() {
			string file = Path.Combine(GetDownloadTemporaryPath(), "state.sav");
			ApplicationDeploymentProcessState.Save(file, state);
		}
		internal void LoadState() {
			string file = Path.Combine(GetDownloadTemporaryPath(), "state.sav");
			if (File.Exists(file))
				state = ApplicationDeploymentProcessState.Load(file);
		}

		private void Initialize(string tempPath, UpdateInfo updateInfo, DeploymentManifest manifest) {
			this.tempPath = tempPath;
			LoadState();
			// A matching version keeps the saved DownloadedFiles, so finished files are skipped;
			// missing state or a different version starts over.
			if (state == null || state.UpdateInfo == null || state.UpdateInfo.Version != updateInfo.Version) {
				state = new ApplicationDeploymentProcessState(updateInfo, manifest);
				newUpdate = true;
			} else {
				state.UpdateInfo = updateInfo;
				state.Manifest = manifest;
				newUpdate = false;
			}
			if (newUpdate) {
				#region 删除之前下载的文件。
				string path = GetDownloadTemporaryPath();
				if (Directory.Exists(path)) {
					try {
						// A failure to clear old files is ignored and the update proceeds.
						Directory.Delete(path, true);
					} catch (Exception) {
					}
				}
				#endregion
			}
		}
		private void CheckInstallDirectoryExists() {
			string directoryName = GetInstallPath();
			if (!Directory.Exists(directoryName)) {
				Directory.CreateDirectory(directoryName);
			}
		}
		private string GetInstallPath() {
			string path = Program.CurrentPath;
			// Combining with an empty string returns the path unchanged.
			path = Path.Combine(path, "");
			return path;
		}
		/// <summary>
		/// Throws unless path resolves to basePath itself or somewhere below it, comparing full
		/// paths case-insensitively. The trailing separator on the prefix matters: for base C:\app,
		/// C:\app\lib\a.dll passes but C:\app2\a.dll fails.
		/// </summary>
		private static void EnsureWithin(string basePath, string path) {
			string baseFull = Path.GetFullPath(string.IsNullOrEmpty(basePath) ? "." : basePath);
			string pathFull = Path.GetFullPath(string.IsNullOrEmpty(path) ? "." : path);
			string prefix = baseFull.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
			if (!string.Equals(pathFull, baseFull, StringComparison.OrdinalIgnoreCase)
				&& !pathFull.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) {
				throw new IOException("Path lies outside of its base directory: " + path);
			}
		}
		/// <summary>
		/// Builds the staging root, then the optional TargetPath subfolder, then a file name taken
		/// from the resolved URL with any query removed, so a.zip?v=2 becomes a.zip; a non-empty
		/// TargetFilename replaces that name. The result must stay inside the staging root.
		/// </summary>
		private string GetDownloadTemporaryPath(DownloadEntry download) {
			string rootPath = GetDownloadTemporaryPath();
			string path = rootPath;
			if (!string.IsNullOrEmpty(download.TargetPath)) {
				path = Path.Combine(path, download.TargetPath);
			}
			string fileName = Path.GetFileName(Program.GetCorrectUrl(_manifestUri,download.Uri));
			if (string.IsNullOrEmpty(fileName)) {
				// Keeps the IndexOf below from running on null.
				fileName = "";
			}
            {
                int index = fileName.IndexOf("?");
                if (index >= 0)
                {
                    fileName = fileName.Substring(0, index);
                }
            }
			if (!string.IsNullOrEmpty(download.TargetFilename)) {
				fileName = download.TargetFilename;
			}
			path = Path.Combine(path, fileName);
			EnsureWithin(rootPath, path);
			return path;
		}
		private string GetDownloadTemporaryPath() {
			string path = Program.CurrentPath;
			path = Path.Combine(path, tempPath);
			return path;
		}
		private void DownloadNext() {
			if (downloads.MoveNext()) {
				DownloadEntry download = downloads.Current;
				// Entries whose resolved URL is already recorded are skipped by recursing, one
				// stack frame per skipped entry.
				if (state.DownloadedFiles.Contains(Program.GetCorrectUrl(_manifestUri,download.Uri))) {
					DownloadNext();
					return;
				}
				string path = GetDownloadTemporaryPath(download);
				// The downloader receives only the folder, with the name passed separately through
				// DownloadFilename.
				path = Path.GetDirectoryName(path);

				if (!Directory.Exists(path)) {
					Directory.CreateDirectory(path);
				}
				FileDownloader fileDownloader = new FileDownloader();
				fileDownloader.Overwrite = true;
				fileDownloader.DownloadFilename = download.TargetFilename;
				fileDownloader.DownloadProgressChanged += new EventHandler<FileDownloadProgressChangedEventArgs>(fileDownloader_DownloadProgressChanged);
				fileDownloader.DownloadCompleted += new EventHandler<FileDownloadCompletedEventArgs>(fileDownloader_DownloadCompleted);
				fileDownloader.DownloadAsync(Program.GetCorrectUrl(_manifestUri,download.Uri), path);
			} else {
				// Reached once every entry has been handled; a handler setting Cancel on
				// InstallReady leaves the files staged without installing.
				if (DownloadCompleted != null)
					DownloadCompleted(this, EventArgs.Empty);
				if (InstallReady != null) {
					System.ComponentModel.CancelEventArgs args = new System.ComponentModel.CancelEventArgs();
					InstallReady(this, args);
					if (!args.Cancel) {
						Install();
					}
				} else Install();
			}
		}

		void fileDownloader_DownloadCompleted(object sender, FileDownloadCompletedEventArgs e) {
			// A cancelled download stops the sequence. On error the sequence does not advance
			// whether or not the report handler cancels; only a successful download is recorded,
			// saved and followed by the next one.
			if (!e.Canceled) {
				if (e.Error != null) {
					if (DownloadProgressReport != null) {
						DownloadEntry current = downloads.Current;
						ProgressReportEventArgs args = new ProgressReportEventArgs(current.TargetFilename,
							state.Manifest.Downloads.Count,
							state.DownloadedFiles.Count + 1, e.Error);
						DownloadProgressReport(this, args);

						if (args.Cancel) {
							FileDownloader fd = sender as FileDownloader;
							fd.DownloadAsyncCancel();
							return;
						}
					}
				}
				if (e.Error == null) {
					DownloadEntry current = downloads.Current;
					// Saving after each file lets a later run with the same version resume from
					// here.
					state.DownloadedFiles.Add(Program.GetCorrectUrl(_manifestUri,current.Uri));
					SaveState();
					DownloadNext();
				}
			}
		}
		void fileDownloader_DownloadProgressChanged(object sender, FileDownloadProgressChangedEventArgs e) {
			DownloadEntry current = downloads.Current;
			if (DownloadProgressReport != null) {
				ProgressReportEventArgs args = new ProgressReportEventArgs(current.TargetFilename,
					state.Manifest.Downloads.Count,
					state.DownloadedFiles.Count + 1,
					e.BytesReceived,
					e.TotalBytesToReceive);
				DownloadProgressReport(this, args);

				// Cancel set by any progress handler aborts the running download.
				if (args.Cancel) {
					FileDownloader fd = sender as FileDownloader;
					fd.DownloadAsyncCancel();
				}
			}
		}

		private void CopyToInstallDirectory(string filePath, string targetPath, bool deleteOldFile, bool bInSystem32) {
			CheckInstallDirectoryExists();

			string path = "";
			// With InWindow set, the file goes to the system directory and TargetPath is ignored.
			if (bInSystem32)
			{
				path = System.Environment.SystemDirectory;
			}
			else
			{
				path = GetInstallPath();
                if (!string.IsNullOrEmpty(targetPath))
                {
                    string installPath = path;
                    path = Path.Combine(path, targetPath);
                    EnsureWithin(installPath, path);
                    if (!Directory.Exists(path))
                    {
                        Directory.CreateDirectory(path);
                    }
                }
			}
            string fullFileName = Path.Combine(path, Path.GetFileName(filePath));
			// The existing target is deleted first because File.Copy without overwrite throws when
			// the destination exists.
			if (File.Exists(fullFileName)) File.Delete(fullFileName);
			File.Copy(filePath, fullFileName);
			// Removes the staged copy so only the installed file remains.
			if (deleteOldFile) File.Delete(filePath);
		}

		private void UnzipToInstallDirectory(string filePath, string targetPath, bool bInSystem32) {
			CheckInstallDirectoryExists();

			string path = "";
			if (bInSystem32)
			{
				path = System.Environment.SystemDirectory;
			}
			else
			{
				path = GetInstallPath();
				if (!string.IsNullOrEmpty(targetPath))
				{
					string installPath = path;
					path = Path.Combine(path, targetPath);
					EnsureWithin(installPath, path);
					if (!Directory.Exists(path))
					{
						Directory.CreateDirectory(path);
					}
				}
			}
			// Extracts into the chosen folder, then removes the staged archive.
			ZipHelp.UnZip(filePath, path, 65536);
			File.Delete(filePath);
		}

		#endregion
	}
}
