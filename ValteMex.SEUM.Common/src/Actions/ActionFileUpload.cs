/*
 * Upload action that carries a chosen file's path, size and bytes, and can move those bytes into a
 * temp backup file so they are later read from disk. BackupFileForUpload writes Data to a temp
 * path and sets BackupFullName, which switches IsBackedUp on. From then on GetUploadFileData reads
 * from that file instead of Data, and DoDisposeInternal deletes the file and its directory. A
 * backup needs Data loaded first, and both readers of BackupFullName rely on it staying set until
 * disposal.
 */
using System.IO;
using ValteMex.SEUM.Common.Helpers;

namespace ValteMex.SEUM.Common.Actions
{
    public class ActionFileUpload : ActionBase
    {
        /// <summary>
        /// These feed ToString, with the backup suffix added when IsBackedUp, and Description; for
        /// FullName C:\docs\a.txt and size 10 the first gives "&lt;base&gt; FileName 'a.txt',
        /// FullName 'C:\docs\a.txt', FileSize 10 bytes."
        /// </summary>
        private const string toStringTextFormat = "{0} FileName '{1}', FullName '{2}', FileSize {3} bytes.";
        private const string backedUpTextFormat = "Backed up into BackupFullName '{0}'.";
        private const string descriptionTextFormat = "Choose \"{0}\" for upload.";

        public string FullName { get; set; }

        public string FileName
        {
            get
            {
                return Path.GetFileName(FullName);
            }
        }

        public long FileSize { get; set; }

        public string BackupFullName { get; set; }

        /// <summary>
        /// Any non-empty BackupFullName counts as backed up, whether or not the file still exists
        /// on disk.
        /// </summary>
        public bool IsBackedUp { get { return !string.IsNullOrEmpty(BackupFullName); } }

        public byte[] Data { get; set; }

        public ActionFileUpload() : base(ActionType.FileUpload)
        {
        }

        #region ActionBase implementation

        public override string ToString()
        {
            string result = string.Format(toStringTextFormat, base.ToString(), FileName, FullName, FileSize);

            if (IsBackedUp)
            {
                result += string.Format(backedUpTextFormat, BackupFullName);
            }

            return result;
        }

        public override string Description
        {
            get
            {
                return string.Format(descriptionTextFormat, FileName);
            }
        }

        public override void Accept(IActionVisitor visitor)
        {
            visitor.Visit(this);
        }

        protected override void DoDisposeInternal()
        {
            if (IsBackedUp)
            {
                try
                {
                    if (File.Exists(BackupFullName))
                    {
                        _log.DebugFormat("Deleting backup file '{0}'.", BackupFullName);

                        File.Delete(BackupFullName);

                        // Removes the directory holding the backup; this non-recursive delete
                        // fails if anything else is in it, and that failure is only logged.
                        Directory.Delete(Path.GetDirectoryName(BackupFullName));
                    }
                    else
                    {
                        _log.WarnFormat("Backup file '{0}' doesn't exist.", BackupFullName);
                    }
                }
                catch (System.Exception ex)
                {
                    _log.Error(string.Format("An unexpected error occured during deleting backup file '{0}'.", BackupFullName), ex);
                }
            }
        }

        #endregion

        /// <summary>
        /// Prefers the backup file once one is recorded, logging and rethrowing read errors;
        /// otherwise returns Data as it is, which may be null.
        /// </summary>
        public byte[] GetUploadFileData()
        {
            if (IsBackedUp)
            {
                try
                {
                    _log.DebugFormat("Reading data from the temp file '{0}'.", BackupFullName);

                    using (FileStream tempFileStream = new FileStream(BackupFullName, FileMode.Open, FileAccess.Read))
                    {
                        // Allocate memory
                        byte[] tempData = new byte[tempFileStream.Length];

                        // Read all data from the local file
                        // with assumption that 'file size' is small enough
                        tempFileStream.Read(tempData, 0, tempData.Length);

                        return tempData;
                    }
                }
                catch (System.Exception ex)
                {
                    _log.Error("An unexpected error occured during reading backup file.", ex);

                    throw;
                }
            }

            return Data;
        }

        public bool BackupFileForUpload()
        {
            // Already backed up
            if (IsBackedUp)
            {
                return true;
            }

            // Nothing has been loaded
            if (Data == null)
            {
                // Thrown outside the try, so the caller gets this exception rather than a false
                // result.
                throw new System.InvalidOperationException("Data wasn't loaded.");
            }

            try
            {
                string tempFullName = FileHelper.GetTempFilePath(Path.GetFileName(FullName));

                _log.DebugFormat("Writing upload file data into a created temp file '{0}'.", tempFullName);

                // FileMode.Open requires the temp path to exist already; if it does not, the
                // exception is logged and false is returned.
                using (FileStream tempFileStream = new FileStream(tempFullName, FileMode.Open, FileAccess.Write))
                {
                    tempFileStream.Write(Data, 0, Data.Length);
                }

                // Set only after the write completes, so a failed write leaves IsBackedUp false
                // and a later call tries again.
                BackupFullName = tempFullName;

                return true;
            }
            catch (System.Exception ex)
            {
                _log.Error("An unexpected error occured during saving backup file.", ex);

                return false;
            }
        }
    }
}
