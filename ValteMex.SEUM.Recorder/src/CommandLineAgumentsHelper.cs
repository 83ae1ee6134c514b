/*
 * Checks the program's command-line arguments, turns them into a key/value configuration map, and
 * shows a usage message when they are rejected. ParseAndValidateArguments accepts zero or one
 * argument. A single argument is stored under InitialPathParamName through AddConfigurationParam,
 * which never overwrites a key. ShowCommandLineParamsHelp logs the rejection and shows the usage
 * text in an info message box.
 */
using System.Collections.Generic;
using ValteMex.Logging;
using ValteMex.SEUM.Recorder.Configuration;

namespace ValteMex.SEUM.Recorder
{
    /// <summary>
    ///  Helper class to manage command line arguments
    /// </summary>
    internal class CommandLineAgumentsHelper
    {
        private static readonly Log _log = new Log();
        internal const string InitialPathParamName = "initialPath";
        internal const string UnexpectedErrorOccuredDuringWaitingForCW =
            "An unexpected error occured during waiting for Configuration Wizard to finish";
        /// <summary>
        /// Usage text that ShowCommandLineParamsHelp displays; it describes the single optional
        /// initial path argument.
        /// </summary>
        private const string commandLineParamsHelpInfo = "Invalid command line parameters.\r\n" +
                                                        "Usage:\r\n" +
                                                        "ValteMex.SEUM.Recorder.exe [initial_path]\r\n\r\n" +
                                                        "Where:\r\n" +
                                                        "[initial_path]              Initial recording path (optional)\r\n";

        public static void ShowCommandLineParamsHelp()
        {
            _log.Debug("Wrong command line arguments.");
            UIUtilities.ShowMessage(MessageBoxConfiguration.GetDefaultInfo(commandLineParamsHelpInfo));
        }

        /// <summary>
        /// Adds the pair only when the key is absent and returns false for a duplicate, so the
        /// first value stored for a key is kept.
        /// </summary>
        private static bool AddConfigurationParam(IDictionary<string, string> configuration, string key, string value)
        {
            bool result;
            if (configuration.ContainsKey(key))
            {
                result = false;
            }
            else
            {
                configuration.Add(key, value);
                result = true;
            }
            return result;
        }

        ///<summary>
        /// Parse and validate command line arguments
        ///</summary>
        public static bool ParseAndValidateArguments(string[] args, out IDictionary<string, string> configuration)
        {
            // The out dictionary is created before any check, so callers get a non-null map even
            // when the method returns false.
            configuration = new Dictionary<string, string>();

            _log.Debug("Parsing command line arguments.");
            // Two or more arguments, for example "a b", fail at once and leave the map empty.
            if (args.Length > 1) // only 1 param = initial path possible
            {
                return false;
            }

            // With no arguments this is skipped and the method returns true with an empty map.
            if (args.Length == 1 && !AddConfigurationParam(configuration, InitialPathParamName, args[0]))
            {
                return false;
            }

            return true;
        }


    }
}
