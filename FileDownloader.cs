using System;
using System.ComponentModel;
using System.IO;
using System.Net;

namespace AU {
	/// <summary>
	/// 下载一个文件到指定目录，同步或在后台进行；请求经过 Program.HttpGet，使用配置的代理。
	/// </summary>
	internal class FileDownloader {
		private bool overwrite = true;
		private bool downloadHtml = false;
		private string downloadFilename;
		private BackgroundWorker worker;

		internal event EventHandler<FileDownloadProgressChangedEventArgs> DownloadProgressChanged;
		internal event EventHandler<FileDownloadCompletedEventArgs> DownloadCompleted;

		internal bool Overwrite {
			get { return overwrite; }
			set { overwrite = value; }
		}
		internal bool DownloadHtml {
			get { return downloadHtml; }
			set { downloadHtml = value; }
		}
		internal string DownloadFilename {
			get { return downloadFilename; }
			set { downloadFilename = value; }
		}

		internal void Download(string url, string folder) {
			string file = GetFilePath(url, folder);
			Exception error = null;
			try {
				Save(url, file);
			} catch (Exception ex) {
				error = ex;
			}
			if (DownloadCompleted != null)
				DownloadCompleted(this, new FileDownloadCompletedEventArgs(file, error, false));
		}

		// 进度和完成事件由BackgroundWorker送回调用此方法的线程
		internal void DownloadAsync(string url, string folder) {
			string file = GetFilePath(url, folder);
			worker = new BackgroundWorker();
			worker.WorkerReportsProgress = true;
			worker.WorkerSupportsCancellation = true;
			worker.DoWork += delegate(object sender, DoWorkEventArgs e) {
				Save(url, file);
				e.Cancel = worker.CancellationPending;
			};
			worker.ProgressChanged += delegate(object sender, ProgressChangedEventArgs e) {
				long[] bytes = (long[])e.UserState;
				if (DownloadProgressChanged != null)
					DownloadProgressChanged(this, new FileDownloadProgressChangedEventArgs(bytes[0], bytes[1]));
			};
			worker.RunWorkerCompleted += delegate(object sender, RunWorkerCompletedEventArgs e) {
				if (e.Cancelled && File.Exists(file)) File.Delete(file);
				if (DownloadCompleted != null)
					DownloadCompleted(this, new FileDownloadCompletedEventArgs(file, e.Error, e.Cancelled));
			};
			worker.RunWorkerAsync();
		}

		internal void DownloadAsyncCancel() {
			if (worker != null) worker.CancelAsync();
		}

		private string GetFilePath(string url, string folder) {
			string fileName = downloadFilename;
			if (string.IsNullOrEmpty(fileName)) {
				fileName = Path.GetFileName(url);
				int index = fileName.IndexOf("?");
				if (index >= 0) fileName = fileName.Substring(0, index);
			}
			return Path.Combine(folder, fileName);
		}

		private void Save(string url, string file) {
			if (!overwrite && File.Exists(file)) {
				throw new IOException("文件已经存在: " + file);
			}
			if (downloadHtml) {
				File.WriteAllText(file, Program.HttpGet(url, 20, "utf-8"));
				return;
			}
			using (HttpWebResponse resp = Program.HttpGet(url, 20))
			using (Stream input = resp.GetResponseStream()) {
				try {
					using (FileStream output = new FileStream(file, FileMode.Create)) {
						long total = resp.ContentLength;
						long received = 0;
						byte[] buffer = new byte[65536];
						int size;
						while ((size = input.Read(buffer, 0, buffer.Length)) > 0) {
							if (worker != null && worker.CancellationPending) return;
							output.Write(buffer, 0, size);
							received += size;
							if (worker != null) worker.ReportProgress(0, new long[] { received, total });
						}
						if (total > 0 && received < total) throw new IOException("连接中断，文件没有下载完整: " + url);
					}
				} catch (Exception) {
					// 不留下不完整的文件
					File.Delete(file);
					throw;
				}
			}
		}
	}
}
