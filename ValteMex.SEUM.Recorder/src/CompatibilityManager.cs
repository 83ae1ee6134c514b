/*
 * Decides at startup whether this recorder may keep working with the server it connects to.
 * CheckCompatiblity fetches the server's compatibility model through the connection. It compares
 * the model's API version with a local one, and its latest recorder version with the file version
 * of this assembly. A different API version offers a download and then asks the application to
 * exit. A newer server-side recorder version only offers the download, and login goes on.
 */
using System;
using System.Diagnostics;
using System.Windows.Forms;
using ValteMex.Logging;
using ValteMex.SEUM.Common.Models;

namespace ValteMex.SEUM.Recorder
{
    class CompatibilityManager
    {
        private static readonly Log _log = new Log();
        private readonly OrionConnection _connection;

        public CompatibilityManager(OrionConnection connection)
        {
            _connection = connection;
        }

        public bool CheckCompatiblity()
        {
            var recorderVersion = GetRecorderVersion();
            var compatibility = _connection.GetRecorderCompatibility(); //online model

            // The local API version is 1 unless the RecorderApiVersionOverride setting holds
            // anything other than -1; a setting of 2, for example, makes the check require server
            // API version 2.
            int localApiVersion = 1;
            if (Properties.Settings.Default.RecorderApiVersionOverride != -1)
            {
                localApiVersion = Properties.Settings.Default.RecorderApiVersionOverride;
            }

            // A null model skips both comparisons entirely, so the caller proceeds as if
            // compatible.
            if (compatibility == null)
            {
                _log.WarnFormat("Unable to determine server compatiblity.  Let's let them continue and hope for the best :)");
                return true; //can't tell, continue to login
            }

            _log.InfoFormat("Comparing compatiblity.\r\n  Server API Version: {0}.\r\n  Latest Recorder Version: {1}\r\n  Local API Version: {2},\r\n  Local Recorder Version: {3}",
                compatibility.ApiVersion, compatibility.LatestVersion, localApiVersion, recorderVersion);
        
            // Application.Exit is requested inside ShowNotCompatibleMessageAnQuit, but false is
            // still returned so the caller can stop its own login flow.
            if (localApiVersion != compatibility.ApiVersion)
            {
                _log.DebugFormat("API Versions do not match.  Don't allow login.");
                ShowNotCompatibleMessageAnQuit();
                return false;
            }

            if (compatibility.LatestVersion > recorderVersion)
            {
                _log.DebugFormat("There is an upgrade available.  Let the user upgrade if they want.");
                ShowUpgradeAvailableMessage();                
            }

            return true;
        }

        void ShowUpgradeAvailableMessage()
        {
            if (UIUtilities.ShowQuestion("There is a newer version of the Recorder available.  Would you like to download it now?", "Upgrade Available") == DialogResult.Yes)
                DownloadRecorder();
        }

        void ShowNotCompatibleMessageAnQuit()
        {
            if (UIUtilities.ShowQuestion("This version of the Recorder is not compatible with the server you are connecting to.  Would you like to download a compatible version now?", "Incompatible Server") == DialogResult.Yes)
                DownloadRecorder();

            Application.Exit();
        }

        void DownloadRecorder()
        {
            var url = _connection.GetWebsiteUrl("/Orion/SEUM/Installers/DownloadRecorder.aspx");
            Process.Start(url);
        }

        Version GetRecorderVersion()
        {
            var versionInfo = System.Diagnostics.FileVersionInfo.GetVersionInfo(this.GetType().Assembly.Location);
            Version v;
            TryParseVersion(versionInfo.FileVersion, out v);
            return v;
        }

        static bool TryParseVersion(string versionString, out Version version)
        {
            try
            {
                version = new Version(versionString);
                return true;
            }
            catch (Exception) { }

            version = new Version(0, 0, 0, 0);
            return false;
        }
    }
}
