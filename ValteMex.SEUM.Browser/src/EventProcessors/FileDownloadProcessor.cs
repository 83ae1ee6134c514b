/*
 * Drives the browser's extended file-download events for both recording and playback. At a
 * download start, playback mode records a FileDownloadDescription; only when SetFileDownload asked
 * for a full download does it let the browser save to a temp file and raise FileDownloadStart.
 * Recording mode asks FileDownloadRequested subscribers and turns a confirmed answer into an
 * ActionFileDownload. Any start where no full download is wanted is cancelled at once. Progress
 * events turn into a percentage and enforce the size limit, and cancelFileDownload, set by
 * CancelFileDownload or the limit, is applied at the next progress event and answered by the end
 * event deleting the saved file.
 */
using System;
using System.IO;
using csExWB;
using ValteMex.Logging;
using ValteMex.SEUM.Browser.Events;
using ValteMex.SEUM.Common;
using ValteMex.SEUM.Common.Actions;
using File=System.IO.File;

namespace ValteMex.SEUM.Browser.EventProcessors
{
    internal class FileDownloadProcessor : IEventProcessor
    {
        private readonly Log log = new Log();
        private readonly SEUMWebBrowser browser;
        private readonly EventProcessor parentProcessor;

        /// <summary>
        /// Description of the latest playback download: set at each playback start, stamped with
        /// DownloadEnd by the end handler, and cleared by Clear and CancelFileDownload.
        /// </summary>
        private FileDownloadDescription lastFileDownload;
        /// <summary>
        /// True after any start event in either mode; only Clear resets it.
        /// </summary>
        private bool wasFileDownload;
        /// <summary>
        /// Read at each start event to decide whether the transfer proceeds; a confirmed recording
        /// request also resets it to false.
        /// </summary>
        private bool doFileDownload;
        /// <summary>
        /// True from a start with a full download wanted until the end event.
        /// </summary>
        private bool fileDownloadPending;
        /// <summary>
        /// Byte limit compared with progress; null means no limit.
        /// </summary>
        private long? downloadSizeLimit = null;
        /// <summary>
        /// Last computed percentage, reset to 0 at each start, so progress events fire only when
        /// the value rises.
        /// </summary>
        private int percentFileDownloaded;
        /// <summary>
        /// Reset at each start; once set, every later progress event cancels the transfer and the
        /// end event deletes the saved file.
        /// </summary>
        private bool cancelFileDownload;

        public event EventHandler<EventArgs<ActionBase>> ActionPerformed;
        public event EventHandler<FileDownloadEventArgs> FileDownloadRequested;
        public event EventHandler<EventArgs<FileDownloadDescription>> FileDownloadStart;
        public event EventHandler<EventArgs<FileDownloadDescription>> FileDownloadEnd;
        public event EventHandler<EventArgs<int>> FileDownloadProgress;

        public FileDownloadProcessor(EventProcessor parent, SEUMWebBrowser browser)
        {
            this.parentProcessor = parent;
            this.browser = browser;
        }

        /// <summary>
        /// Null while a full download is running; afterwards the recorded description, which
        /// recording-mode starts never set.
        /// </summary>
        public FileDownloadDescription LastFileDownload
        {
            get
            {
                if (fileDownloadPending)
                {
                    return null;
                }
                else
                {
                    return lastFileDownload;
                }
            }
        }

        #region Implementation of IEventProcessor

        /// <summary>
        /// Registers events
        /// </summary>
        public void RegisterEvents()
        {
            browser.InternalBrowser.UseInternalDownloadManager = true;
            browser.InternalBrowser.FileDownloadExStart += browser_FileDownloadExStart;
            browser.InternalBrowser.FileDownloadExEnd += browser_FileDownloadExEnd;
            browser.InternalBrowser.FileDownloadExDownloadFileFullyWritten +=
                browser_FileDownloadExDownloadFileFullyWritten;
            browser.InternalBrowser.FileDownloadExProgress+=browser_FileDownloadExProgress;

        }

        /// <summary>
        /// Unregisters events
        /// </summary>
        public void UnregisterEvents()
        {
            browser.InternalBrowser.UseInternalDownloadManager = false;
            browser.InternalBrowser.FileDownloadExStart -= browser_FileDownloadExStart;
            browser.InternalBrowser.FileDownloadExEnd -= browser_FileDownloadExEnd;
            browser.InternalBrowser.FileDownloadExDownloadFileFullyWritten -=
                browser_FileDownloadExDownloadFileFullyWritten;
            browser.InternalBrowser.FileDownloadExProgress -= browser_FileDownloadExProgress;

        }

        /// <summary>
        /// Unregisters events and then registers them
        /// </summary>
        public void ReregisterEvents()
        {
            // Unregistering first keeps the handlers from being attached twice, which would run
            // each one twice per event.
            UnregisterEvents();
            RegisterEvents();
        }

        #endregion

        /// <summary>
        /// Resets only the record of past downloads; the SetFileDownload settings and the pending
        /// and cancel flags stay as they are.
        /// </summary>
        public void Clear()
        {
            wasFileDownload = false;
            lastFileDownload = null;
        }

        public bool WasFileDownload
        {
            get { return wasFileDownload; }
        }

        /// <summary>
        /// Takes effect at the next start event; the progress handler checks the limit, and a null
        /// limit removes it.
        /// </summary>
        public void SetFileDownload(bool doDownload, long? maxDownloadSize)
        {
            doFileDownload = doDownload;
            downloadSizeLimit = maxDownloadSize;
        }

        public bool IsFileDownloadPending
        {
            get
            {
                return fileDownloadPending;
            }
        }

        /// <summary>
        /// Stops nothing by itself: the next progress event sets e.Cancel, and the end event
        /// deletes the saved file and passes a null description to FileDownloadEnd.
        /// </summary>
        public void CancelFileDownload()
        {
            lastFileDownload = null;
            cancelFileDownload = true;
        }

        private void OnActionPerformed(ActionBase action)
        {
            if (ActionPerformed != null)
                ActionPerformed(this, new EventArgs<ActionBase>(action));
        }

        private void OnFileDownloadStart(FileDownloadDescription description)
        {
            if (FileDownloadStart != null)
                FileDownloadStart(this, new EventArgs<FileDownloadDescription>(description));
        }

        private void OnFileDownloadEnd(FileDownloadDescription description)
        {
            if (FileDownloadEnd != null)
                FileDownloadEnd(this, new EventArgs<FileDownloadDescription>(description));
        }

        private void OnFileDownloadProgress(int percent)
        {
            if (FileDownloadProgress != null)
                FileDownloadProgress(this, new EventArgs<int>(percent));
        }

        /// <summary>
        /// Failures are logged, not thrown, so a file that can't be removed never breaks the event
        /// handler that asked for the delete.
        /// </summary>
        private void DeleteFile(string path)
        {
            try
            {
                log.DebugFormat("Deleting downloaded file from '{0}'", path);
                File.Delete(path);
            }
            catch (Exception ex)
            {
                log.ErrorFormat("Unable to delete downloaded file from '{0}': {1}", path, ex);
            }
        }

        private void browser_FileDownloadExStart(object sender, FileDownloadExEventArgs e)
        {
            // Pending follows doFileDownload as it stands on entry, before the recording branch
            // may reset it.
            fileDownloadPending = doFileDownload;
            wasFileDownload = true;
            percentFileDownloaded = 0;
            cancelFileDownload = false;

            if (browser.IsPlaybackMode)
            {
                long size;
                // A size that doesn't parse leaves size at 0.
                long.TryParse(e.m_FileSize, out size);
                lastFileDownload = new FileDownloadDescription()
                                       {
                                           Url = e.m_URL,
                                           FileName = e.m_Filename,
                                           FileSize = size,
                                           DownloadStart = DateTime.UtcNow
                                       };

                // The description is kept either way, but FileDownloadStart fires only for a full
                // download.
                if (doFileDownload)
                {
                    OnFileDownloadStart(lastFileDownload);
                }
            }
            else
            {
                long size;
                long.TryParse(e.m_FileSize, out size);

                // Without subscribers nothing is recorded and doFileDownload keeps its value.
                if (FileDownloadRequested != null)
                {
                    var args = new FileDownloadEventArgs()
                                   {
                                       FileName = e.m_Filename,
                                       FileSize = size,
                                       Url = e.m_URL
                                   };

                    FileDownloadRequested(this, args);

                    // On confirmation, SetFileDownload(false, null) runs after the action, so this
                    // start is cancelled below; an unconfirmed request leaves doFileDownload
                    // unchanged.
                    if (args.Confirmed)
                    {
                        // raise a new action with the file verification and other necessary options
                        this.OnActionPerformed(new ActionFileDownload()
                                                   {
                                                       UseFileName = args.UseFileName,
                                                       FileName = args.FileName,
                                                       FileNameRelation = args.FileNameRelation,
                                                       UseFileSize = args.UseFileSize,
                                                       FileSize = args.FileSize,
                                                       FileSizeRelation = args.FileSizeRelation,
                                                       DownloadFile = args.DownloadFile,
                                                       UseMaxDownloadSize = args.UseMaxDownloadSize,
                                                       MaxDownloadSize = args.MaxDownloadSize
                                                   });
                        // confirm that the download isn't to be a full file download
                        this.SetFileDownload(false, null);
                    }
                }
            }

            // Uses doFileDownload after the branches above; when it is true, the browser gets a
            // save path and is asked for progress events.
            e.Cancel = !doFileDownload;

            if (e.Cancel)
            {
                log.DebugFormat("Requesting file '{0}' ({1} bytes). Full download is not required.", e.m_URL, e.m_FileSize);
            }
            else
            {
                // ReSharper disable PossibleInvalidOperationException
                e.m_SendProgressEvents = true;
                // Path.GetTempFileName creates an empty, uniquely named file and returns its path,
                // which becomes the save target.
                e.m_PathToSave = Path.GetTempFileName();
                log.DebugFormat("Downloading full file '{0}' ({1} bytes) to '{2}'", e.m_URL, e.m_FileSize, e.m_PathToSave);
            }
        }

        private void browser_FileDownloadExEnd(object sender, FileDownloadExEndEventArgs e)
        {
            if (lastFileDownload != null)
            {
                lastFileDownload.DownloadEnd = DateTime.UtcNow;
            }

            // Clearing pending here is what lets LastFileDownload return the description again.
            fileDownloadPending = false;

            if (cancelFileDownload)
            {
                log.Debug("File download was cancelled");
                // The saved path may be empty when nothing was written; DeleteFile then logs the
                // failure instead of throwing.
                DeleteFile(e.m_SavedFileNamePath);
            }
            else if (log.IsDebugEnabled && !String.IsNullOrEmpty(e.m_SavedFileNamePath))
            {
                log.DebugFormat("File '{0}' was downloaded to '{1}'", e.m_URL, e.m_SavedFileNamePath);
            }

            // May pass null, because Clear and CancelFileDownload null the description and
            // recording-mode starts don't set it.
            OnFileDownloadEnd(lastFileDownload);
        }

        private void browser_FileDownloadExDownloadFileFullyWritten(object sender,
                                                                    FileDownloadExDownloadFileFullyWrittenEventArgs e)
        {
            // The content is deleted as soon as it is fully written; this class uses only the
            // download's timing, size and progress.
            DeleteFile(e.m_SavedFileNamePath);
        }

        private void browser_FileDownloadExProgress(object sender, FileDownloadExProgressEventArgs e)
        {
            //ReSharper disable ConditionIsAlwaysTrueOrFalse
            var progressMax = e.m_ProgressMax;
            // The limit shrinks the denominator: a maximum of 1000 with limit 400 and 200 received
            // gives 50% rather than 20%.
            if (downloadSizeLimit.HasValue && (progressMax > downloadSizeLimit.Value))
            {
                progressMax = (int)downloadSizeLimit.Value;
            }
            // Capped at 100 because progress can exceed the reported maximum. Example: 600 of
            // limit 400 gives 150, capped to 100.
            // An unknown size (maximum 0) gives no percentage.
            int percent = progressMax == 0 ? 0 : (int)Math.Min((((double)e.m_Progress/(double)progressMax)*100), 100);

            if (percent > percentFileDownloaded)
            {
                // Only multiples of 5 are logged; every rise still raises FileDownloadProgress.
                if (percent%5 == 0)
                {
                    log.DebugFormat("Downloading file '{0}': {1}% ({2}/{3})", e.m_URL, percent, e.m_Progress, progressMax);
                }
                OnFileDownloadProgress(percent);
            }
            // Stored even when lower, so after a drop the next rise fires again.
            percentFileDownloaded = percent;

            // With limit 400, a progress of 400 or more records DownloadedSize and flags
            // cancellation, which the block below applies at once.
            if (downloadSizeLimit.HasValue && (e.m_Progress >= downloadSizeLimit.Value))
            {
                log.DebugFormat("Reached file download size limit of {0} bytes", downloadSizeLimit.Value);
                if (lastFileDownload != null)
                {
                    lastFileDownload.DownloadedSize = e.m_Progress;
                }
                cancelFileDownload = true;
            }

            if (cancelFileDownload)
            {
                // Repeated on every progress event after cancellation, whether it came from the
                // limit or from CancelFileDownload.
                e.Cancel = true;
                log.Debug("Cancelling download.");
            }
        }
    }
}
