/*
 * Queues files for download, splits files larger than a part limit into byte ranges, and runs the
 * queue on a fixed pool of worker slots, each a TipoDescarga wrapping a WebClientEx. Callers add
 * entries with addFile, set TotalBytesToDownload to the expected sum and call comenzarDescarga,
 * which checks the totals and fills free slots through asignarDescargador. Each worker completion
 * or error frees its slot by index and calls asignarDescargador again until it returns -4, meaning
 * nothing is pending and no slot is busy. Split files are then joined one at a time on background
 * threads through BigFileClass before ResumableDownloadCompleted is raised and the queue is
 * cleared. Slot assignment and start-up share descargaLock.
 */
using System;

using System.IO;
using System.Threading;
using System.Windows.Forms;

using System.Net;
using System.Net.Sockets;
using System.Collections.Generic;
using System.Linq;
using launcherUpdate;

namespace launcherUpdate.Downloader
{
    class DownloadClass
    {
        /// <summary>
        /// Only comenzarDescarga moves this from 0 to 1 and only filesDownloadCompleted moves it
        /// from 1 to 2; it returns to 0 after completion or joining, on a failed start check, or
        /// through cancelarDescarga from 1.
        /// </summary>
        private int state = 0;//0 - not running, 1 running, 2 files downloaded (joining big files)
        /// <summary>
        /// Bytes of files found already on disk that are counted in totalBytesDownloaded but not
        /// yet reported; sendMulipleDownloadEvent sends them as one isCache progress event and
        /// resets this to 0.
        /// </summary>
        private double multipleEventsBytesDownloaded = 0;
        /// <summary>
        /// Guards the accumulate-and-maybe-send step in sendMultipleEventsForExistingDownload.
        /// </summary>
        public object eventLock = new object();
        /// <summary>
        /// Minimum gap between batched cache progress events; live worker progress is forwarded
        /// without this limit.
        /// </summary>
        public int millisecsBetweenEvents = 200;

        /// <summary>
        /// Time of the last batched event; the constructors start it one gap in the past so the
        /// first batch is not held back.
        /// </summary>
        public DateTime LastEventDateTime;

        /// <summary>
        /// Queue of whole files and big-file parts; it is null after clearFilesList, which
        /// asignarDescargador treats like an empty queue.
        /// </summary>
        private List<FileToDownloadClass> filesToDownloadList;

        /// <summary>
        /// Worker slots; a slot's index is passed as the download id, so completion and error
        /// events come back carrying the index to free.
        /// </summary>
        private TipoDescarga[] downloaders;

        /// <summary>
        /// Slot count and the ServicePointManager connection limit; only the two-argument
        /// constructor changes it, and it does so before the array is sized.
        /// </summary>
        private int processesUsed = 3;
        private bool splitBigFiles = true;
        private string downloadDirectory = "c:\\temp\\Downloads\\";
        private double totalBytesToDownload = 0;
        private double totalBytesDownloaded = 0;
        /// <summary>
        /// Sum of FileSize over queued entries, built by addFileToFilesList; comenzarDescarga
        /// compares it with totalBytesToDownload.
        /// </summary>
        private double calculatedTotalBytesToDownload = 0;

        /// <summary>
        /// Serialises slot assignment, the state claim in comenzarDescarga, pausing and resuming.
        /// </summary>
        private object descargaLock = new object();

        /// <summary>
        /// Bytes of whole big-file parts already on disk that addBigFile skipped; subtracted from
        /// totalBytesToDownload once, at the next start.
        /// </summary>
        private double bytesCorrectedFromBigFile = 0;

        // Maximum part size for big files. Must be multiple of 1048576
        private double bigFilePartMaximumLength = 1048576 * 500;

        /// <summary>
        /// Number of joins expected, numParts minus one per big file, reported as the total in join
        /// progress events.
        /// </summary>
        private int filesToJoin = 0;
        private int filesJoined = 0;
        /// <summary>
        /// Last id issued by getFileId; ids start at 1.
        /// </summary>
        private int fileIdCounter = 0;
        private int numDownloadedFiles = 0;

    public int GameId { get; set; }
    public int DownloadType { get; set; }

        /// <summary>
        /// Empties every slot without disposing or unsubscribing whatever was there.
        /// </summary>
        private void inicializarDescargadores()
    {
      for (var i = 0; i < downloaders.Count(); i++)
      {
        downloaders[i] = null;
      }
    }

    /// <summary>
    /// Inicializamos un descargador
    /// </summary>
    private void inicializarDescargador(int i)
    {
      // Each started download gets a fresh worker, since a TipoDescarga releases its WebClientEx
      // once its download completes or fails.
      if (i >= 0 && i < downloaders.Count())
      {
        downloaders[i] = new TipoDescarga();
        downloaders[i].ResumableDownloadCompleted += new EventHandler<ResumableDownloadCompletedEventArgs>(downloader_OnDownloadComplete);
        downloaders[i].ResumableDownloadProgress += new EventHandler<ResumableDownloadProgressEventArgs>(downloader_OnBytesReceived);
        downloaders[i].ResumableDownloadError += new EventHandler<ResumableDownloadErrorEventArgs>(downloader_OnDownloadError);
      }
    }

        /// <summary>
        /// Disposes and empties every slot that holds a worker, leaving its handlers attached.
        /// </summary>
        public void Dispose()
        {
            for (var i = 0; i < downloaders.Count(); i++)
            {
                if (downloaders[i] != null)
                {
                    downloaders[i].Dispose();
                    downloaders[i] = null;
                }
            }
        }

        /// <summary>
        /// Liberamos un descargador y lo ponemos a null
        /// </summary>
        private void liberarDescargador(int i)
    {
      // Unsubscribing with new delegates works because delegate equality compares target and
      // method. Disposing a worker whose WebClientEx is already released does nothing, so freeing
      // a slot after its download finished only clears the slot.
      if (downloaders[i] != null && i >= 0 && i < downloaders.Count())
      {
        downloaders[i].ResumableDownloadCompleted -= new EventHandler<ResumableDownloadCompletedEventArgs>(downloader_OnDownloadComplete);
        downloaders[i].ResumableDownloadProgress -= new EventHandler<ResumableDownloadProgressEventArgs>(downloader_OnBytesReceived);
        downloaders[i].ResumableDownloadError -= new EventHandler<ResumableDownloadErrorEventArgs>(downloader_OnDownloadError);
        downloaders[i].Dispose();
        downloaders[i] = null;
      }
    }

    private void liberarDescargadores()
    {
      for (var i = 0; i < downloaders.Count(); i++)
      {
        liberarDescargador(i);
      }
    }

    /// <summary>
    /// Sizes the slot array from processesUsed and replaces the queue with a new empty list, so it
    /// must run after processesUsed is final.
    /// </summary>
    private void initializeDownload()
    {
      ServicePointManager.DefaultConnectionLimit = processesUsed;
      filesToDownloadList = new List<FileToDownloadClass>();
      downloaders = new TipoDescarga[processesUsed];
      inicializarDescargadores();
    }

    /// <summary>
    /// Uses the default three slots. A part length is accepted only above 10485760 bytes; anything
    /// else, such as 5242880, keeps the default 524288000.
    /// </summary>
    public DownloadClass(double BigFilePartMaximumLengthParam)
    {
      initializeDownload();
      LastEventDateTime = DateTime.Now.AddMilliseconds(-1 * millisecsBetweenEvents);
      fileIdCounter = 0;
      if (BigFilePartMaximumLengthParam > 1048576*10)
      {
        bigFilePartMaximumLength = BigFilePartMaximumLengthParam;
      }
    }

    /// <summary>
    /// Sets processesUsed before initializeDownload so the slot array and the connection limit use
    /// the requested count.
    /// </summary>
    public DownloadClass(int ProcessesUsedParam, double BigFilePartMaximumLengthParam)
    {
      LastEventDateTime = DateTime.Now.AddMilliseconds(-1 * millisecsBetweenEvents);
      processesUsed = ProcessesUsedParam;
      fileIdCounter = 0;
      if (BigFilePartMaximumLengthParam > 1048576*10)
      {
        bigFilePartMaximumLength = BigFilePartMaximumLengthParam;
      }                         
      initializeDownload();
    }

    /// <summary>
    /// Local paths are appended to this directly after their leading backslash is removed, so
    /// without a trailing backslash the directory and file names run together.
    /// </summary>
    public string DownloadDirectory
    {
      get
      {
        return downloadDirectory;
      }
      set
      {
        downloadDirectory = value;
      }
    }

    /// <summary>
    /// When false, addFile queues every file whole, whatever its size.
    /// </summary>
    public bool SplitBigFiles
    {
      get
      {
        return splitBigFiles;
      }
      set
      {
        splitBigFiles = value;
      }
    }

    /// <summary>
    /// The caller sets this to the full expected byte count before comenzarDescarga; it must equal
    /// the sum of added sizes plus any bytes addBigFile found on disk, or the start fails with
    /// error 701.
    /// </summary>
    public double TotalBytesToDownload
    {
      get
      {
        return totalBytesToDownload;
      }
      set
      {
        totalBytesToDownload = value;
      }
    }

    /// <summary>
    /// Reset to 0 at each start and raised by worker progress increments and by the sizes of files
    /// found already downloaded.
    /// </summary>
    public double TotalBytesDownloaded
    {
      get
      {
                return totalBytesDownloaded;
      }
    }

        /// <summary>
        /// Asignamos un descargador
        /// </summary>
        public int asignarDescargador()
    {
      // Hands the first pending entry to the first empty slot. Returns 1 if a download is now
      // running, 0 if the entry finished at once (already on disk or failed), -1 if no slot was
      // free or the start returned 0, -3 if nothing is pending but a slot is busy, and -4 if
      // nothing is pending and every slot is empty. Callers loop while the result is 0 or more.
      int errorNumber = 0;
      string errorDescription = "";
      int returnVal = -1;
      lock (descargaLock)
      {
        FileToDownloadClass fichero = null;

        // The queue is null after a finished run; report -3 while any worker is still attached so
        // the caller waits for its event, otherwise flush batched progress and report -4.
        if (filesToDownloadList == null)
        {
          for (var i = 0; i < downloaders.Count(); i++)
          {
            if (downloaders[i] != null)
              return -3;
          }
          sendMulipleDownloadEvent();
          return -4;
        }

        // Lazy query: it is re-evaluated on each Count, First or Last, so an entry set to State 1
        // below drops out of it at once.
        IEnumerable<FileToDownloadClass> ficheros = filesToDownloadList.Where(ficheroAux => ficheroAux.State == 0);

        if (ficheros.Count() == 0)
        {
          for (var i = 0; i < downloaders.Count(); i++)
          {
            if (downloaders[i] != null)
              return -3;
          }
          sendMulipleDownloadEvent();
          return -4;
        }

        for (var i = 0; i < downloaders.Count(); i++)
        {
          // returnVal below 0 means no entry has been placed in this call yet, so only the first
          // usable empty slot takes one.
          if ((returnVal < 0)&&(downloaders[i] == null))
          {
            inicializarDescargador(i);
            // With more than 2000 pending entries, slot 0 takes from the front of the pending list
            // and every other slot from the back.
            if (ficheros.Count() > 2000)
            {
              if (i==0)
                fichero = ficheros.First();
              else
                fichero = ficheros.Last();
            }
            else
              fichero = ficheros.First();
                        

            fichero.State = 1;

            returnVal = 0;
            // Example: /data/a.pak becomes \data\a.pak, then data\a.pak when the directory ends in
            // a backslash, giving c:\temp\Downloads\data\a.pak with the default directory.
            string nuevoFichero = fichero.LocalFile.Replace("/", "\\");
            if ((nuevoFichero.Substring(0, 1) == "\\") && (DownloadDirectory.Substring(downloadDirectory.Length - 1, 1) == "\\"))
              nuevoFichero = nuevoFichero.Substring(1);

            int descargaFinalizada;
            double localFileSize = 0;

            // -1 marks a whole-file entry; big-file parts carry a byte range and go through
            // descargarEx.
            if (fichero.FirstByteToDownload == -1)
            {
              descargaFinalizada = downloaders[i].descargar(fichero.Url, DownloadDirectory + nuevoFichero, fichero.FileSize, i, fichero.Resume, ref localFileSize, ref errorNumber, ref errorDescription);
            }
            else
            {
              descargaFinalizada = downloaders[i].descargarEx(fichero.Url, DownloadDirectory + nuevoFichero, fichero.FileSize, i, fichero.FirstByteToDownload, fichero.LastByteToDownload, fichero.Resume, ref localFileSize, ref errorNumber, ref errorDescription);
            }


            // Result 0: the worker did not start, so the slot is freed, the entry returns to
            // pending and returnVal goes back to -1, letting the next empty slot in this loop try
            // the same entry.
            if (descargaFinalizada == 0) //state 0
            {
              liberarDescargador(i);
              fichero.State = 0;
              returnVal = -1;
            }
            // state 1
            else if (descargaFinalizada == 1)  //INICIADO
            {
              returnVal = 1;
            }
            else if (descargaFinalizada == 2)  //Local file already downloaded
            {
              // Result 2: the file is already complete on disk and no worker event will follow, so
              // the slot is freed here and the size is counted through the batched cache event;
              // returnVal stays 0 so the caller asks again.
              liberarDescargador(i);
              numDownloadedFiles++;
              sendMultipleEventsForExistingDownload(localFileSize);
            }
            else if (descargaFinalizada == 3) // Resume - File partially downloaded
            {
              // Result 3: a partial file is being resumed; the bytes already on disk are counted
              // now and the worker keeps running.
              sendMultipleEventsForExistingDownload(localFileSize);
              returnVal = 1;
            } else if (descargaFinalizada == 9) {
              // Result 9: the start failed, including exceptions turned into codes 493 and 497 by
              // TipoDescarga; the entry counts as done, the error is raised, and returnVal stays 0
              // so assignment continues.
              liberarDescargador(i);
              numDownloadedFiles++;
              DownloadErrorEventArgs eventArg = new DownloadErrorEventArgs();
              eventArg.ErrorId = errorNumber;
              eventArg.Description = errorDescription;
              OnResumableDownloadError(eventArg);
            }
          }
        }



      }
      return returnVal;
    }

    /// <summary>
    /// Send progress Event if needed
    /// </summary>
    private void sendMulipleDownloadEvent()
    {
      // Flushes only when batched bytes are waiting; the event is marked isCache and the throttle
      // clock restarts.
      if (multipleEventsBytesDownloaded != 0)
      {

        DownloadProgressEventArgs eventArg = new DownloadProgressEventArgs();
        eventArg.BytesDownloaded = multipleEventsBytesDownloaded;
        eventArg.TotalBytesDownloaded = totalBytesDownloaded;
        eventArg.TotalBytesToDownload = TotalBytesToDownload;
        eventArg.isCache = true;
        multipleEventsBytesDownloaded = 0;
        OnResumableDownloadProgress(eventArg);
        LastEventDateTime = DateTime.Now;
      }
    }

    /// <summary>
    /// Send done file message progress
    /// </summary>
    /// <param name="localFileSize">file local size</param>
    private void sendMultipleEventsForExistingDownload(double localFileSize)
    {
      //Calculate sending condition
      bool sendEvent = false;
      lock (eventLock)
      {
        // The size is counted at once so totals stay correct even when the event is held back;
        // held bytes go out with a later call here or with sendMulipleDownloadEvent.
        totalBytesDownloaded += localFileSize;
        multipleEventsBytesDownloaded += localFileSize;

        // Example: with the default 200 ms gap, a call 150 ms after the last event only
        // accumulates, while one at 250 ms sends.
        if (LastEventDateTime.AddMilliseconds(this.millisecsBetweenEvents) < DateTime.Now)
          sendEvent = true;

        //Send event if condition is true
        if (sendEvent)
        {
          sendMulipleDownloadEvent();
          // Processes pending Windows Forms messages so the UI can react to the event while
          // assignment is still looping.
          Application.DoEvents();
        }
      }
    }

    private int comprobarFicheros(ref string nombreFichero)
    {

      IEnumerable<string> query;
      // Groups entries by LocalFile and returns 1 with the first repeated name in nombreFichero,
      // else 0; names compare exactly, so data\a.pak and DATA\a.pak count as different.
      query = from item in filesToDownloadList
              group item by item.LocalFile into g
              where g.Count() > 1
              select g.Key
              ;

      if (query.Count() > 0)
      {
        nombreFichero = query.ElementAt(0);
        return 1;
      }
      return 0;
    }

    /// <summary>
    /// Same check done by comparing every pair of entries, which grows with the square of the queue
    /// length; comenzarDescarga uses comprobarFicheros.
    /// </summary>
    public int comprobarFicherosOld(ref string nombreFichero)
    {
      //Comprobamos que no hay nombres repetidos en local
      for (int i = 0; i < filesToDownloadList.Count; i++)
      {
        for (int j = 0; j < filesToDownloadList.Count; j++)
        {
          if ((j != i) && (filesToDownloadList[i].LocalFile == filesToDownloadList[j].LocalFile))
          {
            nombreFichero = filesToDownloadList[i].LocalFile;
            return 1;
          }
        }
      }
      return 0;
    }

    public void comenzarDescarga()
    {
      // Start sequence: claim the busy state, subtract skipped big-file bytes, check totals, reset
      // entries and slots, reject repeated names, then fill slots until asignarDescargador returns
      // a negative value.
      bool continuar = true;
      DownloadErrorEventArgs err = null; 
      int returnVal = 0;
      lock (descargaLock)
      {
        // One run at a time: a call while state is 1 or 2 raises error 712 outside the lock and
        // returns.
        if (state == 0)
        {
          state = 1;
        } else
        {
          err = new DownloadErrorEventArgs();
          err.ErrorId = 712;
          err.Description = "The downloader is busy. Wait until current download is ready";
          continuar = false;
        }
      }

      if (!continuar)
      {
        OnResumableDownloadError(err);//State error
        return;
      }

      // Example: a 1258291200-byte file with 524288000-byte parts and 734003200 bytes on disk
      // skips part 1, adding 524288000 to bytesCorrectedFromBigFile; subtracting it makes the
      // caller's total match calculatedTotalBytesToDownload, which holds only the two queued
      // parts.
      totalBytesToDownload -= bytesCorrectedFromBigFile;
      bytesCorrectedFromBigFile = 0;

      if (filesToDownloadList.Count > 0)
      {
        // Exact comparison of doubles; on mismatch state returns to 0 before the error, so
        // comenzarDescarga can be called again.
        if (totalBytesToDownload != calculatedTotalBytesToDownload)
        {
          //return 'Error'
          DownloadErrorEventArgs er = new DownloadErrorEventArgs();
          er.ErrorId = 701;
          er.Description = "Total amount of files bytes (" + calculatedTotalBytesToDownload.ToString() + ") doesn't match full size (" + totalBytesToDownload + ")";
          state = 0;
          OnResumableDownloadError(er);
          return;
        }

        lock (descargaLock)
        {
          // Every entry, including ones left at 2 by a pause or cancel, becomes pending again.
          for (int i = 0; i < filesToDownloadList.Count; i++)
          {
            filesToDownloadList[i].State = 0;
          }
          inicializarDescargadores();
        }

        //Comprobamos si hay ficheros repetidos
        string nombreFichero = "";
        int comprobacionNombres = comprobarFicheros(ref nombreFichero);
        if (comprobacionNombres != 0)
        {
          //return 'Error'
          DownloadErrorEventArgs er = new DownloadErrorEventArgs();
          er.ErrorId = 101;
          er.Description = "File " + nombreFichero + " is repeated";
          state = 0;
          OnResumableDownloadError(er);//State error
          return;
        }

                // Reset only after the checks pass, so a rejected start keeps the previous count.
                totalBytesDownloaded = 0;

        returnVal = asignarDescargador();

        while (returnVal >= 0)
        {
          returnVal = asignarDescargador();
        }

        // Sends any disk-found bytes still held back by the throttle.
        sendMulipleDownloadEvent();
        // -3 leaves the run going; the last worker event will reach -4 and finish it.
        if (returnVal == -4)
        {
          filesDownloadCompleted();
        }
      }
    }

    public void pausarDescarga()
    {
      // Marks every entry as 2 so asignarDescargador sees nothing pending, then pauses and frees
      // each busy slot; continuarDescarga later starts fresh workers.
      lock (descargaLock)
      {
        if (filesToDownloadList != null)
        {
          for (var j = 0; j < filesToDownloadList.Count; j++)
          {
            filesToDownloadList[j].State = 2;
          }
        }
        for (var i = 0; i < processesUsed; i++)
        {
          if (downloaders[i] != null)
          {
            downloaders[i].Pausar();
            liberarDescargador(i);
          }
        }
      }
    }

    private string getLocalIP()
    {
      // Returns the first IPv4 address of this host, or an empty string when there is none.
      IPHostEntry host;
      host = Dns.GetHostEntry(Dns.GetHostName());
      foreach (IPAddress ip in host.AddressList)
      {
        if (ip.AddressFamily == AddressFamily.InterNetwork)
        {
          return ip.ToString();
        }
      }
      return "";
    }

    public void continuarDescarga()
    {
      // Sets every entry back to pending, including finished ones, and refills slots while holding
      // descargaLock; asignarDescargador takes the same lock again, which a Monitor allows on the
      // same thread.
      int returnVal = 0;
      lock (descargaLock)
      {
        for (var i = 0; i < filesToDownloadList.Count; i++)
        {
          filesToDownloadList[i].State = 0;
        }

        returnVal = asignarDescargador();

        while (returnVal >= 0)
        {
          returnVal = asignarDescargador();
        }

        sendMulipleDownloadEvent();
        if (returnVal == -4)
        {
          filesDownloadCompleted();
        }
      }
    }

    public void cancelarDescarga()
    {
      // Runs without descargaLock. Each busy worker is told to cancel and its slot is freed at
      // once; state goes back to 0 only from 1, so state 2 and any join threads are left as they
      // are.
      if (filesToDownloadList != null)
      {
        for (var j = 0; j < filesToDownloadList.Count; j++)
        {
          filesToDownloadList[j].State = 2;
        }
      }
      for (var i = 0; i < processesUsed; i++)
      {
        if (downloaders[i] != null)
        {
          downloaders[i].Cancelar();
          liberarDescargador(i);
        }
      }
      if (state == 1)
      {
        state = 0;
      }
    }




    /// <summary>
    /// Progress events carry a per-event byte increment plus running totals; Completed follows all
    /// downloads and any joins.
    /// </summary>
    public event EventHandler<DownloadProgressEventArgs> ResumableDownloadProgress;
    public event EventHandler<DownloadErrorEventArgs> ResumableDownloadError;
    public event EventHandler ResumableDownloadCompleted;
    public event EventHandler ResumableDownloadJoiningBigFilesStarted;
    public event EventHandler ResumableDownloadJoiningBigFilesCompleted;
    public event EventHandler<BigFilePartialJoinEventArgs> ResumableDownloadJoiningBigFilesProgress;

    protected virtual void OnResumableDownloadCompleted()
    {
      // Each raiser copies the delegate to a local first, so a handler removed on another thread
      // between the null check and the call cannot lead to invoking null.
      EventHandler handler = ResumableDownloadCompleted;
      if (handler != null)
      {
        handler(this, EventArgs.Empty);
      }

    }

    protected virtual void OnResumableDownloadError(DownloadErrorEventArgs e)
    {
      EventHandler<DownloadErrorEventArgs> handler = ResumableDownloadError;
      if (handler != null)
      {
        handler(this, e);
      }
    }

    protected virtual void OnResumableDownloadJoiningBigFilesCompleted()
    {
      EventHandler handler = ResumableDownloadJoiningBigFilesCompleted;
      if (handler != null)
      {
        handler(this, EventArgs.Empty);
      }
    }

    protected virtual void OnResumableDownloadJoiningBigFilesProgress(BigFilePartialJoinEventArgs e)
    {
      EventHandler<BigFilePartialJoinEventArgs> handler = ResumableDownloadJoiningBigFilesProgress;
      if (handler != null)
      {
        handler(this, e);
      }
    }

    protected virtual void OnResumableDownloadJoiningBigFilesStarted()
    {
      EventHandler handler = ResumableDownloadJoiningBigFilesStarted;
      if (handler != null)
      {
        handler(this, EventArgs.Empty);
      }
    }

    protected virtual void OnResumableDownloadProgress(DownloadProgressEventArgs e)
    {
      EventHandler<DownloadProgressEventArgs> handler = ResumableDownloadProgress;
      if (handler != null)
      {
        handler(this, e);
      }
    }

    /// <summary>
    /// One queue entry: a whole file or one byte range of a big file. State 0 means pending, 1
    /// handed to a worker and 2 paused or cancelled.
    /// </summary>
    private class FileToDownloadClass
    {
      int state;
      string url;
      string localFile;
      double fileSize;
      int fileId;
      /// <summary>
      /// 1 for whole files and for a big file's first part, which is written under the file's own
      /// name; later parts use .idc.N names.
      /// </summary>
      int partId;
      bool resume;

      /// <summary>
      /// -1 in both marks a whole-file entry; otherwise the range goes to descargarEx.
      /// </summary>
      double firstByteToDownload;
      double lastByteToDownload;

      long size;

      public int FileId
      {
        get { return fileId; }
        set { fileId = value; }
      }

      public int PartId
      {
        get { return partId; }
        set { partId = value; }
      }

      public bool Resume
      {
        get { return resume; }
        set { resume = value; }
      }

      public double FirstByteToDownload
      {
        get { return firstByteToDownload; }
        set { firstByteToDownload = value; }
      }

      public double LastByteToDownload
      {
        get { return lastByteToDownload; }
        set { lastByteToDownload = value; }
      }

      public int State
      {
        get
        {
          return this.state;
        }
        set
        {
          this.state = value;
        }
      }

      public double FileSize
      {
        get
        {
          return fileSize;
        }
        set
        {
          fileSize = value;
        }
      }

      public string Url
      {
        get
        {
          return url;
        }

        set
        {
          url = value;
        }
      }

      public string LocalFile
      {
        get
        {
          return localFile;
        }

        set
        {
          localFile = value;
        }
      }

      public long Size
      {
        get
        {
          return size;
        }

        set
        {
          size = value;
        }
      }
    }

    /// <summary>
    /// Starts the first pending join directly, outside the normal completion flow.
    /// </summary>
    public void testJoinFilesOfFirstPendingBigFile()
    {
      joinFilesOfFirstPendingBigFile();
    }

    // Returns 'true' if it joins a file
    private bool joinFilesOfFirstPendingBigFile()
    {
      // Picks the first BigFileClass with State 0, wires its events and runs JoinAllFileParts on a
      // new thread, returning false when none is pending. A joined file must leave State 0, or the
      // next call would pick it again.
      IEnumerable<BigFileClass> queueBigFiles;
      BigFileClass bigFile;
      queueBigFiles = from bigFileTmp in bigFilesList
                      where bigFileTmp.State == 0
                      select bigFileTmp;

      if (queueBigFiles.Count() == 0)
        return false;

      bigFile = queueBigFiles.First();
      bigFile.FileJoinerProgress += new EventHandler<PartialJoinEventArgs>(bigFile_OnPartialJoin);
      bigFile.FileJoinerCompleted += new EventHandler<JoinCompletedEventArgs>(bigFile_OnJoinCompleted);
      bigFile.FileJoinerError += new EventHandler<JoinErrorEventArgs>(bigFile_OnJoinError);
      bigFile.FileJoinerThread = new Thread(bigFile.JoinAllFileParts);
      bigFile.FileJoinerThread.Start();

      return true;
    }

    /// <summary>
    /// Unwires the finished file, found by FileId, then starts the next pending join; when none is
    /// left it clears both lists, returns state to 0 and raises the joining-completed and then the
    /// completed event.
    /// </summary>
    private void bigFile_OnJoinCompleted(object sender, JoinCompletedEventArgs e)
    {
      IEnumerable<BigFileClass> queueBigFiles;
      BigFileClass bigFile;

      queueBigFiles = from bigFileTmp in bigFilesList
                      where bigFileTmp.FileId == e.FileId
                      select bigFileTmp;
      if (queueBigFiles.Count() > 0)
      {
        bigFile = queueBigFiles.First();
        bigFile.FileJoinerProgress -= new EventHandler<PartialJoinEventArgs>(bigFile_OnPartialJoin);
        bigFile.FileJoinerCompleted -= new EventHandler<JoinCompletedEventArgs>(bigFile_OnJoinCompleted);
        bigFile.FileJoinerError -= new EventHandler<JoinErrorEventArgs>(bigFile_OnJoinError);
      }
      
      if (!joinFilesOfFirstPendingBigFile())
      {
        //BigFileJoining completed
        // Deleting List
        clearBigFilesList();

        OnResumableDownloadJoiningBigFilesCompleted();

        // Deleting List
        state = 0;
        clearFilesList();
        OnResumableDownloadCompleted();
      }
    }

    /// <summary>
    /// Unwires the failed file, forwards its error and moves on to the next pending join, so the
    /// run still ends with ResumableDownloadCompleted after the last file.
    /// </summary>
    private void bigFile_OnJoinError(object sender, JoinErrorEventArgs e)
    {
      IEnumerable<BigFileClass> queueBigFiles;
      BigFileClass bigFile;

      queueBigFiles = from bigFileTmp in bigFilesList
                      where bigFileTmp.FileId == e.FileId
                      select bigFileTmp;
      if (queueBigFiles.Count() > 0)
      {
        bigFile = queueBigFiles.First();
        bigFile.FileJoinerProgress -= new EventHandler<PartialJoinEventArgs>(bigFile_OnPartialJoin);
        bigFile.FileJoinerCompleted -= new EventHandler<JoinCompletedEventArgs>(bigFile_OnJoinCompleted);
        bigFile.FileJoinerError -= new EventHandler<JoinErrorEventArgs>(bigFile_OnJoinError);
        bigFile.FileJoinerThread = null;
      }


      DownloadErrorEventArgs eventArg = new DownloadErrorEventArgs();
      eventArg.ErrorId = e.ErrorId;
      eventArg.Description = e.Description;
      OnResumableDownloadError(eventArg);

      if (!joinFilesOfFirstPendingBigFile())
      {
        //BigFileJoining completed
        // Deleting List
        clearBigFilesList();

        OnResumableDownloadJoiningBigFilesCompleted();

        // Deleting List
        state = 0;
        clearFilesList();
        OnResumableDownloadCompleted();
      }
    }

    private delegate void SafeOnBigFileJoinCompleted();
    private delegate void SafeOnBigFilePartialJoin();

    /// <summary>
    /// Reports the joiner's own count against filesToJoin, the total over every big file added.
    /// </summary>
    private void bigFile_OnPartialJoin(object sender, PartialJoinEventArgs e)
    {
      filesJoined = e.FilesJoined;
      BigFilePartialJoinEventArgs eventArgs = new BigFilePartialJoinEventArgs();
      eventArgs.FilesJoined = filesJoined;
      eventArgs.TotalFiles = filesToJoin;

      OnResumableDownloadJoiningBigFilesProgress(eventArgs);
    }

    /// <summary>
    /// Appends file2 to the end of file1 in 1 MiB blocks and then deletes file2; does nothing
    /// unless both files exist.
    /// </summary>
    private void JoinFiles(string file1, string file2)
    {
      if ((File.Exists(file1)) && (File.Exists(file2)))
      {
        // If empty
        if (file2.Length == 0)
          return;

        System.IO.BinaryWriter writer = new System.IO.BinaryWriter(System.IO.File.OpenWrite(file1));
        writer.Seek(0, System.IO.SeekOrigin.End);
        System.IO.BinaryReader reader = new System.IO.BinaryReader(System.IO.File.OpenRead(file2));
        int count;
        byte[] bytes = new byte[1048576];
        count = 1;
        while (count > 0)
        {
          count = reader.Read(bytes, 0, bytes.Length);
          if (count > 0)
          {
            writer.Write(bytes, 0, count);
          }
        }

        reader.Close();
        writer.Close();
        File.Delete(file2);
      }
    }

    private void filesDownloadCompleted()
    {
      // Called when asignarDescargador returns -4. The state check lets only the first call act,
      // since several worker events can each reach -4.
      bool lanzadoJoiner = false;
      if (state != 1)
        return;
      state = 2;
      // With big files the run stays in state 2 until the join handlers finish it; otherwise it
      // ends here.
      if ((bigFilesList != null) && (bigFilesList.Count > 0))
      {
        OnResumableDownloadJoiningBigFilesStarted();
        if (joinFilesOfFirstPendingBigFile())
          lanzadoJoiner = true;
        else
        {
          OnResumableDownloadJoiningBigFilesCompleted();
          clearBigFilesList();
        }
      }

      if (!lanzadoJoiner)
      {
        state = 0;
        clearFilesList();
        OnResumableDownloadCompleted();
      }
    }

    private void downloader_OnDownloadComplete(object sender, ResumableDownloadCompletedEventArgs e)
    {
      int idDescarga;
      int returnVal = 0;
            
      // e.DownloadId is the slot index passed to descargar, so the matching slot is freed before
      // the queue is refilled.
      idDescarga = e.DownloadId;
      liberarDescargador(idDescarga);
      numDownloadedFiles++;
      // Processes pending window messages before the next assignment round.
      Application.DoEvents();

      returnVal = asignarDescargador();

      while (returnVal >= 0)
      {
        returnVal = asignarDescargador();
      }

      sendMulipleDownloadEvent();
      if (returnVal == -4)
      {
        filesDownloadCompleted();
      }
    }

    private void downloader_OnDownloadError(object sender, ResumableDownloadErrorEventArgs e)
    {

      int idDescarga;
      // Frees the failed slot and raises the error; the entry stays at State 1, so it is not
      // retried in this run, and the remaining entries carry on.
      idDescarga = e.DownloadId;

      liberarDescargador(idDescarga);

      DownloadErrorEventArgs eventArg = new DownloadErrorEventArgs();
      eventArg.ErrorId = e.ErrorId;
      eventArg.Description = e.Description;
      OnResumableDownloadError(eventArg);

      int returnVal = asignarDescargador();
      while (returnVal >= 0)
      {
        returnVal = asignarDescargador();
      }

      sendMulipleDownloadEvent();
      if (returnVal == -4)
      {
        filesDownloadCompleted();
      }
    }

    private void downloader_OnBytesReceived(object sender, ResumableDownloadProgressEventArgs e)
    {
      // BytesDownloaded is added to the running total, so workers must report per-event
      // increments; the event is forwarded at once, without throttling.
      double bytesIn = e.BytesDownloaded;
      totalBytesDownloaded += bytesIn;

      DownloadProgressEventArgs eventArg = new DownloadProgressEventArgs();
      eventArg.BytesDownloaded = e.BytesDownloaded;
      eventArg.TotalBytesDownloaded = totalBytesDownloaded;
      eventArg.TotalBytesToDownload = TotalBytesToDownload;
      eventArg.isCache = e.isCache;
      OnResumableDownloadProgress(eventArg);
    }

    private void addFileToFilesList(string url, string localFile, double fileSize, int fileId, int partId, double firstByteToDownload, double lastByteToDownload, bool resume)
    {

      // The list is created on demand because clearFilesList leaves it null; each entry's size is
      // added to calculatedTotalBytesToDownload.
      FileToDownloadClass fichero = new FileToDownloadClass();
      fichero.FileId = fileId;
      fichero.PartId = partId;
      fichero.State = 0;
      fichero.Url = url;
      fichero.FileSize = fileSize;
      fichero.LocalFile = localFile;
      fichero.FirstByteToDownload = firstByteToDownload;
      fichero.LastByteToDownload = lastByteToDownload;
      fichero.Resume = resume;

      if (filesToDownloadList == null)
      {
        filesToDownloadList = new List<FileToDownloadClass>();
      }
      filesToDownloadList.Add(fichero);
      calculatedTotalBytesToDownload += fichero.FileSize;
    }

    public void clearFilesList()
    {
      // Drops the queue and its byte sum; the next addFile starts a new list.
      if (filesToDownloadList != null)
      {
        filesToDownloadList.Clear();
        filesToDownloadList = null;
      }
      calculatedTotalBytesToDownload = 0;
    }

    public void clearBigFilesList()
    {
      bigFilesList.Clear();
      bigFilesList = null;
    }

    private List<BigFileClass> bigFilesList;

    public int getFileId()
    {
      // Each call issues the next id, starting at 1; whole files and big files share the sequence.
      fileIdCounter++;
      return fileIdCounter;
    }

    public void addBigFile(string url, string localFile, double fileSize, bool resume)
    {
      // Example: 1258291200 bytes over 524288000-byte parts gives ceil(2.4) = 3 parts and adds 2
      // to filesToJoin.
      int numParts = Decimal.ToInt32(Math.Ceiling((decimal)(fileSize / bigFilePartMaximumLength)));
      filesToJoin += numParts - 1;
      int bigFileId = getFileId();
      int i, start;
      double realFileStart, realFileEnd, realFileSize;
      string realLocalFile;
      double localFileSize = 0;
      int newStart = 0;

      BigFileClass bigFileItem = new BigFileClass(bigFilePartMaximumLength);
      string nuevofichero = localFile.Replace("/", "\\");
      if ((nuevofichero.Substring(0, 1) == "\\") && (DownloadDirectory.Substring(downloadDirectory.Length - 1, 1) == "\\"))
        nuevofichero = nuevofichero.Substring(1);
      bigFileItem.LocalFile = DownloadDirectory + nuevofichero;

      if (File.Exists(bigFileItem.LocalFile)) {
        localFileSize = getLocalFileSize(bigFileItem.LocalFile);
        // Counts only whole parts already present: 734003200 bytes on disk leaves a remainder of
        // 209715200 and gives newStart 1, so part 1 is skipped and part 2 is queued again from its
        // start offset.
        newStart = (int)((localFileSize - (localFileSize % this.bigFilePartMaximumLength)) / this.bigFilePartMaximumLength);
      }

      bigFileItem.Parts = numParts;
      bigFileItem.FileId = bigFileId;
      if (bigFilesList == null) {
        bigFilesList = new List<BigFileClass>();
      }
      bigFilesList.Add(bigFileItem);

      if (newStart > 0) {
        bytesCorrectedFromBigFile += localFileSize - (localFileSize % this.bigFilePartMaximumLength);
      }

      // Part i covers bytes (i-1)*max to i*max-1, and the last part ends at fileSize with the
      // remainder; in the example part 2 spans 524288000 to 1048575999 and part 3 starts at
      // 1048576000 with 209715200 bytes.
      for (i = 1 + newStart; i <= numParts; i++)
      {

        if (i == 1)
        {
          realLocalFile = localFile;
        }
        else
        {
          // Later parts are stored next to the target as name.idc.2, name.idc.3 and so on.
          realLocalFile = localFile + ".idc." + i.ToString();
        }

        start = i - 1;
        realFileStart = start * this.bigFilePartMaximumLength;



        if (i == numParts)
        {
          realFileEnd = fileSize;
          realFileSize = fileSize - realFileStart;
        }
        else
        {
          realFileEnd = i * this.bigFilePartMaximumLength - 1;
          realFileSize = bigFilePartMaximumLength;
        }   

        addFileToFilesList(url, realLocalFile, realFileSize, bigFileId, i, realFileStart, realFileEnd, resume);
      }
    }

    private double getLocalFileSize(string filePath)
    {
      // Returns -1 when the length cannot be read, such as for a missing file, so it never matches
      // a real size.
      double fileSize = -1;
      try
      {
        FileInfo info = new FileInfo(filePath);
        fileSize = info.Length;
      }
      catch (Exception)
      {
        //File not found
      }

      return fileSize;
    }

    private bool bigFileIsFullyDownloaded(string localFile, double fileSize)
    {
      // localFile must already be relative, with no leading backslash, as addFile leaves it.
      if (getLocalFileSize(DownloadDirectory + localFile) == fileSize)
        return true;
      else
        return false;
    }

    public void addFile(string url, string localFile, double fileSize, bool resume)
    {
            // Normalises to backslashes and strips one leading backslash, then queues the file
            // whole or as parts.
            localFile = localFile.Replace("/", "\\");
      if (localFile.Substring(0, 1) == "\\")
      {
        localFile = localFile.Substring(1);
      }

      if ((fileSize > bigFilePartMaximumLength) && (this.splitBigFiles))
      {
        // A resumable big file already at full size on disk is queued whole, so it is neither
        // split nor joined.
        if ((resume)&&(bigFileIsFullyDownloaded(localFile, fileSize)))
        {
          int fileId = getFileId();
          //No seccionamos ni descargamos el fichero, ya está completo
          addFileToFilesList(url, localFile, fileSize, fileId, 1, -1, -1, resume);
        }
        else
        {
                    addBigFile(url, localFile, fileSize, resume);
        }
      }
      else
      {
        int fileId = getFileId();
        addFileToFilesList(url, localFile, fileSize, fileId, 1, -1, -1, resume);
      }


    }

    /// <summary>
    /// Worker for one slot: holds one WebClientEx, forwards its three events and tracks whether it
    /// is free, downloading or paused.
    /// </summary>
    private class TipoDescarga
    {

      private int state = 0; // 0 Libre; 1 Descargando; 2 Pausado

      public event EventHandler<ResumableDownloadCompletedEventArgs> ResumableDownloadCompleted;
      public event EventHandler<ResumableDownloadProgressEventArgs> ResumableDownloadProgress;
      public event EventHandler<ResumableDownloadErrorEventArgs> ResumableDownloadError;

      private bool resumable = true;

      private double downloadedBytes = 0;
      private double totalBytesToDownload = 0;
      private string urlDescarga = "";
      private string localFile = "";
      private WebClientEx fileDownloader;

      /// <summary>
      /// Creates the WebClientEx and wires its events; completion or error releases that client, so
      /// each worker serves a single download.
      /// </summary>
      public TipoDescarga()
      {
        if (fileDownloader != null)
        {
          this.fileDownloader.ResumableDownloadCompleted -= new EventHandler<ResumableDownloadCompletedEventArgs>(this.downloader_DownloadFileCompleted);
          this.fileDownloader.ResumableDownloadProgress -= new EventHandler<ResumableDownloadProgressEventArgs>(this.downloader_DownloadProgressChanged);
          this.fileDownloader.ResumableDownloadError -= new EventHandler<ResumableDownloadErrorEventArgs>(this.downloader_DownloadFileError);

          fileDownloader.Dispose();
          fileDownloader = null;
        }
        fileDownloader = new WebClientEx();

        this.fileDownloader.ResumableDownloadCompleted += new EventHandler<ResumableDownloadCompletedEventArgs>(this.downloader_DownloadFileCompleted);
        this.fileDownloader.ResumableDownloadProgress += new EventHandler<ResumableDownloadProgressEventArgs>(this.downloader_DownloadProgressChanged);
        this.fileDownloader.ResumableDownloadError += new EventHandler<ResumableDownloadErrorEventArgs>(this.downloader_DownloadFileError);
      }

      public void Dispose()
      {
        // Releases the client; a second call, or one after completion or error, finds nothing left
        // to release.
        if (fileDownloader != null)
        {
          this.fileDownloader.ResumableDownloadCompleted -= new EventHandler<ResumableDownloadCompletedEventArgs>(this.downloader_DownloadFileCompleted);
          this.fileDownloader.ResumableDownloadProgress -= new EventHandler<ResumableDownloadProgressEventArgs>(this.downloader_DownloadProgressChanged);
          this.fileDownloader.ResumableDownloadError -= new EventHandler<ResumableDownloadErrorEventArgs>(this.downloader_DownloadFileError);

          fileDownloader.Dispose();
          fileDownloader = null;
        }
      }


      /// <summary>
      /// Returns the first IPv4 address of this host, or an empty string when there is none.
      /// </summary>
      private string getLocalIP()
      {
        IPHostEntry host;
        host = Dns.GetHostEntry(Dns.GetHostName());
        foreach (IPAddress ip in host.AddressList)
        {
          if (ip.AddressFamily == AddressFamily.InterNetwork)
          {
            return ip.ToString();
          }
        }
        return "";
      }

      public bool Resumable
      {
        get
        {
          return fileDownloader.Resumable;
        }
        set
        {
          this.fileDownloader.Resumable = value;
        }
      }

      /// <summary>
      /// Returns the last segment after a forward slash: dir/sub/file.bin gives file.bin, and a
      /// path with no slash comes back unchanged.
      /// </summary>
      private string cogerNombreFichero(string path)
      {
        string[] arraySplit;
        string resultado = "";
        arraySplit = path.Split('/');
        if (arraySplit.Length > 0)
          resultado = arraySplit[arraySplit.Length - 1];
        else
          resultado = path;
        return resultado;
      }

      public void procesoDescarga(string cUrl, string StrFileName, int lStartPos)
      {
      }


      protected virtual void OnResumableDownloadCompleted(ResumableDownloadCompletedEventArgs e)
      {
        EventHandler<ResumableDownloadCompletedEventArgs> handler = ResumableDownloadCompleted;
        if (handler != null)
        {
          handler(this, e);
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

      void downloader_DownloadProgressChanged(object sender, ResumableDownloadProgressEventArgs e)
      {

              // downloadedBytes keeps the latest reported value; the event goes to DownloadClass
              // unchanged.
              downloadedBytes = e.BytesDownloaded;

              OnResumableDownloadProgress(e);
      }

      void downloader_DownloadFileCompleted(object sender, ResumableDownloadCompletedEventArgs eventArgs)
      {
        // Releases the WebClientEx before forwarding, so the DownloadClass handler's Dispose call
        // on this worker finds nothing left to release.
        state = 0;
        urlDescarga = "";
        if (fileDownloader != null)
        {
                this.fileDownloader.ResumableDownloadCompleted -= new EventHandler<ResumableDownloadCompletedEventArgs>(this.downloader_DownloadFileCompleted);
                this.fileDownloader.ResumableDownloadProgress -= new EventHandler<ResumableDownloadProgressEventArgs>(this.downloader_DownloadProgressChanged);
                this.fileDownloader.ResumableDownloadError -= new EventHandler<ResumableDownloadErrorEventArgs>(this.downloader_DownloadFileError);

                fileDownloader.Dispose();
          fileDownloader = null;
        }
        OnResumableDownloadCompleted(eventArgs);
      }



      void downloader_DownloadFileError(object sender, ResumableDownloadErrorEventArgs eventArgs)
      {
        // Forwards first, then releases the client; DownloadClass frees this worker's slot from
        // inside the forwarded call.
        OnResumableDownloadError(eventArgs);
        if (fileDownloader != null)
        {
                this.fileDownloader.ResumableDownloadCompleted -= new EventHandler<ResumableDownloadCompletedEventArgs>(this.downloader_DownloadFileCompleted);
                this.fileDownloader.ResumableDownloadProgress -= new EventHandler<ResumableDownloadProgressEventArgs>(this.downloader_DownloadProgressChanged);
                this.fileDownloader.ResumableDownloadError -= new EventHandler<ResumableDownloadErrorEventArgs>(this.downloader_DownloadFileError);

                fileDownloader.Dispose();
          fileDownloader = null;
        }
      }

      public int comenzarDescargaWebClientEx(string cUrl, string localFile, double fileSize, int iDownloadId, bool resume, ref double localFileSize, ref int errorNum, ref string errorDescription)
      {
        // Returns the WebClientEx result code that asignarDescargador reads (0 not started, 1
        // started, 2 already complete, 3 resumed, 9 failed); any exception becomes result 9 with
        // code 493 and the exception text.
        try
        {
          return fileDownloader.downloadFile(cUrl, localFile, fileSize, iDownloadId, resume, ref localFileSize, ref errorNum, ref errorDescription);
        }
        catch (Exception ex)
        {
          errorDescription = ex.ToString();
          errorNum = 493;
          return 9;
        }
      }

      public int comenzarDescargaExWebClientEx(string cUrl, string localFile, double fileSize, int iDownloadId, double iFirstByteToDownload, double iLastByteToDownload, bool resume, ref double localFileSize, ref int errorNum, ref string errorDescription)
      {
        // Ranged variant of the call above; exceptions become result 9 with code 497.
        try
        {
          return fileDownloader.downloadFileEx(cUrl, localFile, fileSize, iDownloadId, iFirstByteToDownload, iLastByteToDownload, resume, ref localFileSize, ref errorNum, ref errorDescription);
        }
        catch (Exception ex)
        {
          errorDescription = ex.ToString();
          errorNum = 497;
          return 9;
        }
      }

      public int descargar(string url, string filePath, double fileSize, int iDownloadId, bool resume, ref double localFileSize, ref int errorNum, ref string errorDescription)
      {
        // Marks the worker busy and records the request before starting, so Pausar and Cancelar
        // see state 1 even when the start returns at once.
        this.state = 1;
        this.resumable = resume;
        this.downloadedBytes = 0;
        this.urlDescarga = url;
        this.localFile = filePath;
        this.totalBytesToDownload = fileSize;
        return comenzarDescargaWebClientEx(urlDescarga, localFile, fileSize, iDownloadId, resume, ref localFileSize, ref errorNum, ref errorDescription);
      }

      public int descargarEx(string url, string filePath, double fileSize, int iDownloadId, double iFirstByteToDownload, double iLastByteToDownload, bool resume, ref double localFileSize, ref int errorNum, ref string errorDescription)
      {
        this.state = 1;
        this.downloadedBytes = 0;
        this.urlDescarga = url;
        this.localFile = filePath;
        this.totalBytesToDownload = fileSize;
        return comenzarDescargaExWebClientEx(urlDescarga, localFile, fileSize, iDownloadId, iFirstByteToDownload, iLastByteToDownload, resume, ref localFileSize, ref errorNum, ref errorDescription);
      }

      public void Initialize()
      {
        this.localFile = "";
        this.urlDescarga = "";
        this.state = 0;

      }

      public void Pausar()
      {
        // Only a running download is paused and its client released; the worker ends in state 2
        // either way.
        if (this.state == 1)
        {
          fileDownloader.Pause();

          this.fileDownloader.ResumableDownloadCompleted -= new EventHandler<ResumableDownloadCompletedEventArgs>(this.downloader_DownloadFileCompleted);
          this.fileDownloader.ResumableDownloadProgress -= new EventHandler<ResumableDownloadProgressEventArgs>(this.downloader_DownloadProgressChanged);
          this.fileDownloader.ResumableDownloadError -= new EventHandler<ResumableDownloadErrorEventArgs>(this.downloader_DownloadFileError);

          fileDownloader.Dispose();
          fileDownloader = null;

        }
        this.state = 2;

      }

      private void eliminarDescarga()
      {
        // No cogemos en cuenta las excepciones de eliminar
        if (File.Exists(this.localFile))
          File.Delete(this.localFile);
      }

      public void Cancelar()
      {
        // A running download is only told to cancel and its state stays 1; a paused one has its
        // local file deleted and returns to free.
        if (this.state == 1)
        {
          fileDownloader.Cancel();
          return;
        }

        if (this.state == 2)
        {
          this.eliminarDescarga();
          this.state = 0;
        }
      }


      public bool Disponible()
      {
        if (this.state == 0)
          return true;
        return false;
      }
    }


  }

}
