/*
 * Event data reporting add-on transfer progress as byte counts, a percentage and file counts.
 */
using System;

namespace QuateRix.Library {

	public class AddonProgressEventArgs : EventArgs {
		public long BytesReceived { get; set; }
		public long TotalBytes { get; set; }
		public int Percentage { get; set; }
		public int FilesDone { get; set; }
		public int FilesTotal { get; set; }
	}
}
