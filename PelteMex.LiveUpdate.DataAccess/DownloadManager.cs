/*
 * Downloads a queue of files on a thread-pool work item and checks each against an expected hash.
 * It copies verified files over their target paths and sorts results into a downloaded list and a
 * failed list. Callers enqueue files, then call Start; the worker drains the queue and raises
 * AllDownloadsCompleted with both counts. Synchronous mode fetches with a wget process, or with
 * WebClient if wget cannot start. Async mode uses WebClient.DownloadFileAsync, and a
 * ManualResetEvent released by the completion handler lets one transfer run at a time. A target
 * already holding the expected hash counts as downloaded without a transfer.
 */
using System;
using System.IO;
using System.Net;
using System.ComponentModel;
using System.Collections.Generic;
using System.Threading;
using System.Diagnostics;
using log4net;

namespace PelteMex.LiveUpdate.DataAccess
{
    public class DownloadManager
    {
        /// <summary>
        /// Pending files in enqueue order; only DownloadThread drains this.
        /// </summary>
        private Queue<FileToDownload> filesToDownload;
        private List<FileToDownload> filesDownloaded;
        private List<FileToDownload> failedDownloads;
        private log4net.ILog logger;
        /// <summary>
        /// One WebClient serves every transfer, and WebClient does not allow overlapping
        /// operations, so downloadCompleted keeps async transfers one at a time.
        /// </summary>
        private WebClient wc;
        /// <summary>
        /// Signaled while no async transfer is pending. It is created signaled so the first wait
        /// passes, reset before each transfer, and set again in OnDownloadFileCompleted's finally
        /// block.
        /// </summary>
        private ManualResetEvent downloadCompleted;

        /// <summary>
        /// Ordinal handed to each enqueued file; it restarts at 0 on Clear.
        /// </summary>
        private int sequenceNumber;

        private bool downloadsInProgress;
        private bool useSynchronousMode;
        /// <summary>
        /// Whether the current file needs a transfer; it is false when the existing target already
        /// has the expected hash. OnDownloadFileCompleted reads it to choose between verifying and
        /// copying the temp file and simply counting the file, so it must still describe the file
        /// being completed.
        /// </summary>
        private bool actualDownload;
        /// <summary>
        /// Joined to a random file name by plain concatenation, so it needs its own trailing
        /// separator; left empty, temp files land in the current directory.
        /// </summary>
        private string tempFolder;

        /// <summary>
        /// Read-only views over the live lists, so they also show entries the worker thread adds
        /// later.
        /// </summary>
        public ICollection<FileToDownload> FilesDownloaded
        {
            get
            {
                return filesDownloaded.AsReadOnly();
            }
        }
        public int FilesDownloadedCount
        {
            get
            {
                return filesDownloaded.Count;
            }
        }
        public ICollection<FileToDownload> FailedDownloads
        {
            get
            {
                return failedDownloads.AsReadOnly();
            }
        }
        public int FailedDownloadsCount
        {
            get
            {
                return failedDownloads.Count;
            }
        }
        public string TempFolder
        {
            get { return tempFolder; }
            set { tempFolder = value; }
        }
        public bool DownloadsInProgress
        {
            get { return downloadsInProgress; }
        }

        public DownloadManager()
            : this(false, string.Empty)
        {
        }
        public DownloadManager(string proxyAddress)
            : this(false, proxyAddress)
        {
        }
        public DownloadManager(bool useSynchronousMode)
            : this(useSynchronousMode, string.Empty)
        {
        }
        /// <summary>
        /// When a proxy address is given, the proxy authenticates with the current user's default
        /// credentials.
        /// </summary>
        public DownloadManager(bool useSynchronousMode, string proxyAddress)
        {
            this.useSynchronousMode = useSynchronousMode;
            this.filesToDownload = new Queue<FileToDownload>();
            this.filesDownloaded = new List<FileToDownload>();
            this.failedDownloads = new List<FileToDownload>();
            this.logger = LogManager.GetLogger(this.GetType());

            this.wc = new WebClient();
            if (!string.IsNullOrEmpty(proxyAddress))
            {
                this.wc.Proxy = new WebProxy(proxyAddress);
                this.wc.Proxy.Credentials = CredentialCache.DefaultCredentials;
            }
            // WebClient events are wired only in async mode. In synchronous mode
            // DownloadProgressChanged never fires, and DownloadFileSynchronous reports completion
            // itself.
            if (!useSynchronousMode)
            {
                wc.DownloadFileCompleted += new AsyncCompletedEventHandler(OnDownloadFileCompleted);
                wc.DownloadProgressChanged += new DownloadProgressChangedEventHandler(OnDownloadProgressChanged);
            }
            this.downloadCompleted = new ManualResetEvent(true);

            this.tempFolder = string.Empty;
            this.sequenceNumber = 0;
            this.downloadsInProgress = false;
            this.actualDownload = true;
        }

        private DownloadEventHandler m_AllDownloadsCompletedEvent;
        /// <summary>
        /// Raised once per run after the queue is drained, and in async mode after the last
        /// transfer completes, carrying the downloaded and failed counts.
        /// </summary>
        public event DownloadEventHandler AllDownloadsCompleted
        {
            add { m_AllDownloadsCompletedEvent = (DownloadEventHandler)System.Delegate.Combine(m_AllDownloadsCompletedEvent, value); }
            remove { m_AllDownloadsCompletedEvent = (DownloadEventHandler)System.Delegate.Remove(m_AllDownloadsCompletedEvent, value); }
        }

        private DownloadEventHandler m_DownloadFileStartedEvent;
        /// <summary>
        /// Raised before each file is processed, including files skipped because their hash already
        /// matches.
        /// </summary>
        public event DownloadEventHandler DownloadFileStarted
        {
            add { m_DownloadFileStartedEvent = (DownloadEventHandler)System.Delegate.Combine(m_DownloadFileStartedEvent, value); }
            remove { m_DownloadFileStartedEvent = (DownloadEventHandler)System.Delegate.Remove(m_DownloadFileStartedEvent, value); }
        }

        private DownloadEventHandler m_DownloadFileCompletedEvent;
        /// <summary>
        /// Raised after every file, whatever the outcome; the args carry any exception caught for
        /// that file.
        /// </summary>
        public event DownloadEventHandler DownloadFileCompleted
        {
            add { m_DownloadFileCompletedEvent = (DownloadEventHandler)System.Delegate.Combine(m_DownloadFileCompletedEvent, value); }
            remove { m_DownloadFileCompletedEvent = (DownloadEventHandler)System.Delegate.Remove(m_DownloadFileCompletedEvent, value); }
        }

        private DownloadEventHandler m_DownloadProgressChangedEvent;
        /// <summary>
        /// Async mode only; forwards WebClient progress reports.
        /// </summary>
        public event DownloadEventHandler DownloadProgressChanged
        {
            add { m_DownloadProgressChangedEvent = (DownloadEventHandler)System.Delegate.Combine(m_DownloadProgressChangedEvent, value); }
            remove { m_DownloadProgressChangedEvent = (DownloadEventHandler)System.Delegate.Remove(m_DownloadProgressChangedEvent, value); }
        }

        /// <summary>
        /// Only queues the file; nothing downloads until Start. The sequence number advances only
        /// when the enqueue succeeds.
        /// </summary>
        public void EnqueueForDownload(string fileUrl, string fileHash, string fileDescription, PostDownloadAction action, object downloadInfo, string downloadPath)
        {
            try
            {
                filesToDownload.Enqueue(
                    new FileToDownload(sequenceNumber, fileUrl, fileHash, fileDescription, downloadPath, action, downloadInfo));
                sequenceNumber++;
            }
            catch (Exception e)
            {
                logger.Error(e);
                throw e;
            }
        }

        /// <summary>
        /// Empties the queue and both result lists first, so earlier results are lost. It returns
        /// once the worker is queued, not when the file is done.
        /// </summary>
        public void DownloadSingleFile(string fileUrl, string fileHash, string fileDescription, PostDownloadAction action, object downloadInfo, string downloadPath)
        {
            try
            {
                this.Clear();
                this.EnqueueForDownload(fileUrl, fileHash, fileDescription, action, downloadInfo, downloadPath);
                this.Start();
            }
            catch (Exception e)
            {
                logger.Error(e);
                throw e;
            }
        }
        /// <summary>
        /// Resets queue, results, numbering and flags for a new batch.
        /// </summary>
        public void Clear()
        {
            filesToDownload.Clear();
            filesDownloaded.Clear();
            failedDownloads.Clear();
            sequenceNumber = 0;
            downloadsInProgress = false;
            actualDownload = true;
        }

        /// <summary>
        /// Returns at once, and the work runs on a thread-pool thread. DownloadsInProgress is set
        /// before the work item starts, so a caller polling right after Start sees true.
        /// </summary>
        public void Start()
        {
            downloadsInProgress = true;
            actualDownload = true;
            ThreadPool.QueueUserWorkItem(new WaitCallback(DownloadThread));
        }

        /// <summary>
        /// Begins one async transfer and returns once it has started; OnDownloadFileCompleted
        /// handles the outcome. It first blocks until the previous transfer's completion handler
        /// sets downloadCompleted. That keeps transfers strictly sequential and stops the shared
        /// actualDownload flag from being overwritten while a completion is still pending.
        /// </summary>
        private void DownloadFile(FileToDownload file)
        {
            try
            {
                downloadCompleted.WaitOne();
                if (!Directory.Exists(file.DownloadPath))
                {
                    Directory.CreateDirectory(file.DownloadPath);
                }
                actualDownload = true;

                // The temp name is assigned before the hash check, so a skipped file also gets
                // one. That file is never created, and the later existence check skips the delete.
                file.TempFilePath = TempFolder + Path.GetRandomFileName();
                logger.InfoFormat("Download file {0} in {1}",
                    file.FilePath,
                    file.TempFilePath);
                this.OnDownloadFileStarted(this, new DownloadEventArgs(file));
                if (File.Exists(file.FilePath))
                {
                    actualDownload = !VersionData.CheckFileHash(file.FilePath, file.FileHash);
                }
                if (this.actualDownload)
                {
                    // Reset before starting, so DownloadThread's next wait blocks until this
                    // transfer's completion handler sets the event.
                    downloadCompleted.Reset();
                    wc.DownloadFileAsync(
                        new Uri(file.FileUrl),
                        file.TempFilePath,
                        file);
                }
                else
                {
                    // Skipped file: the completion handler runs synchronously here, counts the
                    // file as downloaded and sets the event again.
                    downloadCompleted.Reset();
                    AsyncCompletedEventArgs e = new AsyncCompletedEventArgs(null, false, file);
                    OnDownloadFileCompleted(this, e);
                }
            }
            catch (Exception e)
            {
                logger.Error(e);
                // Sends the exception through the normal completion path. That path records the
                // file as failed, sets downloadCompleted so the worker is not left waiting, and
                // raises DownloadFileCompleted.
                OnDownloadFileCompleted(this, new AsyncCompletedEventArgs(e, false, file));
            }

        }

        /// <summary>
        /// Handles one file entirely on the worker thread. It checks the existing target's hash,
        /// fetches into a temp file, checks that hash, copies over the target and removes the temp
        /// file. DownloadFileCompleted is raised from the finally block with whatever exception was
        /// caught.
        /// </summary>
        private void DownloadFileSynchronous(FileToDownload file)
        {
            Exception exception = null;
            actualDownload = true;
            try
            {
                if (!Directory.Exists(file.DownloadPath))
                {
                    Directory.CreateDirectory(file.DownloadPath);
                }
                if (File.Exists(file.FilePath))
                {
                    actualDownload = !VersionData.CheckFileHash(file.FilePath, file.FileHash);
                }
                if (this.actualDownload)
                {
                    file.TempFilePath = TempFolder + Path.GetRandomFileName();
                    logger.InfoFormat("Download file {0} in {1}",
                        file.FilePath,
                        file.TempFilePath);
                    this.OnDownloadFileStarted(this, new DownloadEventArgs(file));
                    // Whether the transfer worked is judged only by the hash check below.
                    this.WgetFile(file.FileUrl, file.TempFilePath);
                    if (VersionData.CheckFileHash(file.TempFilePath, file.FileHash))
                    {
                        // The target is overwritten only when it can be opened exclusively.
                        // Otherwise the verified temp file is discarded and the file counts as
                        // failed.
                        if (!IsFileInUse(file.FilePath))
                        {
                            File.Copy(file.TempFilePath, file.FilePath, true);
                            logger.InfoFormat("Download completato di {0} in {1} ({2})",
                                file.TempFilePath,
                                file.FilePath,
                                file.FileHash);
                            filesDownloaded.Add(file);
                        }
                        else
                        {
                            logger.WarnFormat("Impossibile copiare il file {0}. File di destinazione {1} in uso", file.TempFilePath, file.FilePath);
                            failedDownloads.Add(file);
                        }
                    }
                    else
                    {
                        logger.InfoFormat("Checksum errata di {0} in {1} ({2})",
                            file.FilePath,
                            file.DownloadPath,
                            file.FileHash);
                        failedDownloads.Add(file);
                    }
                    if (File.Exists(file.TempFilePath))
                    {
                        logger.InfoFormat("Eliminazione file temporaneo {0}", file.TempFilePath);
                        File.Delete(file.TempFilePath);
                    }
                }
                else
                {
                    // A target that already matches is reported as started and counted as
                    // downloaded, with no transfer.
                    this.OnDownloadFileStarted(this, new DownloadEventArgs(file));
                    logger.InfoFormat("Download completato di {0} ({1})",
                        file.FilePath,
                        file.FileHash);
                    filesDownloaded.Add(file);
                }
            }
            catch (WebException e)
            {
                // Comes from the WebClient fallback inside WgetFile; the file is recorded as
                // failed and the exception is passed to the completion event.
                exception = e;
                logger.InfoFormat("Download fallito di {0} in {1} ({2})",
                    file.FilePath,
                    file.DownloadPath,
                    file.FileHash);
                logger.Error(e);
                failedDownloads.Add(file);
            }
            catch (Exception e)
            {
                logger.Error(e);
                exception = e;
                // Avoids listing the file twice when the exception comes after it was already
                // added, for example from a failing temp-file delete.
                if (!filesDownloaded.Contains(file) && !failedDownloads.Contains(file))
                {
                    failedDownloads.Add(file);
                }
            }
            finally
            {
                // Runs on the worker thread for every file, whatever the outcome.
                if (m_DownloadFileCompletedEvent != null)
                {
                    m_DownloadFileCompletedEvent(this, new DownloadEventArgs(new AsyncCompletedEventArgs(exception, false, file)));
                }
            }
        }

        /// <summary>
        /// Body of the work item queued by Start. It drains the queue one file at a time and raises
        /// AllDownloadsCompleted with the final counts. An exception ends the loop, leaves the
        /// remaining files queued and raises no completion event.
        /// </summary>
        private void DownloadThread(object state)
        {
            try
            {
                downloadsInProgress = true;
                while (filesToDownload.Count > 0)
                {
                    FileToDownload file = filesToDownload.Dequeue();
                    if (useSynchronousMode)
                    {
                        DownloadFileSynchronous(file);
                    }
                    else
                    {
                        DownloadFile(file);
                    }
                }
                if (!useSynchronousMode)
                {
                    // Without this wait the event could fire while the last async transfer is
                    // still running, and the counts would miss that file.
                    downloadCompleted.WaitOne();
                }
                this.OnAllDownloadsCompleted(this, new DownloadEventArgs(this.FilesDownloadedCount, this.FailedDownloadsCount));
                downloadsInProgress = false;
            }
            catch (Exception e)
            {
                logger.Error(e);
                downloadsInProgress = false;
            }
        }

        private void OnDownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            if (m_DownloadProgressChangedEvent != null)
            {
                m_DownloadProgressChangedEvent(this, new DownloadEventArgs(e));
            }
        }

        /// <summary>
        /// Completion for async transfers, and for files DownloadFile skipped or failed to start;
        /// UserState must be the FileToDownload. Cancelled and errored transfers go to the failed
        /// list. If a transfer happened, the temp file is hash-checked and copied over an unlocked
        /// target; if not, the file counts as downloaded.
        /// </summary>
        private void OnDownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            try
            {
                FileToDownload file = (FileToDownload)e.UserState;
                if (e.Cancelled)
                {
                    logger.InfoFormat("Download annullato di {0} in {1} ({2})",
                        file.FilePath,
                        file.DownloadPath,
                        file.FileHash);
                    failedDownloads.Add(file);
                }
                else if (e.Error != null)
                {
                    logger.InfoFormat("Download fallito di {0} in {1} ({2})",
                        file.FilePath,
                        file.DownloadPath,
                        file.FileHash);
                    logger.Error(e.Error);
                    failedDownloads.Add(file);
                }
                else if (actualDownload)
                {
                    if (VersionData.CheckFileHash(file.TempFilePath, file.FileHash))
                    {
                        if (!IsFileInUse(file.FilePath))
                        {
                            File.Copy(file.TempFilePath, file.FilePath, true);
                            logger.InfoFormat("Download completato di {0} in {1} ({2})",
                                file.TempFilePath,
                                file.FilePath,
                                file.FileHash);
                            filesDownloaded.Add(file);
                        }
                        else
                        {
                            logger.WarnFormat("Impossibile copiare il file {0}. File di destinazione {1} in uso", file.TempFilePath, file.FilePath);
                            failedDownloads.Add(file);
                        }
                    }
                    else
                    {
                        logger.InfoFormat("Checksum errata di {0} in {1} ({2})",
                            file.FilePath,
                            file.DownloadPath,
                            file.FileHash);
                        failedDownloads.Add(file);
                    }
                }
                else
                {
                    logger.InfoFormat("Download completato di {0} ({1})",
                        file.FilePath,
                        file.FileHash);
                    filesDownloaded.Add(file);
                }

                // Reached after every branch above, so a leftover temp file is removed whether the
                // file succeeded or failed.
                if (File.Exists(file.TempFilePath))
                {
                    logger.InfoFormat("Eliminazione file temporaneo {0}", file.TempFilePath);
                    File.Delete(file.TempFilePath);
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex);
                FileToDownload file = (FileToDownload)e.UserState;
                // Same duplicate guard as in the synchronous path.
                if (!filesDownloaded.Contains(file) && !failedDownloads.Contains(file))
                {
                    failedDownloads.Add(file);
                }
            }
            finally
            {
                // Set before subscribers are notified, so the worker can go on even if a handler
                // throws.
                downloadCompleted.Set();
                if (m_DownloadFileCompletedEvent != null)
                {
                    m_DownloadFileCompletedEvent(this, new DownloadEventArgs(e));
                }
            }
        }
        /// <summary>
        /// Treats a file as in use when it cannot be opened for read and write with no sharing; any
        /// failure counts, including access denied. A missing file is not in use, so the copy may
        /// create it.
        /// </summary>
        private bool IsFileInUse(string filePath)
        {
            bool fileInUse = false;
            FileStream fs = null;
            try
            {
                if (File.Exists(filePath))
                {
                    fs = File.Open(filePath, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
                }
            }
            catch (Exception)
            {
                fileInUse = true;
            }
            finally
            {
                if (fs != null)
                {
                    fs.Close();
                }
            }
            return fileInUse;
        }
        /// <summary>
        /// Runs an external wget (-q quiet, -N timestamping, -O output file) and waits for it to
        /// exit. Only a Win32Exception, raised when the process cannot be started (for example when
        /// wget is not found), falls back to a synchronous WebClient download. That download's
        /// WebException reaches the caller; other exceptions are logged and swallowed.
        /// </summary>
        private void WgetFile(string url, string outputFile)
        {
            logger.DebugFormat("> wget {0} in {1}", url, outputFile);
            try
            {
                Process p = new Process();
                p.StartInfo.UseShellExecute = false;
                p.StartInfo.RedirectStandardError = false;
                p.StartInfo.RedirectStandardOutput = false;
                p.StartInfo.FileName = "wget";
                // The output path is quoted so spaces survive; the URL is escaped rather than
                // quoted.
                p.StartInfo.Arguments = string.Format("-q -N -O \"{0}\" {1}", outputFile, Uri.EscapeUriString(url));
                p.Start();
                p.WaitForExit();
                p.Close();
            }
            catch (System.ComponentModel.Win32Exception e)
            {
                logger.Error(e);
                logger.Warn("Fallback to WebClient");
                wc.DownloadFile(new Uri(url), outputFile);
            }
            catch (Exception e)
            {
                logger.Error(e);
            }
            logger.DebugFormat("< wget {0} in {1}", url, outputFile);
        }
        private void OnAllDownloadsCompleted(object sender, DownloadEventArgs e)
        {
            if (this.m_AllDownloadsCompletedEvent != null)
            {
                m_AllDownloadsCompletedEvent(this, e);
            }
        }
        private void OnDownloadFileStarted(object sender, DownloadEventArgs e)
        {
            if (m_DownloadFileStartedEvent != null)
            {
                m_DownloadFileStartedEvent(this, e);
            }
        }
    }
}
