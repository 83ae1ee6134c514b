/*
 * Turns off the script debugger and its dialog for the current user by writing two values under
 * the browser's main registry key, then later writes the saved old values back. SupressMessages
 * must run before RestoreRegistry, because the old values it keeps in the static fields are what
 * RestoreRegistry writes. A value that was absent is neither created nor restored.
 */
using System;
using Microsoft.Win32;

namespace ValteMex.SEUM.Recorder
{
    public class BrowserRegistryHelper
    {
        static string _previousValue = null;
        static int? _previousDlgValue = null;

        private const string RegKey = @"Software\Microsoft\Internet Explorer\Main";
        //DisableScriptDebuggerIE = yes
        //SuppressScriptDebuggerDialog = 1

        public static void SupressMessages()
        {
            try
            {
                // The cast throws if the old value is not a string. The catch then logs it, and
                // the dialog value is left untouched.
                _previousValue = (string)UpdateRegistry("DisableScriptDebuggerIE", "yes");
                var valPrevDlg = UpdateRegistry("SuppressScriptDebuggerDialog", 1);
                // The old dialog value (a number, or a string of one) is kept as an int; a
                // non-numeric value throws and is only logged.
                _previousDlgValue = valPrevDlg == null ? (int?)null : Convert.ToInt32(valPrevDlg);
            }
            catch (Exception e)
            {
                LogHelper.Instance.Info("Can't supress messages", e);
            }
        }

        public static void RestoreRegistry()
        {
            try
            {
                if (_previousValue != null)
                {
                    UpdateRegistry("DisableScriptDebuggerIE", _previousValue);
                }
                if (_previousDlgValue.HasValue)
                {
                    UpdateRegistry("SuppressScriptDebuggerDialog", _previousDlgValue);
                }
            }
            catch (Exception e)
            {
                LogHelper.Instance.Info("Can't supress messages", e);
            }

        }

        /// <summary>
        /// Returns the value's old content and writes the new one only when the value already
        /// exists. The write always uses the string kind, so an int such as 1 is stored as "1". If
        /// the key itself is missing, OpenSubKey yields null and GetValue throws, which the callers
        /// log.
        /// </summary>
        private static object UpdateRegistry(string key, object value)
        {
            object previousValue = null;
            using (
                RegistryKey rk = Registry.CurrentUser.OpenSubKey(RegKey,
                                                                 RegistryKeyPermissionCheck.ReadWriteSubTree))
            {
                previousValue = rk.GetValue(key);
                if (previousValue != null)
                {
                    rk.SetValue(key, value, RegistryValueKind.String);
                }
            }

            return previousValue;
        }
    }
}
