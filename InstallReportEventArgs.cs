/*
 * Carries install progress: the current file name, its number, the total count and, for a failed
 * step, the exception.
 */
using System;

namespace AU {
	internal class InstallReportEventArgs : EventArgs {
		private string currentFileName;
		private int currentFileNumber;
		private int allFilesCount;
		private Exception error = null;

		internal InstallReportEventArgs(string currentFileName, int allFilesCount, int currentFileNumber) {
			this.currentFileName = currentFileName;
			this.allFilesCount = allFilesCount;
			this.currentFileNumber = currentFileNumber;
		}
		/// <summary>
		/// Install uses this form only when it catches an exception; the other constructor leaves
		/// Error null.
		/// </summary>
		internal InstallReportEventArgs(string currentFileName, int allFilesCount, int currentFileNumber, Exception err) {
			this.currentFileName = currentFileName;
			this.allFilesCount = allFilesCount;
			this.currentFileNumber = currentFileNumber;
			this.error = err;
		}

		internal string CurrentFileName {
			get { return currentFileName; }
			set { currentFileName = value; }
		}
		internal int CurrentFileNumber {
			get { return currentFileNumber; }
		}
		internal int AllFilesCount {
			get { return allFilesCount; }
		}
		internal Exception Error {
			get { return error; }
		}
	}
}
