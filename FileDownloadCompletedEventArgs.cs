/*
 * Carries a finished download's outcome: a cancellation flag, the error if any, and a result
 * string, all fixed at construction.
 */
using System;

namespace AU {
	internal class FileDownloadCompletedEventArgs : EventArgs {
		private bool canceled;
		private Exception error;
		private string result;

		internal FileDownloadCompletedEventArgs(string result, Exception error, bool canceled) {
			this.result = result;
			this.error = error;
			this.canceled = canceled;
		}
		internal bool Canceled {
			get { return canceled; }
		}
		internal Exception Error {
			get { return error; }
		}
		internal string Result {
			get { return result; }
		}
	}
}
