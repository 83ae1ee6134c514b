using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.IO;
using System.Threading;

using mshtml;
using System.Windows.Forms;
using csExWB;
using ValteMex.Logging;
using ValteMex.SEUM.Common;
using ValteMex.SEUM.Common.Actions;
using ValteMex.SEUM.Common.DialogHandlers;
using ValteMex.SEUM.Common.Helpers;
using ValteMex.SEUM.Common.Native;
using ValteMex.SEUM.Browser.Events;

namespace ValteMex.SEUM.Browser.EventProcessors
{
    /// <summary>
    /// Processes "file upload" event. When the file select dialog is open, it is hidden and handled automatically.
    /// </summary>
    internal class FileUploadEventProcessor : IEventProcessor
    {
        #region Public events and delegate definitions
        public event EventHandler<EventArgs<ActionBase>> ActionPerformed;

        public event EventHandler FileUploadSelectionStart;
        public event EventHandler<EventArgs<FileUploadEventArgs>> FileUploadSelectionEnd;

        public event EventHandler<EventArgs<FileUploadDescription>> FileUploadBackupStart;
        public event EventHandler<EventArgs<FileUploadDescription>> FileUploadBackupEnd;
        public event EventHandler<EventArgs<int>> FileUploadBackupProgress;
        #endregion Public events and delegate definitions

        #region Private fields

        /// <summary>
        /// Copy chunk of 64 * 1024 = 65536 bytes; a read shorter than this ends the copy loop.
        /// </summary>
        private const int copyFileBufferLength = 64 * 1024;

        /// <summary>
        /// Identifier of the OK button in the file upload dialog window.
        /// </summary>
        private const int OkButtonId = 1;

        /// <summary>
        /// Identifier of the Cancel button in the file upload dialog window.
        /// </summary>
        private const int CancelButtonId = 2;

        private readonly Log log = new Log();

        /// <summary>
        /// Browser object containing this object as its part.
        /// </summary>
        private readonly SEUMWebBrowser browser;

        /// <summary>
        /// Parent class processing all event reprecsor child classes, in particular, this class.
        /// </summary>
        private readonly EventProcessor parentProcessor;

        /// <summary>
        /// Handle of the file upload dialog window that has been found.
        /// </summary>
        /// <remarks> It is IntPtr.Zero when no dialog has been found yet.</remarks>
        private IntPtr currentFileUploadDialogHandle = IntPtr.Zero;

        /// <summary>
        /// Currently processing file input element. It allows us to know, for which
        /// input element we process a "file upload" event.
        /// </summary>
        private IHTMLInputFileElement currentInputFileElement;

        /// <summary>
        /// A background worker which watches whether a file upload dialog appears.
        /// </summary>
        private BackgroundWorker fileUploadDialogWatcher;

        /// <summary>
        /// A delegate to an action which should be performed in the FileUploadDialogWatchCompleted event handler.
        /// </summary>
        private Action afterWorkCompletedAction;

        private BackgroundWorker backupWorker;

        private FileUploadBackupData currentBackupData;

        private bool isBackupPaused;

        private ManualResetEvent continueBackupEvent;

        private string currentBackupFullName;

        private bool isSystemFileUploadDialogOpened = false;

        #endregion Private fields

        #region Public properties

        /// <summary>
        /// A property returning true when the background worker doing a file upload dialog watching work is busy,
        /// i.e. still running; otherwise, false.
        /// </summary>
        private bool IsFileUploadDialogWatcherRunning { get { return fileUploadDialogWatcher != null && fileUploadDialogWatcher.IsBusy; } }

        #endregion Public properties

        #region Constructors

        /// <summary>
        /// Constructor which initializes the object with the mshtml browser.
        /// </summary>
        /// <param name="parent">Parent processor to which the FileUploadEventProcessor class belongs.</param>
        /// <param name="browser">SEUM browser object to which the FileUploadEventProcessor class belongs.</param>
        public FileUploadEventProcessor(EventProcessor parent, SEUMWebBrowser browser)
        {
            parentProcessor = parent;
            this.browser = browser;
        }

        #endregion Constructors

        #region Public methods implementing the IEventProcessor interface

        /// <summary>
        /// Registers events. Since there is nothing that should be registered, this method doesn't have any body.
        /// </summary>
        public void RegisterEvents() { }

        /// <summary>
        /// Unregisters events. Since there is nothing that should be registered, this method doesn't have any body.
        /// </summary>
        public void UnregisterEvents() { }

        /// <summary>
        /// Reregisters events. Since there is nothing that should be registered/unregistered, this method doesn't have any body.
        /// </summary>
        public void ReregisterEvents()
        {
            UnregisterEvents();
            RegisterEvents();
        }

        #endregion Public methods implementing the IEventProcessor interface

        /// <summary>
        /// Called when a file input is activated; the watcher then finds the system dialog, hides
        /// it and raises FileUploadSelectionStart.
        /// </summary>
        internal void NotifyFileUploadRequested(IHTMLInputFileElement inputFileElement)
        {
            if (null == inputFileElement)
            {
                throw new ArgumentNullException("inputFileElement");
            }

            // Only one watcher may run at a time; a pending one is cancelled and waited for before
            // the element is replaced.
            if (IsFileUploadDialogWatcherRunning)
            {
                log.Debug("File upload dialog watcher has already started, stopping the current.");
                StopFileUploadDialogWatcher();
            }

            currentInputFileElement = inputFileElement;
            afterWorkCompletedAction = OnFileUploadSelectionStart;
            DoStartFileUploadDialogWatcherInternal();
        }

        /// <summary>
        /// Needs both a found dialog handle and a current input element, otherwise it throws before
        /// touching the dialog.
        /// </summary>
        public void OnFileUploadSelectionEnd(string fullname)
        {
            if (currentFileUploadDialogHandle == IntPtr.Zero)
            {
                throw new InvalidOperationException("File upload dialog handle is empty.");
            }
            if (currentInputFileElement == null)
            {
                throw new InvalidOperationException("currentInputFileElement");
            }

            // The dialog is filled and confirmed before the file is checked, so an unreadable path
            // still closes the dialog but records no step.
            PerformInputFileSelection(currentFileUploadDialogHandle, fullname);
            var originalFile = GetFileInfo(fullname);
            if (originalFile == null) return;
            if (FileUploadSelectionEnd != null)
            {
                FileUploadSelectionEnd(this, new EventArgs<FileUploadEventArgs>(new FileUploadEventArgs
                    {
                        FileName = originalFile.Name,
                        FullName = originalFile.FullName,
                        FileSize = originalFile.Length
                    }));
            }
            FileInfo backupFileInfo;
            // The backup runs asynchronously; the out value is not used here, and the recorded
            // step is raised later from BackupFileCompleted.
            BackupFileForUpload(originalFile, out backupFileInfo);
        }

        /// <summary>
        /// Throws ArgumentException if no dialog handle has been found yet.
        /// </summary>
        public void OnCancelFileUploadSelection()
        {
            currentInputFileElement = null;
            PerformCancelFileUploadDialog(currentFileUploadDialogHandle);
        }

        /// <summary>
        /// Pausing only sets a flag; the copy loop blocks at its next chunk, so at most one more 64
        /// KB chunk may be written.
        /// </summary>
        public void PauseFileUploadBackup()
        {
            if (continueBackupEvent == null)
            {
                log.Error("There is no running backup at the moment.");
                throw new InvalidOperationException("There is no running backup at the moment.");
            }
            // The wait handle is reset, so a pause after a continue blocks again.
            if (!isBackupPaused)
            {
                continueBackupEvent.Reset();
                isBackupPaused = true;
            }
        }

        public void ContinueFileUploadBackup()
        {
            if (continueBackupEvent == null)
            {
                log.Error("There is no running backup at the moment.");
                throw new InvalidOperationException("There is no running backup at the moment.");
            }
            isBackupPaused = false;
            continueBackupEvent.Set();
        }

        /// <summary>
        /// Setting the event wakes a paused worker so it can see the cancellation; without it a
        /// paused backup would never finish.
        /// </summary>
        public void StopFileUploadBackup()
        {
            if (continueBackupEvent == null)
            {
                log.Error("There is no running backup at the moment.");
                throw new InvalidOperationException("There is no running backup at the moment.");
            }
            if (backupWorker.IsBusy)
            {
                backupWorker.CancelAsync();
            }
            isBackupPaused = false;
            continueBackupEvent.Set();
        }

        /// <summary>
        /// Used on replay: the dialog, once found, is filled with the given backup path instead of
        /// raising selection events.
        /// </summary>
        public void StartFileUploadDialogWatcher(string backupFullName)
        {
            currentBackupFullName = backupFullName;
            afterWorkCompletedAction = PerformInputFileSelection;

            DoStartFileUploadDialogWatcherInternal();
        }

        /// <summary>
        /// Blocks the caller while pumping window messages, since the flag is cleared only after
        /// the dialog is filled or cancelled.
        /// </summary>
        public void WaitUntilFileUploadDialogIsClosed()
        {
            while (isSystemFileUploadDialogOpened)
            {
                Thread.Sleep(50);
                Application.DoEvents();
            }
        }

        #region Private methods

        /// <summary>
        /// On action performed.
        /// </summary>
        /// <param name="action">An action that has been performed.</param>
        private void OnActionPerformed(ActionBase action)
        {
            if (ActionPerformed != null)
            {
                ActionPerformed(this, new EventArgs<ActionBase>(action));
            }
        }

        private void OnFileUploadSelectionStart()
        {
            if (FileUploadSelectionStart != null)
            {
                FileUploadSelectionStart(this, new System.EventArgs());
            }
        }

        private void OnFileUploadBackupStart(FileUploadDescription description)
        {
            if (FileUploadBackupStart != null)
            {
                FileUploadBackupStart(this, new EventArgs<FileUploadDescription>(description));
            }
        }

        private void OnFileUploadBackupEnd(FileUploadDescription description)
        {
            if (FileUploadBackupEnd != null)
            {
                FileUploadBackupEnd(this, new EventArgs<FileUploadDescription>(description));
            }
        }

        private void OnFileUploadBackupProgress(int progress)
        {
            if (FileUploadBackupProgress != null)
            {
                FileUploadBackupProgress(this, new EventArgs<int>(progress));
            }
        }

        /// <summary>
        /// An empty name is logged but not rejected; the FileInfo constructor then throws, which is
        /// caught and turned into null.
        /// </summary>
        private FileInfo GetFileInfo(string filename)
        {
            if (string.IsNullOrEmpty(filename))
            {
                log.Error("File name cannot be empty.");
            }

            try
            {
                return new FileInfo(filename);
            }
            catch (Exception ex)
            {
                log.Error("An unexpected error occured when an attemp to get uploaded-file info was made.", ex);
                return null;
            }            
        }

        /// <summary>
        /// Runs on a worker thread; the pause flag and wait handle are shared with the UI thread
        /// without locking.
        /// </summary>
        private void BackupFileWork(object sender, DoWorkEventArgs args)
        {
            var worker = sender as BackgroundWorker;
            var backupData = args.Argument as FileUploadBackupData;
            args.Result = null;
            isBackupPaused = false;
            // The wait handle is created here, so the pause, continue and stop calls throw until
            // the worker has started.
            continueBackupEvent = new ManualResetEvent(false);

            try
            {
                using (var fileStream = backupData.OriginalFileInfo.OpenRead())
                {
                    using (var backupFileStream = backupData.BackupFileInfo.OpenWrite())
                    {
                        // A long byte count, so files past 2 GB report the right progress.
                        long readBytesSum = 0;
                        int readBytes;
                        byte[] buffer = new byte[copyFileBufferLength];
                        do
                        {
                            if (isBackupPaused) { continueBackupEvent.WaitOne(); }
                            if (worker.CancellationPending) { args.Cancel = true; return; }
                            readBytes = fileStream.Read(buffer, 0, copyFileBufferLength);
                            if (readBytes > 0)
                            {
                                backupFileStream.Write(buffer, 0, readBytes);
                                readBytesSum += readBytes;
                            }
                            // An empty file reports 100; otherwise, for example, 65536 of 262144
                            // bytes gives 25.
                            int progress = (backupData.OriginalFileInfo.Length == 0) ? 100 :
                                (int)(((decimal)readBytesSum / (decimal)backupData.OriginalFileInfo.Length) * 100);
                            worker.ReportProgress(progress);
                        } while (readBytes >= copyFileBufferLength);
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are returned as the result instead of thrown, so the completed handler
                // can record them on the description.
                args.Result = ex;
            }
        }

        private void BackupFileProgressChanged(object sender, ProgressChangedEventArgs args)
        {
            OnFileUploadBackupProgress(args.ProgressPercentage);
        }

        private void BackupFileCompleted(object sender, RunWorkerCompletedEventArgs args, FileUploadBackupData backupData)
        {
            // Cleared first so the pause, continue and stop calls throw once the backup has ended
            // (not when an earlier backup ends while a later one still runs).
            if (sender == backupWorker)
            {
                continueBackupEvent = null;
            }
            bool successful = true;
            if (args.Cancelled)
            {
                log.Debug("Backup of file for upload has been cancelled.");
                successful = false;
            }
            else
            {
                var exception = args.Result as Exception;

                if (exception != null)
                {
                    backupData.FileUploadDescription.Error = exception;
                    log.Error("An unexpected error occured during backup of uploaded file.", exception);
                    successful = false;
                }
            }

            // The end event fires on success, cancel and error; listeners tell them apart by the
            // description's Error.
            OnFileUploadBackupEnd(backupData.FileUploadDescription);
            if (!successful)
            {
                // A failed or cancelled backup leaves no partial file and records no upload step.
                DeleteBackupFile(backupData.BackupFileInfo.FullName);
                return;
            }

            var action = new ActionFileUpload()
                             {
                                 FullName = backupData.OriginalFileInfo.FullName,
                                 FileSize = backupData.OriginalFileInfo.Length,
                                 BackupFullName = backupData.BackupFileInfo.FullName
                             };

            OnActionPerformed(action);
        }

        /// <summary>
        /// Crates background worker and start it to copy file provided.
        /// </summary>
        /// <param name="originalFileInfo">File to make backup of.</param>
        /// <param name="backupFileInfo">Backup file the original file is copied to.</param>
        private void BackupFileForUpload(FileInfo originalFileInfo, out FileInfo backupFileInfo)
        {
            // The backup goes to a temporary path built from the original file name.
            backupFileInfo = new FileInfo(FileHelper.GetTempFilePath(originalFileInfo.Name));
            var fileUploadDescription = new FileUploadDescription()
            {
                FileName = originalFileInfo.Name,
                FileSize = originalFileInfo.Length
            };
            OnFileUploadBackupStart(fileUploadDescription);

            currentBackupData = new FileUploadBackupData()
                                    {
                                        OriginalFileInfo = originalFileInfo,
                                        BackupFileInfo = backupFileInfo,
                                        FileUploadDescription = fileUploadDescription,
                                    };
            // A new worker is made per backup; an earlier worker's handlers stay attached to that
            // worker alone.
            backupWorker = new BackgroundWorker()
                               {
                                   WorkerSupportsCancellation = true,
                                   WorkerReportsProgress = true
                               };
            backupWorker.DoWork += new DoWorkEventHandler(BackupFileWork);
            backupWorker.ProgressChanged += new ProgressChangedEventHandler(BackupFileProgressChanged);
            // The completion gets this backup's data, which a later backup replaces in currentBackupData.
            var backupData = currentBackupData;
            backupWorker.RunWorkerCompleted += (sender, args) => BackupFileCompleted(sender, args, backupData);
            backupWorker.RunWorkerAsync(currentBackupData);
        }

        /// <summary>
        /// Deletes backup file from the temporary directory.
        /// </summary>
        /// <param name="backupFileName">Backup file fullname.</param>
        private void DeleteBackupFile(string backupFileName)
        {
            try
            {
                if (File.Exists(backupFileName))
                {
                    log.DebugFormat("Deleting backup file '{0}'.", backupFileName);
                    File.Delete(backupFileName);
                }
                else
                {
                    log.WarnFormat("Backup file '{0}' doesn't exist.", backupFileName);
                }
            }
            catch (Exception exc)
            {
                log.Error(string.Format("An unexpected error occured during deleting backup file '{0}'.", backupFileName), exc);
            }
        }

        /// <summary>
        /// Starts a background worker watching whether a file upload dialog appears.
        /// </summary>
        private void DoStartFileUploadDialogWatcherInternal()
        {
            if (IsFileUploadDialogWatcherRunning)
            {
                log.Debug("File upload dialog watcher has already started, stopping the current.");
                StopFileUploadDialogWatcher();
            }

            // The handle is cleared so a stale dialog from an earlier watch cannot be filled.
            currentFileUploadDialogHandle = IntPtr.Zero;

            // The watcher is made once and reused; its handlers are attached only at creation so
            // they never double up.
            if (fileUploadDialogWatcher == null)
            {
                fileUploadDialogWatcher = new BackgroundWorker
                                                {
                                                    WorkerReportsProgress = false,
                                                    WorkerSupportsCancellation = true
                                                };

                fileUploadDialogWatcher.DoWork += DoWaitForFileUploadDialog;
                fileUploadDialogWatcher.RunWorkerCompleted += FileUploadDialogWatchCompleted;
            }

            fileUploadDialogWatcher.RunWorkerAsync();
        }

        /// <summary>
        /// Pumps messages while waiting, since RunWorkerCompleted is raised on the UI thread and
        /// IsBusy depends on it.
        /// </summary>
        private void WaitUntilWatcherIsStopped()
        {
            while (fileUploadDialogWatcher.IsBusy)
            {
                Thread.Sleep(50);
                Application.DoEvents();
            }
        }

        /// <summary>
        /// Tries to stop a watcher started previously (StartFileUploadDialogWatcher method).
        /// </summary>
        private void StopFileUploadDialogWatcher()
        {
            if (!IsFileUploadDialogWatcherRunning)
            {
                log.Debug("File upload dialog watcher is not running.");
                return;
            }

            fileUploadDialogWatcher.CancelAsync();
            WaitUntilWatcherIsStopped();
        }

        /// <summary>
        /// A method keeping a background worker (fileUploadDialogWatcher) in a loop
        /// until a file upload dialog appears or the worker is cancelled.
        /// The found file upload dialog window handle is returned as the worker result.
        /// </summary>
        private void DoWaitForFileUploadDialog(object sender, DoWorkEventArgs e)
        {
            IntPtr uploadWindowHandle;
            do
            {
                // Checked every 50 ms until the dialog is found or the watch is cancelled.
                if (fileUploadDialogWatcher.CancellationPending)
                {
                    e.Cancel = true;
                    return;
                }
                else if (TryGetFileUploadDialogWindow(out uploadWindowHandle))
                {
                    e.Result = uploadWindowHandle;
                }
                Thread.Sleep(50);
            }
            while (uploadWindowHandle == IntPtr.Zero);
        }

        /// <summary>
        /// This event handler is from a background worker watching if a file upload dialog appears.
        /// It saves the dialog handle and hides the dialog.
        /// </summary>
        private void FileUploadDialogWatchCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // On cancel the handle stays zero and the follow-up action is skipped.
            if (!e.Cancelled)
            {
                currentFileUploadDialogHandle = (IntPtr)e.Result;
                // The dialog is hidden at once so the user never sees it; the chosen follow-up
                // then drives it.
                NativeMethods.HideWindow(currentFileUploadDialogHandle);
                if (afterWorkCompletedAction != null)
                {
                    afterWorkCompletedAction();
                }
            }
        }

        /// <summary>
        /// Checks which windows are opened at a moment and searches for a file upload dialog window over them.
        /// </summary>
        private bool TryGetFileUploadDialogWindow(out IntPtr uploadWindowHandle)
        {
            uploadWindowHandle = IntPtr.Zero;
            // A dialog is recognised only by its window style in hex, not by its title; the first
            // open window matching any of these styles is taken.
            var expectedStyles = new List<string>
                                     {
                                         "96CC20C4",
                                         "96CC02C4",
                                         "97CC02C4"
                                     };

            foreach (var pair in NativeMethods.GetOpenWindows(true))
            {
                var handle = pair.Key;
                var windowText = pair.Value;

                var style = NativeMethods.GetWindowStyleInHex(handle);
                if (expectedStyles.Contains(style))
                {
                    uploadWindowHandle = handle;
                    // Set here and cleared only when the dialog is confirmed or cancelled through
                    // this class.
                    isSystemFileUploadDialogOpened = true;
                    return true;
                }
            }
            return false;
        }

        private void PerformInputFileSelection()
        {
            if (string.IsNullOrEmpty(currentBackupFullName))
            {
                log.Error("Backup file name is empty.");
                throw new InvalidOperationException("Backup file name is empty.");
            }
            if (currentFileUploadDialogHandle == IntPtr.Zero)
            {
                log.ErrorFormat("File upload dialog handle is empty. Backup file name = '{0}'.", currentBackupFullName);
                throw new InvalidOperationException("File upload dialog handle is empty.");
            }
            PerformInputFileSelection(currentFileUploadDialogHandle, currentBackupFullName);
            // Cleared so the same backup path cannot be filled into a later dialog.
            currentBackupFullName = null;
        }

        /// <summary>
        /// Performs a file selection in the file selecion dialog box.
        /// </summary>
        /// <param name="uploadWindowHandle">
        /// A handle of the file upload dialog window where the selection will be performed.
        /// </param>
        /// <param name="fullname">The full-name of the file to upload.</param>
        private void PerformInputFileSelection(IntPtr uploadWindowHandle, string fullname)
        {
            if (uploadWindowHandle == IntPtr.Zero)
            {
                throw new ArgumentException("Upload window handle cannot be empty.");
            }

            if (string.IsNullOrEmpty(fullname))
            {
                throw new ArgumentException("Filename cannot be empty.");
            }

            // The path is typed into the dialog's Edit child, then OK is clicked, as a user would.
            var editWindowHandle = NativeMethods.GetChildWindowHwnd(uploadWindowHandle, "Edit");
            NativeMethods.SetFocus(editWindowHandle);
            NativeMethods.SendString(editWindowHandle, fullname);

            NativeMethods.PerformClickOnButton(uploadWindowHandle, OkButtonId);
            isSystemFileUploadDialogOpened = false;
        }

        private void PerformCancelFileUploadDialog(IntPtr uploadWindowHandle)
        {
            if (uploadWindowHandle == IntPtr.Zero)
            {
                throw new ArgumentException("Upload window handle cannot be empty.");
            }

            NativeMethods.PerformClickOnButton(uploadWindowHandle, CancelButtonId);
            isSystemFileUploadDialogOpened = false;
        }
        #endregion Private methods

        private class FileUploadBackupData
        {
            public FileInfo OriginalFileInfo { get; set; }
            public FileInfo BackupFileInfo { get; set; }
            public FileUploadDescription FileUploadDescription { get; set; }
        }
    }
}
