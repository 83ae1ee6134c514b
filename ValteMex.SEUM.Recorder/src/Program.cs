/*
 * Starts the recorder. It hooks a logger for unhandled exceptions, configures logging and parses
 * the command line. It then checks the Internet Explorer version before running MainForm with the
 * parsed parameters. Invalid arguments show the help and end startup, and an unsupported IE
 * version shows an error and ends it.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using ValteMex.Logging;
using ValteMex.SEUM.Common.Helpers;

namespace ValteMex.SEUM.Recorder
{
    static class Program
    {
        private static readonly Log log = new Log();
        private const string invalidIEVersion = "You have unsupported version of Internet Explorer. Minimal required version of Internet Explorer is 7. \r\nPlease install Internet Explorer 7 or newer before running Web Transaction Watcher.";
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            // Subscribed before anything else so that failures in the later startup steps are
            // still logged.
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            Log.Configure("");
            IDictionary<string, string> parameters;
            if (!CommandLineAgumentsHelper.ParseAndValidateArguments(args, out parameters))
            {
                CommandLineAgumentsHelper.ShowCommandLineParamsHelp();
                return;
            }

            if (!CheckIEVersion())
                return;

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm(parameters));
        }

        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // Only records the exception as fatal; it does not handle or stop it.
            log.Fatal("Unhandled exception caught", (Exception)e.ExceptionObject);
        }

        private static bool CheckIEVersion()
        {
            // Runs before EnableVisualStyles, so this error box appears without visual styles.
            if (!IEHelper.IsCurrentIEVersionSupported())
            {
                UIUtilities.ShowError(invalidIEVersion);
                return false;
            }
            return true;
        }
    }
}
