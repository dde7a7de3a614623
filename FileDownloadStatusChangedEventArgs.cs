/*
 * Wraps a single read-only status message for a download status event.
 */
using System;

namespace AU {
	internal class FileDownloadStatusChangedEventArgs : EventArgs {
		private string message;
		internal FileDownloadStatusChangedEventArgs(string message) {
			this.message = message;
		}

		internal string Message {
			get { return message; }
		}
	}
}
