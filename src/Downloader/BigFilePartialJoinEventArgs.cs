/*
 * Carries a count of joined parts and the total number to join.
 */
using System;

namespace launcherUpdate.Downloader {
    public class BigFilePartialJoinEventArgs : System.EventArgs {
        public int FilesJoined { get; set; }

        public int TotalFiles { get; set; }
    }
}
