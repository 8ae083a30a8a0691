/*
 * Carries one snapshot of update download progress, a percentage plus received and total byte
 * counts, all fixed once at construction.
 */
using System;

namespace QuateRix.Library
{
    public class GameUpdateProgressEventArgs : EventArgs
    {
        /// <summary>
        /// Stores each value exactly as passed, with no range checks or arithmetic relating the
        /// percentage to the byte counts.
        /// </summary>
        public GameUpdateProgressEventArgs(int percentage, long bytesReceived, long totalBytes)
        {
            Percentage = percentage;
            BytesReceived = bytesReceived;
            TotalBytes = totalBytes;
        }

        public int Percentage { get; }
        public long BytesReceived { get; }
        public long TotalBytes { get; }
    }
}
