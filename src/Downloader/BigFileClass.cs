/*
 * Rebuilds one large file from parts on disk. Part one is the target file itself; the other parts
 * sit beside it as files named with the suffix ".idc." plus a number from 2 up to Parts.
 * JoinAllFileParts appends those parts to the target in order and deletes each part once it is
 * fully copied. It can resume a join that stopped earlier, working out from the target's current
 * length how far it got. Progress, completion and failure go out through three events, State
 * records the outcome, and Abort sets a flag that the copy loops check after every buffer.
 */
namespace launcherUpdate.Downloader {
    using System;
    using System.IO;
    using System.Threading;

    /// <summary>
    /// TotalFiles is Parts minus one, the number of appends, because part one is the target itself.
    /// </summary>
    public class PartialJoinEventArgs : System.EventArgs {
        public int FilesJoined { get; set; }

        public int TotalFiles { get; set; }
    }

    public class JoinCompletedEventArgs : System.EventArgs {
        public int FileId { get; set; }
    }

    /// <summary>
    /// ErrorId tells which step failed: 559 when finishing a partly appended part, 550 when
    /// appending a whole part. Description holds the exception message.
    /// </summary>
    public class JoinErrorEventArgs : System.EventArgs {
        public int FileId { get; set; }

        public int ErrorId { get; set; }
        public string Description { get; set; }
    }

    internal class BigFileClass {
        public event EventHandler<JoinCompletedEventArgs> FileJoinerCompleted;

        public event EventHandler<PartialJoinEventArgs> FileJoinerProgress;

        public event EventHandler<JoinErrorEventArgs> FileJoinerError;

        /// <summary>
        /// Path of the target file, which is also part one; an empty string makes JoinAllFileParts
        /// return at once.
        /// </summary>
        private string localFile;
        private int parts;
        private int fileId;
        /// <summary>
        /// Stays 0 until a join ends, then becomes 1 when done, 8 when aborted and 9 on error.
        /// </summary>
        private int state;
        private Thread fileJoinerThread;
        /// <summary>
        /// Resuming treats every part before the last as exactly this many bytes long.
        /// </summary>
        private double bigFilePartMaximumLength;
        /// <summary>
        /// Set by Abort and not reset anywhere in this class; the copy loops read it between
        /// buffers and the join loop reads it between parts.
        /// </summary>
        private bool isProcedureAborted;

        public int FileId {
            get {
                return fileId;
            }
            set {
                fileId = value;
            }
        }

        public int State {
            get {
                return state;
            }
        }

        public int Parts {
            get {
                return parts;
            }
            set {
                parts = value;
            }
        }

        public string LocalFile {
            get {
                return localFile;
            }
            set {
                localFile = value;
            }
        }

        public Thread FileJoinerThread {
            get {
                return fileJoinerThread;
            }
            set {
                fileJoinerThread = value;
            }
        }

        public BigFileClass(double bigFilePartMaximumLengthParam) {
            localFile = "";
            parts = 0;
            state = 0;
            fileId = -1;
            bigFilePartMaximumLength = bigFilePartMaximumLengthParam;
        }

        public BigFileClass(int fileIdParam, string localFileParam, int partsParam, double bigFilePartMaximumLengthParam) {
            localFile = localFileParam;
            parts = partsParam;
            state = 0;
            fileId = fileIdParam;
            bigFilePartMaximumLength = bigFilePartMaximumLengthParam;
        }

        protected virtual void OnFileJoinerProgress(PartialJoinEventArgs e) {
            EventHandler<PartialJoinEventArgs> handler = FileJoinerProgress;
            handler?.Invoke(this, e);
        }

        protected virtual void OnFileJoinerCompleted(JoinCompletedEventArgs e) {
            EventHandler<JoinCompletedEventArgs> handler = FileJoinerCompleted;
            handler?.Invoke(this, e);
        }

        protected virtual void OnFileJoinerError(JoinErrorEventArgs e) {
            EventHandler<JoinErrorEventArgs> handler = FileJoinerError;
            handler?.Invoke(this, e);
        }

        public void Abort() {
            isProcedureAborted = true;
        }

        /// <summary>
        /// Appends all of file2 to the end of file1 in 1 MiB buffers, then deletes file2; on abort
        /// both streams are closed and file2 stays on disk.
        /// </summary>
        private void JoinFiles(string file1, string file2) {
            if(file2.Length == 0) {
                return;
            }

            // OpenWrite starts at offset 0, so without this seek the part would overwrite the
            // start of the target instead of appending.
            using(BinaryWriter bw = new BinaryWriter(File.OpenWrite(file1))) {
                bw.Seek(0, SeekOrigin.End);


                using(BinaryReader br = new BinaryReader(File.OpenRead(file2))) {

                    int read = 1;

                    const int BUFFER_LEN = 1024 * 1024;
                    byte[] buffer = new Byte[BUFFER_LEN];
                    while(read > 0) {
                        read = br.Read(buffer, 0, buffer.Length);
                        if(read > 0) {
                            bw.Write(buffer, 0, read);
                        }

                        if(isProcedureAborted) {
                            return;
                        }
                    }
                }
            }

            File.Delete(file2);
        }

        /// <summary>
        /// Works like the two-argument overload but first reads past startingPosition bytes of
        /// file2, the bytes already appended before; zero or less falls through to a plain append.
        /// </summary>
        private void JoinFiles(string file1, string file2, double startingPosition) {
            if(startingPosition <= 0) {
                JoinFiles(file1, file2);
                return;
            }

            if(file2.Length == 0) {
                return;
            }

            using(BinaryWriter bw = new BinaryWriter(File.OpenWrite(file1))) {
                bw.Seek(0, SeekOrigin.End);


                using(BinaryReader br = new BinaryReader(File.OpenRead(file2))) {

                    int read = 1;
                    double position = 0;
                    bool readyToWrite = false;

                    const int bufferLen = 1024 * 1024;
                    byte[] buffer = new Byte[bufferLen];
                    while(read > 0) {
                        if(!readyToWrite) {
                            // Once a full buffer would pass the skip point, only the remainder is read.
                            // Example with 1 MiB buffers and a 2.5 MiB skip: two full reads bring position
                            // to 2 MiB, then 2.5 MiB mod 1 MiB = 512 KiB brings it to 2.5 MiB, and the
                            // next read starts writing.
                            if(position + buffer.Length > startingPosition) {
                                read = br.Read(buffer, 0, (int)(startingPosition % buffer.Length));
                                position += (startingPosition % buffer.Length);
                            }
                            else {
                                read = br.Read(buffer, 0, buffer.Length);
                                position += buffer.Length;
                            }

                            if(position >= startingPosition) {
                                readyToWrite = true;
                            }

                            if(isProcedureAborted) {
                                return;
                            }
                        }
                        else {
                            read = br.Read(buffer, 0, buffer.Length);

                            if(read > 0) {
                                bw.Write(buffer, 0, read);
                            }

                            if(isProcedureAborted) {
                                return;
                            }
                        }
                    }
                }
            }

            File.Delete(file2);
        }


        /// <summary>
        /// Returns -1 instead of throwing when the length cannot be read.
        /// </summary>
        private double getLocalFileSize(string filePath) {
            double localFileSize = -1;
            try {
                localFileSize = new FileInfo(filePath).Length;
            }
            catch(Exception) {
            }

            return localFileSize;
        }

        /// <summary>
        /// Appends the parts not yet joined, up to Parts, to LocalFile, raising progress after each
        /// part and completion at the end; abort or an exception ends it early with State 8 or 9.
        /// </summary>
        public void JoinAllFileParts() {
            int nextPart = 2;
            
            if(this.localFile == "") {
                return;
            }

            if(File.Exists(localFile)) {
                double fileToWriteLenght = getLocalFileSize(localFile);
                double restantBytes = fileToWriteLenght % bigFilePartMaximumLength;
                // Example with 10 MB parts and a 25 MB target: 5 MB is left over and (25 - 5) / 10
                // + 1 = 3, so part 3 is finished by skipping its first 5 MB, and the loop goes on
                // from part 4. A 20 MB target leaves nothing over, and the loop starts at part 3.
                double fileToWriteParts = ((fileToWriteLenght - restantBytes) / bigFilePartMaximumLength) + 1;
                nextPart = (int)fileToWriteParts;

                if(restantBytes != 0) {
                    try {
                        JoinFiles(localFile, localFile + ".idc." + nextPart, restantBytes);
                        nextPart++;
                    }
                    catch(Exception e) {
                        var args = new JoinErrorEventArgs();
                        args.FileId = this.fileId;
                        args.ErrorId = 559;
                        args.Description = e.Message;
                        this.OnFileJoinerError(args);
                        this.state = 9; //ERROR
                        return;
                    }
                }

                if(isProcedureAborted) {
                    this.state = 8; //ABORTED
                    return;
                }

                // An empty target gives nextPart = 1, so the else branch resets it to 2 and no
                // progress is reported before the loop.
                if(nextPart > 1) { //not done when starting clean
                    var args = new PartialJoinEventArgs();
                    args.FilesJoined = nextPart - 2;
                    args.TotalFiles = parts - 1;
                    this.OnFileJoinerProgress(args);
                }
                else { //starting clean
                    nextPart = 2;
                }
            }

            // A part that cannot be opened or copied throws, which ends the run with error 550 and
            // State 9.
            for(int i = nextPart; i <= parts; i++) {
                try {
                    this.JoinFiles(this.localFile, this.localFile + ".idc." + i);
                    if(isProcedureAborted) {
                        this.state = 8; //ABORTED
                        return;
                    }
                }
                catch(Exception e) {
                    var args = new JoinErrorEventArgs();
                    args.FileId = this.fileId;
                    args.ErrorId = 550;
                    args.Description = e.Message;
                    this.OnFileJoinerError(args);
                    this.state = 9; //ERROR
                    return;
                }
                // FilesJoined is i - 1 because numbering starts at 2: with Parts 4, appending
                // .idc.2 reports 1 of 3.
                var progressArgs = new PartialJoinEventArgs();
                progressArgs.FilesJoined = i - 1;
                progressArgs.TotalFiles = parts - 1;
                this.OnFileJoinerProgress(progressArgs);
            }
            // If nextPart is already past Parts, the loop is skipped and completion is reported at once.
            this.state = 1; //DONE
            JoinCompletedEventArgs completedArgs = new JoinCompletedEventArgs();
            completedArgs.FileId = this.fileId;
            this.OnFileJoinerCompleted(completedArgs);
        }
    }
}
