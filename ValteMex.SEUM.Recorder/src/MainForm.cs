/*
 * Builds the recorder's main window, which hosts an embedded web browser for recording and
 * replaying web transactions and a monitoring tab. The constructor wires events, hooks global
 * exception handlers, gives the client a persistent identifier and, when the libraries are
 * present, starts optional network tracing. The Load handler then runs startup in a fixed order:
 * environment checks that may prompt the user, creating the browser, checks that depend on the
 * browser, player and monitoring setup, an initial blank navigation, an optional recording given
 * at startup, and the startup page. Later helpers report browser privacy and file-type integration
 * problems through message boxes and can change those settings once the user agrees.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using Microsoft.Win32;
using ValteMex.Logging;
using ValteMex.SEUM.Browser;
using ValteMex.SEUM.Common;
using ValteMex.SEUM.Common.Exceptions;
using ValteMex.SEUM.Common.Fiddler;
using ValteMex.SEUM.Common.FileTypes;
using ValteMex.SEUM.Common.Helpers;
using ValteMex.SEUM.Common.IESecurity;
using ValteMex.SEUM.Common.Native;
using ValteMex.SEUM.Common.Player;
using ValteMex.SEUM.Player.WatiN.Configuration;
using ValteMex.SEUM.Recorder.Components;
using ValteMex.SEUM.Recorder.Configuration;
using ValteMex.SEUM.Recorder.Properties;
using ListView = System.Windows.Forms.ListView;
using Timer = System.Windows.Forms.Timer;

namespace ValteMex.SEUM.Recorder
{
    public partial class MainForm : Form
	{
		#region Constants
		/// <summary>
		/// Format string whose {0} is filled with a recording identifier to build a relative admin
		/// path.
		/// </summary>
		private const string AddNewMonitorUrl = "/Orion/SEUM/Admin/Add/Default.aspx?recordingId={0}";
		private const string saveUnsavedRecordingLabel = "Save changes to '{0}' before starting a new recording?";
		private const string elementForLastActionNotFoundQuestion = "Element for last action was not found on the page.\nDo you want to skip this action and try to continue?";
		private const string elementNotFoundCaption = "Element not found";
		private const string lastNavigationActionLeadsToDifferentPageQuestion = "It seems that last navigation action lead to different page than was recorded.\nDo you want this navigation to be fixed so it always points to exact recorded URL and run this playback again?";
		private const string navigationErrorCaption = "Navigation error";
		private const string includeFailedPlaybackContentToResultsQuestion = "May we include the contents of the web page on which the playback failed when submitting the results to ValteMex?";
		private const string submitCaption = "Submit";
		/// <summary>
		/// The {0:0.##} format keeps at most two decimals and drops trailing zeros, so 3.456
		/// seconds shows as "Run completed in 3.46 seconds" and 2.0 as "Run completed in 2
		/// seconds".
		/// </summary>
		private const string runCompletedInfo = "Run completed in {0:0.##} seconds";
		private const string runFailedText = "Run failed: {0}.";
		private const string reasonText = "Reason: {0}";
		private const string reasonWithNavigationText = "Reason: Navigation to {0} failed with status {1} - {2}.";
		private const string runFailedError = "Run failed";
		private const string errorDuringPlaybackError = "Error occured during playback. {0}. Try to restart appliction.";
		private const string downloadingFileTitle = "Downloading file";
		private const string downloadingFileMessage = "Downloading file '{0}'";
		private const string downloadingCancelQuestion = "Cancelling file download will stop whole playback. Do you really want to cancel current file download?";
		private const string undoLastActionQuestion = "Undoing action may cause inconsistency in recording. Do you really want to undo last action?";
		private const string untitledPageTitle = "Untitled page";
		/// <summary>
		/// Placeholders are the current step number and the total step count, for example "Step 3
		/// of 10".
		/// </summary>
		private const string playingStepXofY = "Step {0} of {1}";
        private const string saveChangesBeforeExitQuestion = "Save changes to '{0}' before quit?";
        private const string connectedToLabel = "Connected to {0}";
		private const string offlineLabel = "Offline";
		private const string readyStatusLabel = "Ready";
		private const string doneStatusLabel = "Done";
		private const string unableToOpenOrionWebsite = "Unable to open Orion website.";
		private const string connectToAnotherOrionQuestion = "Do you really want to connect to other Orion server?";
		private const string disconnectQuestion = "Do you really want to disconnect from '{0}'?";
        private const string emptyRecordingsCantBeSave = "Empty recording can't be saved.";
        private const string saveQuestion = "All existing playbacks for this recording will be updated. Do you want to continue?";
        private const string savedMessageFormat = "Recording '{0}' was successfully saved.";
		private const string newerRecordingMessage = "Recording on Orion server is newer than current recording. Do you really want to override newer recording with this version?";
		private const string browserNavigateErrorMessage = "Navigation error was detected. If current page is not loaded correctly, please start recording again to ensure result is correct.";
		private const string chooseFileForUploadTitle = "Choose file for upload";
		private const string backupOfFileForUploadTitle = "Backing up file";
		private const string backupOfFileForUploadMessage = "Backing up file '{0}'";
		private const string backupOfFileForUploadCancelQuestion = "Cancelling backup of file for upload will stop whole playback. Do you really want to cancel current backup?";
		private const string errorOccurredDuringBackupMessage = "Error occured during backup of file for upload. Recording will be stopped.";
		/// <summary>
		/// The {0} placeholder takes the name of what is being exported; this and the two related
		/// strings share that naming.
		/// </summary>
		private const string encryptionQuestion = "Do you want to password protect {0}?\r\n\r\nPassword protected recordings cannot be imported without the correct password.";
		private const string encryptionDialogDescription = "This password will be required to import {0}.";
		private const string noEncryptionWarning = "No password was provided. Recording will be exported unprotected.";
		private const string decryptionDialogDescription = "{0} is password protected. Enter the password.";
		private const string decryptionHelpUrl = @"http://www.vendor.example/NetPerfMon/ValteMex/default.htm?context=ValteMex&file=OrionSEUMAGRecordingsManagingImporting.htm";
		private const string noDecryptionWarning = "Recording can't be imported without correct password.";
		private const string invalidPasswordError = "The password is incorrect.";
		private const string actionMustBeSelectedWarning = "Action must be selected.";
		/// <summary>
		/// The three placeholders are the current first-party setting, the current third-party
		/// setting and the desired setting; the third is used twice, in the recommended "x/x" pair.
		/// CheckCookiesSettings fills them through PrivacySettingToString.
		/// </summary>
		private const string invalidCookiesSettings = "Your privacy settings are set to higher value than recommended.\r\nCurrent setting is {0} (first party) / {1} (third party).\r\nThis may block some cookies and recording may fail. Do you want to automatically set privacy settings to recommended values {2}/{2}?";
		private const string supressCookiesWarning = "Do you want to supress warning about privacy settings? If you click 'Yes', you won't be notified about incorrect settings and you have to manage them manually.";
		/// <summary>
		/// Shown by CheckCookiesSettings when either privacy setting reads back as the no-cookies
		/// template; {0} is the desired template's display name.
		/// </summary>
		private const string unableToLoadCookieSettings = "Can't read the Microsoft Internet Explorer privacy settings. Verify your privacy settings are set to {0}.";
		private const string unableToSetCookieSettings = "Can't set Microsoft Internet Explorer privacy settings. Manually set your privacy settings to {0}.";
		private const string recordingImportFormatError = "File is not a valid recording and can't be opened.";
        private const string recordingInProgressWarning = "There is a recording in progress. Please stop the recording before quitting.";
        private const string invalidIESecuritySettings = "Your Windows Internet Explorer security level is too high to ensure correct operation of the Web Transaction Watcher.\r\n\r\nDo you want to automatically lower the security settings to the recommended default level?";
		/// <summary>
		/// The {0} placeholder receives the list built by GetFileTypeDescriptions, one " -
		/// description" line per file type.
		/// </summary>
		private const string browserIntegrationQuestion = "These document types are integrated and displayed in browser.\r\nDownloading of those types will not work correctly.\r\n\r\n{0}\r\nDo you want to disable browser integration for those document types?";
		private const string browserIntegrationDisablingFailedWarning = "Unable to disable browser integration for these document types:\r\n\r\n{0}\r\nPlease do it manually.";
		private const string saveDeletedRecordingAsNewQuestion = "Unable to update existing recording. Recording was probably deleted.\r\n\r\nDo you want to save it as a new recording?";
		/// <summary>
		/// Interval of the timer that LoadCommonSettings starts when the window is top-most: 10000
		/// ms, a tick every 10 seconds.
		/// </summary>
		private const int topMostTimerPeriodMs = 10000;

		/// <summary>
		/// Value name and HKCU key path that LoadCommonSettings reads and writes to keep the
		/// autostart setting and the Windows Run entry in agreement.
		/// </summary>
		private const string RegValName = "ValteMex WTW";
		private const string RegRunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
		#endregion

		private readonly Log log = new Log();
        private SEUMWebBrowser browser;
        private RecordingSequence recording;
		private string currentResultFile;
		private string currentRecordingFile;
        private string previousRecordingFileName;
        private IPlayer player;
        private bool playAgainOnStopEvent;
	    private bool playAgainWithDebug;
        private ProgressDialog progressDialog;
		private readonly Stack<SEUMWebBrowser> browserStack = new Stack<SEUMWebBrowser>();
		private readonly Queue<SEUMWebBrowser> browsersToDisposeQueue = new Queue<SEUMWebBrowser>();
		private bool alreadyFocused;
		private bool refreshBrowserHistoryControlsState = false;
		private readonly ResultsUploader resultsUploader = new ResultsUploader();
		private bool firstLoginFormShown;
		private StartupPageView startUpPage;
		private PlayingRecordingDialog playingRecordingDialog;
		private bool automaticPlaybackInProgress;
		private Stack<Func<bool>> afterPlaybackActionStack;
		private bool isPlaybackPaused;
		private string initialRecordingPath;
		private NetworkRequestsWindow requestsWindow;
		private bool isFileDownloadInNewWindow;
		private IFiddlerLogger fiddlerLogger;

	    private PollingEngine pollingEngine;

        private int _currentTimeType = 60;
        private double _currentTimeValue;

        private bool replayingCommands;
        private List<string> consoleCommands = new List<string>();
        private int commandIndex = -1;
        /// <summary>
        /// Field initializers run before the constructor body, so this stopwatch starts timing as
        /// soon as the form object is created.
        /// </summary>
        private Stopwatch stopwatch = Stopwatch.StartNew();

        #region Controls
        private IContainer components;
        private MenuStrip menuStrip1;
        private ToolStripMenuItem fileToolStripMenuItem;
        private ToolStripMenuItem newRecordingToolStripMenuItem;
        private ToolStripSeparator toolStripMenuItem1;
        private ToolStripMenuItem openToolStripMenuItem;
        private ToolStripSeparator toolStripMenuItem3;
        private ToolStripMenuItem saveAsToolStripMenuItem;
        private ToolStripMenuItem exitToolStripMenuItem;
        private ToolStripMenuItem editToolStripMenuItem;
        private ToolStripMenuItem helpToolStripMenuItem;
        private ToolStripMenuItem toolStripMenuItem5;
        private ToolStripMenuItem undoToolStripMenuItem;
        private ToolStripMenuItem redoToolStripMenuItem;
        private ToolStripSeparator toolStripSeparator1;
        private ToolStripMenuItem recordToolStripMenuItem;
        private ToolStripMenuItem stopToolStripMenuItem;
        private ToolStripMenuItem matchContentToolStripMenuItem;
        private ToolStripSeparator toolStripSeparator2;
        private ToolStripMenuItem playToolStripMenuItem;
        private ToolStripMenuItem debugToolStripMenuItem;
        private ToolStripMenuItem helpToolStripMenuItem1;
        private ToolStripMenuItem thwackUserForumToolStripMenuItem;
        private ToolStripSeparator toolStripSeparator4;
        private ToolStripMenuItem aboutRecorderToolStripMenuItem;
        private ToolTip toolTip;
        private ToolStripSeparator toolStripSeparator7;
        private ToolStripMenuItem saveToolStripMenuItem;
        private TabControl mainTabControl;
        private TabPage recordingTabPage;
        private TabPage monitoringTabPage;
        private ToolStripContainer toolStripContainer1;
        private SplitContainer splitContainer;
        private Panel mainPanel;
        private Panel consolePanel;
        private TextBox consoleBox;
        private ExtendedPanel newWindowNotificationPanel;
        private Label label6;
        private LinkLabel dismissNewWindowNotificationLinkLabel;
        private Label label5;
        private LinkLabel closeNewWindowLinkLabel;
        private PictureBox newWindowNotificationPictureBox;
        private Label newWindowNotificationLabel;
        private Panel closeNewWindowPanel;
        private PictureBox faviconPictureBox;
        private Label pageTitleLabel;
        private PictureBox closeNewWindowButton;
        private Panel playingPanel;
        private Label playingStepsLabel;
        private ProgressBar playingProgressBar;
        private Label label9;
        private Panel recordingPanel;
        private PictureBox pictureBox1;
        private Label label4;
        private Label label3;
        private Label label2;
        private Panel stoppedRecordingPanel;
        private PictureBox pictureBox3;
        private Label label11;
        private PictureBox pictureBox2;
        private Label label7;
        private Label label8;
        private Label label10;
        private Panel gettingStartedPanel;
        private PictureBox pictureBox4;
        private Label label12;
        private Label label13;
        private Label label14;
        private Panel rightPanel;
        private RecordingSequenceView recordingSequenceView;
        private Panel timelineToolbarPanel;
        private Label label1;
        private Panel panel1;
        private RecorderAddressBox addressBox;
        private RecorderToolbarButton goRecorderToolbarButton;
        private PictureBox valtemexLogoPictureBox;
        private RecorderToolbarButton debugRecorderToolbarButton;
        private RecorderToolbarButton playRecorderToolbarButton;
        private RecorderToolbarButton matchContentRecorderToolbarButton;
        private RecorderToolbarButton stopRecorderToolbarButton;
        private RecorderToolbarButton recordRecorderToolbarButton;
        private RecorderToolbarButton refreshRecorderToolbarButton;
        private RecorderToolbarButton forwardRecorderToolbarButton;
        private RecorderToolbarButton backRecorderToolbarButton;
        private ToolStrip standardToolStrip;
        private ToolStripButton newRecordingButton;
        private ToolStripButton openRecordingButton;
        private ToolStripButton saveRecordingButton;
        private ToolStripSeparator toolStripSeparator6;
        private ToolStripButton undoToolStripButton;
        private ToolStripButton redoToolStripButton;
        private Label lblRecordingTitle;
        private CheckBox chbLoop;
        private Button playBtn;
        private ComboBox cbTimeType;
        private Label lblInterval;
        private Label lblSteps;
        private Label lblStatuses;
        private RecordingSequenceView recordingSequenceViewSteps;
        private Label lblNextPolling;
        private Label lbLastPolling;
        private Timer countDownTimer;
        private GroupBox loopGroupBox;
        private ListView lstViewStatus;
        private ColumnHeader columnHeader;
        private ImageList statusImageList;
        private DelayedTextBox tbTime;
        private Panel marketingPanel;
        private Label statusLabel;
        private ToolTip nameTooltip;
        private ColumnHeader columnDate;
        #endregion

		#region Constructor and destructor
		/// <summary>
		/// InitializeComponent must run first because CheckDPI and the event wiring below touch
		/// designer-created controls. ProcessArguments runs before the Load event, so anything it
		/// stores, such as a startup recording path, is already set when MainForm_Load checks it.
		/// </summary>
		public MainForm(IDictionary<string, string> cmdLineArguments)
		{
			InitializeComponent();
            CheckDPI();

			consolePanel.Visible = false;
            StartPosition = FormStartPosition.CenterScreen;

			// The global handlers are attached before the remaining startup steps, so exceptions
			// raised later in construction or on the UI thread reach them; ThreadException covers
			// Windows Forms UI-thread exceptions and UnhandledException covers the rest.
			Application.ThreadException += ApplicationThreadException;
			AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;

			ProcessArguments(cmdLineArguments);
			SetupToolbarImages();

            // A new identifier is generated only when the stored one equals Guid.Empty, then saved
            // at once, so later starts reuse the same value instead of creating another.
            if (Settings.Default.ClientID.Equals(Guid.Empty))
			{
				Settings.Default.ClientID = Guid.NewGuid();
				Settings.Default.Save();
			}

			// All handlers are attached here in the constructor; the Load handler in particular
			// must be attached before the form is shown, or MainForm_Load would never run.
			resultsUploader.UploadComplete += ResultsUploader_UploadComplete;

			closeNewWindowButton.Click += closeNewWindowButton_Click;
			addressBox.TextBox.KeyDown += addressBox_KeyDown;
			addressBox.TextBox.Leave += addressBox_Leave;
			addressBox.TextBox.MouseUp += addressBox_MouseUp;
			addressBox.TextBox.GotFocus += addressBox_GotFocus;
			Load += MainForm_Load;
			VisibleChanged += MainForm_VisibleChanged;
			recordingSequenceView.StepRemoved += recordingSequenceView_StepRemoved;
			recordingSequenceView.ActionRemoved += recordingSequenceView_ActionRemoved;

			// Tracing is optional: any failure while loading or starting it, including a missing
			// type that makes CreateInstance throw, is logged as a warning and startup continues
			// without it.
			try
			{
				// The tracing assembly is loaded by reflection only when FiddlerCore.dll sits in
				// the application directory, so the recorder has no hard dependency on either
				// library.
				if (File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FiddlerCore.dll")))
				{
					log.Debug("FiddlerCore.dll present. Fiddler logging can be used.");

					var fiddlerLoggerAssembly =
						Assembly.LoadFrom(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ValteMex.SEUM.Agent.Tracing.dll"));
					var typeFiddlerLogger = fiddlerLoggerAssembly.GetType("ValteMex.SEUM.Agent.Tracing.FiddlerLogger");
					fiddlerLogger = (IFiddlerLogger) Activator.CreateInstance(typeFiddlerLogger);
				}

				// Tracing starts only when the logger was created and reports that recorder
				// logging is on; trace directory and port come from the recorder configuration.
				if (fiddlerLogger != null && fiddlerLogger.IsLoggingEnabledForRecorder())
				{
					fiddlerLogger.StartTrace(RecorderConfiguration.Instance.TraceDirectory,
					                         RecorderConfiguration.Instance.DefaultFiddlerPort);
				}
			} catch (Exception e)
			{
				log.Warn("Unable to start Fiddler tracing.", e);
			}
		}

	    /// <summary>
	    /// Compares the horizontal DPI with 96, the Windows baseline at 100% scaling; at any other
	    /// value the background images of the listed panels, picture boxes and toolbar buttons are
	    /// stretched to fill their scaled controls. At 96 DPI the designer layouts stay unchanged.
	    /// </summary>
	    private void CheckDPI()
	    {
            // The Graphics object is only needed to read DpiX, so it is disposed straight after
            // that value is taken.
            Graphics graphics = this.CreateGraphics();
            float dpiX = graphics.DpiX;
            graphics.Dispose();
            if (dpiX != 96)
            {
                // user is using not supported DPI
                // fix for closeNewWindowPanel
                this.closeNewWindowPanel.BackgroundImageLayout = ImageLayout.Stretch;
                // fix for playingPanel
                this.playingPanel.BackgroundImageLayout = ImageLayout.Stretch;
                // fix for recordingPanel
                this.recordingPanel.BackgroundImageLayout = ImageLayout.Stretch;
                this.pictureBox1.BackgroundImageLayout = ImageLayout.Stretch;
                this.pictureBox3.BackgroundImageLayout = ImageLayout.Stretch;
                this.pictureBox2.BackgroundImageLayout = ImageLayout.Stretch;
                this.pictureBox4.BackgroundImageLayout = ImageLayout.Stretch;
                // fix for stoppedRecordingPanel
                this.stoppedRecordingPanel.BackgroundImageLayout = ImageLayout.Stretch;
                // fix for gettingStartedPanel
                this.gettingStartedPanel.BackgroundImageLayout = ImageLayout.Stretch;
                // fix for timelineToolbarPanel
                this.timelineToolbarPanel.BackgroundImageLayout = ImageLayout.Stretch;
                // fix for panel1
                this.panel1.BackgroundImageLayout = ImageLayout.Stretch;
                this.valtemexLogoPictureBox.BackgroundImageLayout = ImageLayout.Stretch;
                this.goRecorderToolbarButton.BackgroundImageLayout = ImageLayout.Stretch;
                this.debugRecorderToolbarButton.BackgroundImageLayout = ImageLayout.Stretch;
                this.playRecorderToolbarButton.BackgroundImageLayout = ImageLayout.Stretch;
                this.matchContentRecorderToolbarButton.BackgroundImageLayout = ImageLayout.Stretch;
                this.stopRecorderToolbarButton.BackgroundImageLayout = ImageLayout.Stretch;
                this.recordRecorderToolbarButton.BackgroundImageLayout = ImageLayout.Stretch;
                this.refreshRecorderToolbarButton.BackgroundImageLayout = ImageLayout.Stretch;
                this.forwardRecorderToolbarButton.BackgroundImageLayout = ImageLayout.Stretch;
                this.backRecorderToolbarButton.BackgroundImageLayout = ImageLayout.Stretch;
            }
	    }
		#endregion

		#region Methods
		/// <summary>
		/// Runs on every show or hide of the form. It records that the form has been shown at least
		/// once and, if a network requests window exists, shows it again with this form as its
		/// owner.
		/// </summary>
		private void MainForm_VisibleChanged(object sender, EventArgs e)
		{
			if (!firstLoginFormShown)
			{
				firstLoginFormShown = true;
			}

			if (requestsWindow != null)
			{
				requestsWindow.Show(this);
			}
		}

		/// <summary>
		/// After the base resize handling, the tab control is invalidated so it repaints fully at
		/// the new size.
		/// </summary>
		protected override void OnResize(EventArgs e)
		{
			base.OnResize(e);

			mainTabControl.Invalidate();
		}

		/// <summary>
		/// The order matters: CheckCookiesSettings reads privacy settings through the browser
		/// field, so OpenNewBrowser must run before it, and the IE security and browser-integration
		/// checks run earlier so their changes are in place before the browser is created.
		/// </summary>
		private void MainForm_Load(object sender, EventArgs e)
		{
			CheckIESecuritySettings();
			CheckBrowserIntegrationSetting();
			OpenNewBrowser();
			
			CheckCookiesSettings();
			InitPlayer();
            InitMonitoring();

			LoadCommonSettings();
			SetupControlsState(ButtonConfiguration.Stopped);

			// The address box and the first navigation start at about:blank, giving the browser an
			// empty page before any recording is loaded or the startup page is shown.
			addressBox.Text = "about:blank";
			Navigate(addressBox.Text, false);

			// A startup recording is opened only when a path was supplied; LoadInitialRecording
			// repeats this check and also skips files that do not exist.
			if(!String.IsNullOrEmpty(initialRecordingPath))
			{
				LoadInitialRecording();
			}

			ShowStartupPage();

		    // Marketing content loads asynchronously; WebBug calls LoadMarketingComponents with a
		    // flag telling whether its initialization succeeded.
		    WebBug.Initialize(LoadMarketingComponents);
		}

	    /// <summary>
	    /// The marketing panel stays visible only on one path: initialization succeeded, a manifest
	    /// exists and its "mainview" item is present and valid. Then the image load is started and
	    /// the method returns early, leaving ImageLoaded to show the panel. Every other case hides
	    /// the panel.
	    /// </summary>
	    private void LoadMarketingComponents(bool initialized)
	    {
	        if (initialized)
	        {
                if (WebBug.HasManifest && WebBug.ActionItems.ContainsKey("mainview"))
                {
                    // ContainsKey was checked above, but the stored item may still be null or
                    // invalid, so both are tested before its image is requested.
                    var item = WebBug.ActionItems["mainview"];
                    if (item != null && item.IsValid)
                    {
                        item.LoadImage(ImageLoaded);
                        return;
                    }
                }
	        }
	      
	        marketingPanel.Visible = false;
	    }

	    /// <summary>
	    /// Runs on the image loader's callback, which may not be the UI thread. The stream is
	    /// decoded into an image of its own (an image read from a stream needs the stream for its
	    /// lifetime) and closed here, and every change to the panel is marshalled through
	    /// BeginInvoke.
	    /// </summary>
	    private void ImageLoaded(MemoryStream imageStream, string url)
	    {
            // The copy is made inside the using block because the image loaded from the stream is
            // disposed when the block ends; only the independent Bitmap copy is handed to the UI
            // thread.
            Image img;
            using (Image loaded = Image.FromStream(imageStream))
            {
                img = new Bitmap(loaded);
            }
            imageStream.Close();
            marketingPanel.BeginInvoke((Action)delegate
            {
                marketingPanel.Visible = true;
                // The source URL is kept in the panel's Tag, together with the image it came from.
                marketingPanel.Tag = url;
                if (img != null)
                {
                    marketingPanel.BackgroundImage = img;
                }
            });
	    }

	    /// <summary>
	    /// Keeps the autostart setting and the HKCU Run entry in agreement. If the setting is off,
	    /// it is switched on whenever a Run value already exists. If it is on and the value is
	    /// missing or empty, the value is written. An existing Run value is never removed here.
	    /// The Run key is created when it does not exist yet.
	    /// </summary>
	    private void LoadCommonSettings()
		{
			// A separate 10-second timer is created only when the saved setting makes the window
			// top-most; its ticks are handled by TopMostTimerTick.
			TopMost = Settings.Default.TopMost;
			if (TopMost)
			{
				Timer topMostTimer = new Timer { Interval = topMostTimerPeriodMs, Enabled = true };
				topMostTimer.Tick += TopMostTimerTick;
			}

			if (!Settings.Default.StartOnWindows)
			{
				// CreateSubKey opens the key when it exists and creates it otherwise, and the
				// using block closes it after the single read.
				using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RegRunKey))
					Settings.Default.StartOnWindows = (string)key.GetValue(RegValName, String.Empty) != String.Empty;
			}
			else
			{
				using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RegRunKey))
					if ((string)key.GetValue(RegValName, String.Empty) == String.Empty)
						key.SetValue(RegValName, "\"" + typeof(Settings).Assembly.Location + "\"");
			}

			// Saving here persists any change to StartOnWindows made by the branch above.
			Settings.Default.Save();
		}

		/// <summary>
		/// Application.Exit starts closing all open forms, so this form's closing handlers still
		/// run before the process ends.
		/// </summary>
		private void OnExitMIClick(object sender, EventArgs e)
		{
			Application.Exit();
        }

	    /// <summary>
	    /// Reads the IE security settings wanted by the recorder configuration and prompts only
	    /// when the current ones differ; the settings change only after the user answers Yes, and a
	    /// No leaves them as they are.
	    /// </summary>
	    private void CheckIESecuritySettings()
		{
			log.Debug("Checking IE Security settings");
			var userIESecuritySettings = RecorderConfiguration.Instance.UserIESecuritySettings;

			if (!IESecurityHandler.AreIESecuritySettingsCorrect(userIESecuritySettings))
			{
				if (UIUtilities.ShowAlertQuestion(invalidIESecuritySettings) == DialogResult.Yes)
				{
					IESecurityHandler.EnsureIESecuritySettings(userIESecuritySettings);
				}
			}
		}

	    /// <summary>
	    /// Picks the desired privacy template from configuration and falls back to MEDIUM when the
	    /// configured number is not a defined enum value. It then reads the browser's first- and
	    /// third-party templates and, unless the warning is suppressed, either reports them as
	    /// unreadable or asks to raise them to the desired level.
	    /// </summary>
	    private void CheckCookiesSettings()
		{
			log.Debug("Checking cookies settings");

			PrivacyTemplate desiredCookiesSettings;
			if (!Enum.IsDefined(typeof (PrivacyTemplate), PlayerConfiguration.Instance.CookiesSettings))
			{
				log.WarnFormat("Cookies setting value '{0}' from configuration is invalid. Using PRIVACY_TEMPLATE_MEDIUM.", PlayerConfiguration.Instance.CookiesSettings);
				desiredCookiesSettings = PrivacyTemplate.PRIVACY_TEMPLATE_MEDIUM;
			} else
			{
				desiredCookiesSettings = (PrivacyTemplate) PlayerConfiguration.Instance.CookiesSettings;
			}

			// Both templates are read before the suppression check, so the browser is queried even
			// when no warning will be shown.
			var firstPartyCookies = browser.GetCookiesPrivacyTemplate(PrivacyType.PRIVACY_TYPE_FIRST_PARTY);
			var thirdPartyCookies = browser.GetCookiesPrivacyTemplate(PrivacyType.PRIVACY_TYPE_THIRD_PARTY);

			if (Settings.Default.SupressCookiesWarning)
			{
				log.Debug("Cookies warning is supressed, we don't ask user anything.");
				return;
			}

			// The no-cookies template is treated as a read that could not be done: the user sees
			// the "can't read" error, and no prompt or change follows.
			if (firstPartyCookies == PrivacyTemplate.PRIVACY_TEMPLATE_NO_COOKIES || thirdPartyCookies == PrivacyTemplate.PRIVACY_TEMPLATE_NO_COOKIES)
			{
				UIUtilities.ShowError(String.Format(unableToLoadCookieSettings, PrivacySettingToString(desiredCookiesSettings)));
				return;
			}

			// The check relies on the enum's numeric order: a value below the desired template, or
			// above CUSTOM, on either side triggers the prompt. A value equal to the desired one
			// or between it and CUSTOM counts as acceptable and is only logged.
			if (((int)firstPartyCookies < (int)desiredCookiesSettings) || ((int)thirdPartyCookies < (int)desiredCookiesSettings) ||
				((int)firstPartyCookies > (int)PrivacyTemplate.PRIVACY_TEMPLATE_CUSTOM) ||
				((int)thirdPartyCookies > (int)PrivacyTemplate.PRIVACY_TEMPLATE_CUSTOM))
			{
				var message = String.Format(invalidCookiesSettings, PrivacySettingToString(firstPartyCookies), PrivacySettingToString(thirdPartyCookies), PrivacySettingToString(desiredCookiesSettings));

				if (UIUtilities.ShowAlertQuestion(message) ==
				    DialogResult.Yes)
				{
					log.Debug("User wants to update cookies settings");

					// A PrivacySettingsException from the browser is logged and turned into an
					// error box asking the user to set the template manually; other exception
					// types are not caught here.
					try
					{
						browser.SetCookiesPrivacyTemplate(desiredCookiesSettings);
					} catch (PrivacySettingsException ex)
					{
						log.Error("Unable to set privacy level.", ex);

						UIUtilities.ShowError(String.Format(unableToSetCookieSettings,
						                                    PrivacySettingToString(desiredCookiesSettings)));
					}
				}
				else
				{
					log.Debug("User doesn't want to update cookies settings");

					// Declining the change leads to a second question; answering Yes sets the
					// suppression flag, which makes later calls to this method return before any
					// prompt.
					if (UIUtilities.ShowAlertQuestion(supressCookiesWarning) == DialogResult.Yes)
					{
						log.Warn("User supressed cookies warning");
						Settings.Default.SupressCookiesWarning = true;
					}
				}
			} else
			{
				log.Debug("Cookies settings are in recommended interval. No need to change anything.");
			}
		}

		/// <summary>
		/// Maps each known privacy template to its display text for the messages above; any value
		/// outside the listed cases, which can include the out-of-range values the cookie check
		/// looks for, comes back as "Unknown".
		/// </summary>
		private string PrivacySettingToString(PrivacyTemplate setting)
		{
			switch (setting)
			{
				case PrivacyTemplate.PRIVACY_TEMPLATE_NO_COOKIES: return "Block All Cookies";
				case PrivacyTemplate.PRIVACY_TEMPLATE_HIGH: return "High";
				case PrivacyTemplate.PRIVACY_TEMPLATE_MEDIUM_HIGH: return "Medium High";
				case PrivacyTemplate.PRIVACY_TEMPLATE_MEDIUM: return "Medium";
				case PrivacyTemplate.PRIVACY_TEMPLATE_MEDIUM_LOW: return "Medium Low";
				case PrivacyTemplate.PRIVACY_TEMPLATE_LOW: return "Low";
				case PrivacyTemplate.PRIVACY_TEMPLATE_CUSTOM: return "Custom";
				case PrivacyTemplate.PRIVACY_TEMPLATE_ADVANCED: return "Advanced";
			}
			return "Unknown";
		}

		/// <summary>
		/// Returns true when no file types are displayed inside the browser or all of them were
		/// disabled. It returns false when the user declines or when some types could not be
		/// disabled; in that case only the failed types are listed in the warning.
		/// </summary>
		private bool CheckBrowserIntegrationSetting()
		{
			List<IFileTypeInfo> integratedFileTypes;
			if (FileTypeManager.Instance.ExistsBrowserIntegration(out integratedFileTypes))
			{
				if (UIUtilities.ShowMessage(MessageBoxConfiguration.GetDefaultAlertQuestion(
						browserIntegrationQuestion, GetFileTypeDescriptions(integratedFileTypes))) != DialogResult.Yes)
				{
					return false;
				}

				List<IFileTypeInfo> unableToBeDisabled;
				if (!FileTypeManager.Instance.DisableBrowserIntegration(integratedFileTypes, out unableToBeDisabled))
				{
					UIUtilities.ShowMessage(MessageBoxConfiguration.GetDefaultWarning(
							browserIntegrationDisablingFailedWarning, GetFileTypeDescriptions(unableToBeDisabled)));
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Turns each file type into a " - description" line ending in CRLF; for two types
		/// described A and B the result is " - A\r\n - B\r\n", and an empty list gives an empty
		/// string. The output is meant for the {0} placeholders of the integration messages.
		/// </summary>
		private string GetFileTypeDescriptions(List<IFileTypeInfo> fileTypeInfos)
		{
			StringBuilder fileTypeDescriptions = new StringBuilder();
			fileTypeInfos.ForEach(fileType => fileTypeDescriptions.AppendFormat(" - {0}\r\n", fileType.Description));
			return fileTypeDescriptions.ToString();
		}

		/// <summary>
		/// Opens the recording whose path was given at startup; a missing path or a file that does
		/// not exist is skipped silently, without any message.
		/// </summary>
		private void LoadInitialRecording()
		{
			if (String.IsNullOrEmpty(initialRecordingPath))
			{
				return;
			}

			if (!File.Exists(initialRecordingPath))
			{
				return;
			}

			try
			{
				OpenRecordingFromFile(initialRecordingPath);
				// The current file is recorded only after the open succeeds, so a failed open
				// leaves currentRecordingFile unchanged.
				currentRecordingFile = initialRecordingPath;
			} catch (XmlException e)
			{
				log.Error("Wrong recording XML structure", e);

				UIUtilities.ShowError(recordingImportFormatError);
			} catch (Exception e)
			{
				log.Error("Unable to open recording", e);

				UIUtilities.ShowError("Unable to open recording. " + e.Message);
			}
		}
		#endregion
    }
}
