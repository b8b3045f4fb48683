/*
 * Carries byte counts for download progress, both the totals and a per-update figure, plus an
 * isCache flag.
 */
using System;

namespace launcherUpdate.Downloader {
    internal class DownloadProgressEventArgs : System.EventArgs {
        public double TotalBytesDownloaded { get; set; }

        public double TotalBytesToDownload { get; set; }

        public double BytesDownloaded { get; set; }
        
        public bool isCache { get; set; }

        /// <summary>
        /// isCache stays false unless the sender sets it.
        /// </summary>
        public DownloadProgressEventArgs() {
            isCache = false;
        }
    }
}
