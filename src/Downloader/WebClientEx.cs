/*
 * Wraps WebClient so one instance runs one background HTTP download at a time, continuing a
 * partial local file by requesting only the missing byte range into a side file and appending that
 * file afterward. downloadFile or downloadFileEx resets the per-download state, decides from the
 * local file size whether to skip, resume or start fresh, subscribes the two WebClient handlers
 * and starts DownloadFileAsync. Progress callbacks turn WebClient's cumulative byte counts into
 * per-event increments. The completion handler unsubscribes, clears the busy flag and then joins
 * files, rolls back a cancel, reports an error or raises completion. Pause and Cancel both cancel
 * the transfer and differ only through the paused flag read on completion.
 */
using System;
using System.IO;
using System.Net;


namespace launcherUpdate.Downloader
{    
    #region EventsArgs

    class ResumableDownloadCompletedEventArgs : EventArgs
    {
        public string FileName { get; set; }
        public int DownloadId { get; set; }
    }
    class ResumableDownloadErrorEventArgs : EventArgs
    {
        public string FileName { get; set; }
        /// <summary>
        /// Holds 404 for not-found, 50 for other request failures and 59 when a file could not be
        /// deleted.
        /// </summary>
        public int ErrorId { get; set; }
        public string Description { get; set; }
        public int DownloadId { get; set; }
    }
    /// <summary>
    /// BytesDownloaded is the increment since the previous progress event, and is negative when a
    /// cancel rolls bytes back; TotalBytesDownloaded carries WebClient's count for the current
    /// request only.
    /// </summary>
    class ResumableDownloadProgressEventArgs : EventArgs
    {
        public string FileName { get; set; }
        public int DownloadId { get; set; }
        public double TotalBytesDownloaded { get; set; }
        public double TotalBytesToDownload { get; set; }
        public double BytesDownloaded { get; set; }
        public bool isCache { get; set; }
    }
    #endregion
    class WebClientEx :WebClient
    {
        private string remoteFileUrl;
        private string localFilePath;
        private string fileToDownload;
        private int downloadId;
        /// <summary>
        /// True from the start of a download until its completion handler runs, or until the start
        /// finds the whole file or fails; both start methods refuse to start another download while
        /// it is set.
        /// </summary>
        private bool descargando;
        /// <summary>
        /// Set when new bytes go to the destination plus ".idc.tmp" and must be appended to the
        /// existing partial file once the transfer ends.
        /// </summary>
        private bool resuming;
        /// <summary>
        /// Tells Pause apart from Cancel, since both end in CancelAsync and the completion handler
        /// sees only a cancelled transfer.
        /// </summary>
        private bool paused;
        /// <summary>
        /// Running byte total that progress events are measured against; it starts at the existing
        /// local size and then tracks that size plus the bytes received.
        /// </summary>
        private double totalBytesDownloaded;
        private double remoteFileSize;
        /// <summary>
        /// Size of the local file found when the download started, or zero for a fresh download.
        /// </summary>
        private double bytesDownloadedBeforeResume;

        public event EventHandler<ResumableDownloadCompletedEventArgs> ResumableDownloadCompleted;
        public event EventHandler<ResumableDownloadProgressEventArgs> ResumableDownloadProgress;
        public event EventHandler<ResumableDownloadErrorEventArgs> ResumableDownloadError;

        protected virtual void OnResumableDownloadCompleted(ResumableDownloadCompletedEventArgs e)
        {
            EventHandler<ResumableDownloadCompletedEventArgs> handler = ResumableDownloadCompleted;
            if (handler != null)
            {
                handler(this, e);
            }
        }
        /// <summary>
        /// Byte range that GetWebRequest sends in the Range header; from equal to -1 means the
        /// whole file is requested.
        /// </summary>
        private long from = -1;
        private long to = -1;
        private bool resumable = true;
        protected void CreateDirectory(string fileName)
        {
            string directory = Path.GetDirectoryName(fileName);
            if (!Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }
        }

        protected virtual void OnResumableDownloadError(ResumableDownloadErrorEventArgs e)
        {
            EventHandler<ResumableDownloadErrorEventArgs> handler = ResumableDownloadError;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        protected virtual void OnResumableDownloadProgress(ResumableDownloadProgressEventArgs e)
        {
            EventHandler<ResumableDownloadProgressEventArgs> handler = ResumableDownloadProgress;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        public bool Descargando
        {
            get { return descargando; }
        }

        public bool Resumable
        {
            get { return resumable; }
            set { resumable = value; }
        }


        public WebClientEx()
        {
            
        }
        /// <summary>
        /// Rounds both values to long with Convert.ToInt64; nothing is sent until the next request
        /// is built.
        /// </summary>
        public void addRanges(double From, double To)
        {
         
            from = Convert.ToInt64(From);
            to = Convert.ToInt64(To);
        }

        /// <summary>
        /// WebClient calls this for every request it builds, so the range stored by addRanges
        /// applies to the next DownloadFileAsync. HTTP ranges include both ends, so (1000, 5000)
        /// asks for bytes 1000 through 5000.
        /// </summary>
        protected override WebRequest GetWebRequest(Uri address)
        {
            HttpWebRequest request = (HttpWebRequest)base.GetWebRequest(address);
            if (from != -1)
            {
                request.AddRange(from, to);
            }
            return request;
        }
        /// <summary>
        /// Sends a HEAD request and returns only its headers; any failure is raised as an error
        /// event, clears the busy flag and yields null.
        /// </summary>
        private WebHeaderCollection GetHttpHeaders(Uri source)
        {            
            try
            {
                WebRequest getRequest = WebRequest.Create(source);
                getRequest.Method = "HEAD";
                using (HttpWebResponse httpResponse = (HttpWebResponse)getRequest.GetResponse())
                {
                    return httpResponse.Headers;
                }
            }
            catch(WebException err)
            {
                HttpWebResponse response = err.Response as HttpWebResponse;
                var e = new ResumableDownloadErrorEventArgs();
                e.ErrorId = 50;
                e.Description = err.Message;
                e.DownloadId = downloadId;
                e.FileName = localFilePath;
                try
                {
                    // When the exception carries no HTTP response, reading StatusCode throws and
                    // the inner catch keeps code 50 with that message.
                    if (response.StatusCode == HttpStatusCode.NotFound)
                    {
                        e.ErrorId = 404;

                    }
                }
                catch (Exception error)
                {
                    e.ErrorId = 50;
                    e.Description = error.Message;

                }
                descargando = false;
                OnResumableDownloadError(e);
                return null;
                
                
            }
            catch (Exception err)
            {
                var e = new ResumableDownloadErrorEventArgs();
                e.ErrorId = 50;
                e.Description = err.Message + " Filename: " + localFilePath;
                e.DownloadId = downloadId;
                e.FileName = localFilePath;
                descargando = false;
                OnResumableDownloadError(e);
                return null;
            }
            
        } 
        /// <summary>
        /// Returns -1 when the headers could not be fetched; otherwise returns Content-Length,
        /// which is also cached in remoteFileSize.
        /// </summary>
        private double getRemoteFileSize(string url)
        {
            double result = -1;

            WebHeaderCollection responseHeaders = GetHttpHeaders(new Uri(url));
            if (responseHeaders != null)
            {
                result = responseHeaders.GetContentLength();
                remoteFileSize = result;
            }
            return result;
        }
        /// <summary>
        /// Returns -1 for a missing file or one whose length cannot be read, so callers treat both
        /// cases as no partial download.
        /// </summary>
        private double getLocalFileSize(string filePath)
        {
            double result = -1;
            if (!File.Exists(filePath))
            {
                return result;
            }
            try
            {
                result = new FileInfo(filePath).Length;
            }
            catch (Exception )
            {
                
            }
            return result;
        }

        /// <summary>
        /// Removes the file if it is present; a failure is reported as error 59 naming the current
        /// destination rather than the argument.
        /// </summary>
        public void deleteFile(string file)
        {
            FileInfo f = new FileInfo(file);
            if (f.Exists)
            {
                try
                {
                    File.Delete(file);
                }
                catch (Exception err)
                {
                    var e = new ResumableDownloadErrorEventArgs();
                    e.ErrorId = 59;
                    e.Description = "Error accesing file " + localFilePath;
                    e.DownloadId = downloadId;
                    e.FileName = localFilePath;
                    OnResumableDownloadError(e);
                    Console.WriteLine("DeleteFileError: " + err.ToString());
                }
            }
        }
        /// <summary>
        /// Works like downloadFile but starts from firstByteToDownload, and a value of -1 there
        /// hands the call to downloadFile. Return codes: 0 busy, 1 started fresh, 2 local file
        /// already matches fileSize, 3 resuming, and 9 when the start failed, with errNum set to 2.
        /// </summary>
        public int downloadFileEx(string cUrl, string destination, double fileSize, int iDownloadId,double firstByteToDownload, double lastByteToDownload, bool  resume, ref  double localFileSize, ref int errNum, ref string errorDescription)
        {
            int result = 1;
            double firstByteToRequest = firstByteToDownload;
            if (firstByteToDownload == -1)
            {
                return downloadFile(cUrl, destination, fileSize, iDownloadId, resume, ref localFileSize, ref errNum, ref errorDescription);
            }
            if (descargando)
            {
                return 0;
            }
            this.resumable = resume;
            downloadId = iDownloadId;
            descargando = true;
            this.bytesDownloadedBeforeResume = 0;
            this.totalBytesDownloaded = 0;
            this.from = -1;
            this.to = -1;

            paused = false;
            resuming = false;
            remoteFileUrl = cUrl;
            localFilePath = destination;
            fileToDownload = destination;
            remoteFileSize = fileSize;
            localFileSize = getLocalFileSize(destination);         
            this.CreateDirectory(fileToDownload);
            // With resume on and a non-empty local file, an equal size means there is nothing to
            // fetch. A smaller file moves the start past the bytes already held: for example, a
            // first byte of 2000 with 500 local bytes requests from 2500 into the side file.
            if (resumable)
            {
                if (localFileSize != -1 && localFileSize != 0)
                {
                    totalBytesDownloaded = localFileSize;
                    bytesDownloadedBeforeResume = localFileSize;
                    if (localFileSize == remoteFileSize)
                    {
                        descargando = false;
                        return 2;
                    }
                    else if (localFileSize < remoteFileSize)
                    {
                        resuming = true;
                        fileToDownload = localFilePath + ".idc.tmp";
                        firstByteToRequest = firstByteToDownload + localFileSize;
                        result = 3; 
                    }
                }
                else
                    addRanges(firstByteToDownload, lastByteToDownload);                
            }
            // Runs in every path, so it replaces the range set just above; without resume the
            // request begins at firstByteToDownload.
            addRanges(firstByteToRequest, lastByteToDownload);
            // Handlers are added per download and removed in OnDownloadCompleteFired, or when the
            // start throws, which keeps one subscription each across repeated downloads on the same
            // instance.
            DownloadFileCompleted += new System.ComponentModel.AsyncCompletedEventHandler(OnDownloadCompleteFired);
            DownloadProgressChanged += new DownloadProgressChangedEventHandler(OnDownloadProgressFired);            
            try
            {
                DownloadFileAsync(new Uri(cUrl), fileToDownload);
                return result;
            }
            catch (Exception err)
            {
                DownloadFileCompleted -= new System.ComponentModel.AsyncCompletedEventHandler(OnDownloadCompleteFired);
                DownloadProgressChanged -= new DownloadProgressChangedEventHandler(OnDownloadProgressFired);
                descargando = false;
                errNum = 2;
                errorDescription = err.ToString();
                return 9;
            }
        }
        /// <summary>
        /// Starts an asynchronous download of cUrl to destination, comparing fileSize with the
        /// local file to skip or resume. Returns 0 when busy, 1 for a fresh start, 2 when the local
        /// file already has fileSize bytes, 3 when resuming, and 9 with errorNum set to 1 when
        /// DownloadFileAsync throws; localFileSize receives the local size or -1.
        /// </summary>
        public int downloadFile(string cUrl, string destination, double fileSize,int iDownloadId,bool resume, ref  double localFileSize, ref int errorNum, ref string errorDescription)
        {
            int result =1;
            if (descargando)
            {
                return 0;
            }
            this.resumable = resume;
            downloadId = iDownloadId;
            descargando = true;
            this.bytesDownloadedBeforeResume = 0;
            this.totalBytesDownloaded = 0;
            from = -1;
            to = -1;

            paused = false;
            resuming = false;
            remoteFileUrl = cUrl;
            localFilePath = destination;
            fileToDownload = destination;
            remoteFileSize = fileSize;
            localFileSize = getLocalFileSize(destination);
            this.CreateDirectory(fileToDownload);
            // A local file larger than fileSize falls through both branches and is downloaded
            // again over itself from the start.
            if (resumable)
            {
                if(localFileSize != -1  && localFileSize != 0)
                {
                    totalBytesDownloaded = localFileSize;
                    bytesDownloadedBeforeResume = localFileSize;
                    if (localFileSize == remoteFileSize)
                    {
                        descargando = false;
                        return 2;
                    }
                    else if (localFileSize < remoteFileSize)
                    {
                        // Example: 1000 local bytes of a 5000-byte file send Range bytes=1000-5000
                        // and write into destination.idc.tmp, leaving the partial file intact.
                        resuming = true;
                        fileToDownload = localFilePath + ".idc.tmp";
                        this.addRanges(localFileSize, remoteFileSize);
                        result = 3;
                    }
                }
            }            
            DownloadFileCompleted += new System.ComponentModel.AsyncCompletedEventHandler(OnDownloadCompleteFired);
            DownloadProgressChanged += new DownloadProgressChangedEventHandler(OnDownloadProgressFired);
            
            try
            {
                DownloadFileAsync(new Uri(cUrl), fileToDownload);
                return result;
            }
            catch (Exception err)
            {
                DownloadFileCompleted -= new System.ComponentModel.AsyncCompletedEventHandler(OnDownloadCompleteFired);
                DownloadProgressChanged -= new DownloadProgressChangedEventHandler(OnDownloadProgressFired);
                descargando = false;
                errorNum = 1;
                errorDescription = err.ToString();
                return 9;
            }
        }

        /// <summary>
        /// Marks the stop as a pause so the completion handler keeps the partial data, appending
        /// the side file when resuming, so that a later downloadFile call can resume from it.
        /// </summary>
        public void Pause()
        {
            if (descargando)
            {
                paused = true;
                CancelAsync();
            }
        }
        /// <summary>
        /// Cancels without the pause mark, so the completion handler discards the bytes written by
        /// this transfer.
        /// </summary>
        public void Cancel()
        {
            if (descargando)
            {
                CancelAsync();
            }
        }     
        /// <summary>
        /// Appends file2 to the end of file1 in 1 MB chunks and then deletes file2; nothing happens
        /// unless both files exist.
        /// </summary>
        private void JoinFiles(string file1, string file2)
        {
            if (File.Exists(file1) && File.Exists(file2))
            {
                if (file2.Length == 0)
                {
                    return;
                }
                using (BinaryWriter f1 = new BinaryWriter(File.OpenWrite(file1)))
                {
                    f1.Seek(0, SeekOrigin.End);
                    using (BinaryReader f2 = new BinaryReader(File.OpenRead(file2)))
                    {
                        int d = 0;
                        byte[] buffer = new byte[1048576];//NOT UINT16
                        do
                        {
                            d = f2.Read(buffer, 0, buffer.Length);
                            if (d > 0)
                                f1.Write(buffer, 0, d);
                        }
                        while (d > 0);
                    }
                }
                File.Delete(file2);
            }
        }

        /// <summary>
        /// Returns the HTTP status carried by a WebException, or 0 when the failure has no HTTP
        /// response.
        /// </summary>
        private HttpStatusCode GetHttpStatusCode(Exception err)
        {
            if (err is WebException)
            {
                WebException we = (WebException)err;
                if (we.Response is HttpWebResponse)
                {
                    HttpWebResponse response = (HttpWebResponse)we.Response;
                    return response.StatusCode;
                }
            }
            return 0;
        }
        #region events
        /// <summary>
        /// e.BytesReceived counts only this request, so adding the earlier local size and
        /// subtracting the running total gives the increment. With 1000 bytes held, reports of 200
        /// and then 500 received give increments of 200 and then 300, and the total goes to 1200
        /// and then 1500.
        /// </summary>
        private void OnDownloadProgressFired(object sender, DownloadProgressChangedEventArgs e)
        {
            var args = new ResumableDownloadProgressEventArgs();

            args.TotalBytesToDownload = remoteFileSize;
            args.BytesDownloaded = bytesDownloadedBeforeResume + e.BytesReceived - totalBytesDownloaded;
            args.TotalBytesDownloaded = e.BytesReceived;
            args.DownloadId = downloadId;
            args.isCache = false;
            args.FileName = localFilePath;
            totalBytesDownloaded += args.BytesDownloaded;
            OnResumableDownloadProgress(args);
            

            
        }
        /// <summary>
        /// Runs once per transfer; unsubscribing first and clearing the busy flag let the caller
        /// start another download from its own handlers.
        /// </summary>
        private void OnDownloadCompleteFired(object sender, System.ComponentModel.AsyncCompletedEventArgs e)
        {
            DownloadFileCompleted -= new System.ComponentModel.AsyncCompletedEventHandler(OnDownloadCompleteFired);
            DownloadProgressChanged -= new DownloadProgressChangedEventHandler(OnDownloadProgressFired);
            
            descargando = false;

            if (e.Cancelled )
            {
                if (paused)
                {
                    if (resuming)
                    {
                        // Removing the 8 characters of ".idc.tmp" recovers the original file name,
                        // and the side file is appended to that file so the next start sees a
                        // larger partial file.
                        JoinFiles(this.fileToDownload.Substring(0, this.fileToDownload.Length - 8), fileToDownload);
                        resuming = false;
                    }

                }
                else
                {
                    // A cancel undoes this transfer: BytesDownloaded is the negated size of the
                    // file just written, and the running total returns to the size before the
                    // start. That file is then deleted, which is the side file when resuming or
                    // the destination otherwise.
                    var args = new ResumableDownloadProgressEventArgs();
                    args.TotalBytesToDownload = remoteFileSize;
                    args.BytesDownloaded = this.getLocalFileSize(fileToDownload) * -1;
                    args.TotalBytesDownloaded = bytesDownloadedBeforeResume;
                    args.DownloadId = downloadId;
                    args.FileName = localFilePath;
                    args.isCache = false;
                    totalBytesDownloaded = bytesDownloadedBeforeResume;
                    OnResumableDownloadProgress(args);
                    deleteFile(fileToDownload);
                }
            }
            else if (e.Error != null)
            {

                // Failures report 50 with the exception text and both paths, or 404 with the URL
                // when the server answered not-found.
                var args = new ResumableDownloadErrorEventArgs();
                HttpStatusCode statusCode = this.GetHttpStatusCode(e.Error);

                args.ErrorId = 50;

                args.Description = e.Error.ToString() + ". " + remoteFileUrl + "=>" + localFilePath;
                args.DownloadId = downloadId;
                args.FileName = localFilePath;
                if (statusCode == System.Net.HttpStatusCode.NotFound)
                {
                    args.ErrorId = 404;
                    args.Description = e.Error + " " + remoteFileUrl;
                }
                
                descargando = false;
                OnResumableDownloadError(args);
            }
            else 
            {

                // A finished resume appends the side file to the partial file, so the destination
                // holds the whole download before completion is raised.
                if (resuming)
                {
                    JoinFiles(this.fileToDownload.Substring(0, this.fileToDownload.Length - 8), fileToDownload);
                    resuming = false;
                }

                ResumableDownloadCompletedEventArgs args = new ResumableDownloadCompletedEventArgs();
                args.FileName = localFilePath;
                args.DownloadId = downloadId;
                OnResumableDownloadCompleted(args);
            }
        }
        #endregion        
    }
}
