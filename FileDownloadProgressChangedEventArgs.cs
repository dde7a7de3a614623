/*
 * Carries download byte counts and a whole-number percentage computed once in the constructor.
 */
using System;

namespace AU {
	internal class FileDownloadProgressChangedEventArgs : EventArgs {
		long bytesReceived;
		long totalBytesToReceive;
		int progressPercentage;

		internal FileDownloadProgressChangedEventArgs(long bytesReceived, long totalBytesToReceive) {
			this.bytesReceived = bytesReceived;
			this.totalBytesToReceive = totalBytesToReceive;
			// Truncates toward zero: 512 of 2048 bytes gives 25; a zero total makes the quotient
			// non-finite.
			this.progressPercentage = (int)(((double)bytesReceived / totalBytesToReceive) * 100);
		}

		internal long BytesReceived {
			get { return bytesReceived; }
		}
		internal long TotalBytesToReceive {
			get { return totalBytesToReceive; }
		}
		internal int ProgressPercentage {
			get { return progressPercentage; }
		}
	}
}
