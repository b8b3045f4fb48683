/*
 * Carries a numeric error id and a text description of a download failure.
 */
using System;

namespace launcherUpdate.Downloader {
    internal class DownloadErrorEventArgs : System.EventArgs {
        public int ErrorId { get; set; }
        public string Description { get; set; }
    }
}
