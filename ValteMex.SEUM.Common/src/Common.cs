/*
 * Shared contracts of the SEUM common layer. Licensing interfaces report limits and key state, and
 * IBrowser covers dialog handlers, navigation results, pending requests, screenshots, downloads,
 * cookies, cache and upload dialogs. A callback type handles business-layer exceptions, EventType
 * fixes numeric event identifiers and FileAttributeRelation lists comparison operators. Only
 * declarations live here.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Runtime.Remoting;
using System.ServiceModel;
using ValteMex.SEUM.Common.DialogHandlers;
using ValteMex.SEUM.Common.Native;
using ValteMex.Logging;
using ValteMex.Licensing.Framework;
using ValteMex.Orion.Core.Common;

namespace ValteMex.SEUM.Common
{
    /// <summary>
    /// License state for the product: key type flags, expiry and remaining time, plus GetLicense
    /// for the underlying IProductLicense.
    /// </summary>
    public interface ILicensing
    {
        int LicenseLimit { get; set; }

        bool IsEvaluationOrTempKey { get; }

        bool IsOldExpiredMaintenance { get; }

        bool Expired { get; }

        int TimeRemaining { get; }

        bool HasValidLicense { get; }

        bool IsEvaluation { get; }

        IProductLicense GetLicense();
    }

    /// <summary>
    /// Builds on an ILicensing with monitor-level counts; the Display properties are string
    /// companions of the int counts.
    /// </summary>
    public interface ILicenseManager
    {
        int LicenseLimit { get; set; }

        string LicenseLimitDisplay { get; }

        ILicensing Licensing { get; }

        int UnlicensedMonitorCount { get; }

        /// <summary>
        /// Wraps licensed monitor count by subtracting monitors from limit if there are any.
        /// </summary>
        int AvailableMonitorLicenses { get; }

        string AvailableMonitorLicensesDisplay { get; }

        bool IsMonitorLicensed(int monitorId);

        void Refresh();
    }

    public interface IBrowser
    {
        /// <summary>
        /// Dialog handlers come in two kinds: one-time handlers added per expected dialog, carrying
        /// credentials, a cancel flag or an int result, and a permanent simple handler with an
        /// explicit add and remove pair.
        /// </summary>
        void AddOneTimeAuthenticationDialogHandler(string username, string password, bool cancel);
        void AddOneTimeDialogHandler(int result);
        void AddPermanentSimpleDialogHandler();
        void RemovePermanentSimpleDialogHandler();
        object NativeBrowser { get; }

        IntPtr Handle { get; }

        string DocumentSource { get; }

        bool IsAdvancedRecordingModeEnabled { get; }

        bool LastNavigationSuccessful { get; }

        int LastNavigationStatusCode { get; }

        void BeginPlayback();

        void EndPlayback();

        void BeginNewActionPlayback();

        void Unregister();

        // Pending requests
        bool IsRequestPending { get; }

        DateTime LastRequestChange { get; }

        IEnumerable<BrowserRequest> GetPendingRequests();

        // Screenshots
        TimeSpan PageLoadDuration { get; }

        Stream GetPageScreenshotStream();

        // File Downloads
        event EventHandler<EventArgs<FileDownloadDescription>> FileDownloadStart;
        event EventHandler<EventArgs<FileDownloadDescription>> FileDownloadEnd;
        event EventHandler<EventArgs<int>> FileDownloadProgress;

        bool IsFileDownloadPending { get; }

        FileDownloadDescription GetLastFileDownload();

        bool WasFileDownload();

        /// <summary>
        /// maxDownloadSize is nullable, so implementations have to accept a call with no size
        /// given.
        /// </summary>
        void SetFileDownload(bool doDownload, long? maxDownloadSize);

        void CancelFileDownload();

        // Cookies
        void ClearCookies();

        // Cache
        void ClearCache();

        // Cookies privacy
        void SetCookiesPrivacyTemplate(PrivacyTemplate template);

        PrivacyTemplate GetCookiesPrivacyTemplate(PrivacyType type);

        // File Uploads
        void StartFileUploadDialogWatcher(string backupFullName);

        void WaitUntilFileUploadDialogIsClosed();
    }

    /// <summary>
    /// Handling exceptions from business layer
    /// </summary>
    /// <param name="ex">Thrown exception</param>
    public delegate void HandleBusinessLayerException(Exception ex);

    /// <summary>
    /// Identifiers run contiguously from 6100 to 6115, grouped by region into error, warning, ok
    /// and information; every value is explicit, so reordering members does not change them.
    /// </summary>
    public enum EventType
    {
        #region Error
        TransactionDown = 6100,
        #endregion

        #region Warning
        TransactionCritical = 6101,
        TransactionWarning = 6102,
        #endregion

        #region Ok
        TransactionUp = 6103,

        TransactionEnabled = 6104,

        TransactionDisabled = 6105,
        #endregion

        #region Information
        TransactionUnknown = 6106,

        TransactionCreated = 6107,

        TransactionRemoved = 6108,

        AgentAdded = 6109,

        AgentRemoved = 6110,

        AgentUnavailable = 6111,

        AgentAvailable = 6112,

        ServiceStarted = 6113,

        ServiceStopped = 6114,

        Licensing = 6115
        #endregion
    }

    /// <summary>
    /// Only Equals is given a value, so the rest count up in declaration order: Contains is 1 and
    /// SmallerOrEqual is 7; inserting a member shifts every value after it.
    /// </summary>
    public enum FileAttributeRelation
    {
        Equals = 0,
        Contains,
        StartsWith,
        EndsWith,
        
        Greater,
        Smaller,
        GreaterOrEqual,
        SmallerOrEqual
    }
}
