using System;

namespace AU {
	/// <summary>
	/// 提供DeploymentProcess进度报告的事件数据。
	/// </summary>
	internal class ProgressReportEventArgs : System.ComponentModel.CancelEventArgs {
		private string currentFileName;
		private int currentFileNumber;
		private int allFilesCount;
		private long bytesReceived;
		private long totalBytesToReceive;
		private Exception error = null;

        /// <summary>
        /// Create a new instance of the ProgressReportEventArgs.
        /// </summary>
		internal ProgressReportEventArgs(string currentFileName, int allFilesCount, int currentFileNumber,
			long bytesReceived, long totalBytesToReceive) {
			this.currentFileName = currentFileName;
			this.allFilesCount = allFilesCount;
			this.currentFileNumber = currentFileNumber;
			this.bytesReceived = bytesReceived;
			this.totalBytesToReceive = totalBytesToReceive;
		}
        /// <summary>
        /// Create a new instance of the ProgressReportEventArgs.
        /// </summary>
		internal ProgressReportEventArgs(string currentFileName, int allFilesCount, int currentFileNumber,
			Exception err) {
			this.currentFileName = currentFileName;
			this.allFilesCount = allFilesCount;
			this.currentFileNumber = currentFileNumber;
			this.error = err;
		}
        /// <summary>
        /// Create a new instance of the ProgressReportEventArgs.
        /// </summary>
		internal ProgressReportEventArgs(string currentFileName, int allFilesCount, int currentFileNumber, long bytesReceived, long totalBytesToReceive, bool cancel) : base(cancel) {
			this.currentFileName = currentFileName;
			this.allFilesCount = allFilesCount;
			this.currentFileNumber = currentFileNumber;
			this.bytesReceived = bytesReceived;
			this.totalBytesToReceive = totalBytesToReceive;
		}

        /// <summary>
        /// Gets or sets the name of the current file.
        /// </summary>
		internal string CurrentFileName {
			get { return currentFileName; }
			set { currentFileName = value; }
		}
        /// <summary>
        /// Gets the number of current file.
        /// </summary>
		internal int CurrentFileNumber {
			get { return currentFileNumber; }
		}
        /// <summary>
        /// Gets the count of all files.
        /// </summary>
		internal int AllFilesCount {
			get { return allFilesCount; }
		}
        /// <summary>
        /// Gets or sets the number of received bytes.
        /// </summary>
		internal long BytesReceived {
			get { return bytesReceived; }
			set { bytesReceived = value; }
		}
        /// <summary>
        /// Gets or sets the number of total bytes to receive.
        /// </summary>
		internal long TotalBytesToReceive {
			get { return totalBytesToReceive; }
			set { totalBytesToReceive = value; }
		}
        /// <summary>
        /// Gets the error object if has error.
        /// </summary>
		internal Exception Error {
			get { return error; }
		}
	}
}
