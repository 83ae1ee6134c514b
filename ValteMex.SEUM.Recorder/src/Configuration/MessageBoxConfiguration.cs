/*
 * Bundles every argument of a message box call into one object that UIUtilities.ShowMessage
 * displays. Factory pairs build preset configurations. Each overload taking args runs
 * string.Format on the message and forwards to the plain overload. That plain overload sets the
 * caption to the application name, the first button as default and no help button. The presets
 * differ only in icon and button set.
 */
using System.Windows.Forms;

namespace ValteMex.SEUM.Recorder.Configuration
{
    /// <summary>
    /// Properties are plain settable values, so a caller can take a preset and change, say, Buttons
    /// or Caption before passing it on.
    /// </summary>
    public class MessageBoxConfiguration
    {
        /// <summary>
        /// Same text as UIUtilities.ApplicationName but a separate constant, so changing one leaves
        /// the other as it was.
        /// </summary>
        public const string ApplicationName = "Web Transaction Watcher";

        public string Message { get; set; }

        public string Caption { get; set; }

        public MessageBoxIcon Icon { get; set; }

        public MessageBoxButtons Buttons { get; set; }

        public MessageBoxDefaultButton DefaultButton { get; set; }

        public bool DisplayHelpButton { get; set; }

        /// <summary>
        /// No factory sets Options, so presets leave it at zero, meaning no extra message box
        /// options are passed.
        /// </summary>
        public MessageBoxOptions Options { get; set; }

        /// <summary>
        /// Braces in the message are read as placeholders here, so "{1}" with a single argument
        /// throws FormatException; calls without extra arguments bind to the plain overload and
        /// skip formatting.
        /// </summary>
        public static MessageBoxConfiguration GetDefaultInfo(string message, params object[] args)
        {
            return GetDefaultInfo(string.Format(message, args));
        }

        /// <summary>
        /// Information icon with a single OK button, for messages the user only acknowledges.
        /// </summary>
        public static MessageBoxConfiguration GetDefaultInfo(string message)
        {
            return new MessageBoxConfiguration
            {
                Message = message,
                Caption = ApplicationName,
                Icon = MessageBoxIcon.Information,
                Buttons = MessageBoxButtons.OK,
                DefaultButton = MessageBoxDefaultButton.Button1,
                DisplayHelpButton = false
            };
        }

        public static MessageBoxConfiguration GetDefaultWarning(string message, params object[] args)
        {
            return GetDefaultWarning(string.Format(message, args));
        }

        /// <summary>
        /// Warning uses the Exclamation icon with OK; GetDefaultAlert builds an identical
        /// configuration.
        /// </summary>
        public static MessageBoxConfiguration GetDefaultWarning(string message)
        {
            return new MessageBoxConfiguration
            {
                Message = message,
                Caption = ApplicationName,
                Icon = MessageBoxIcon.Exclamation,
                Buttons = MessageBoxButtons.OK,
                DefaultButton = MessageBoxDefaultButton.Button1,
                DisplayHelpButton = false
            };
        }

        public static MessageBoxConfiguration GetDefaultError(string message, params object[] args)
        {
            return GetDefaultError(string.Format(message, args));
        }

        /// <summary>
        /// Error icon with a single OK button.
        /// </summary>
        public static MessageBoxConfiguration GetDefaultError(string message)
        {
            return new MessageBoxConfiguration
            {
                Message = message,
                Caption = ApplicationName,
                Icon = MessageBoxIcon.Error,
                Buttons = MessageBoxButtons.OK,
                DefaultButton = MessageBoxDefaultButton.Button1,
                DisplayHelpButton = false
            };
        }

        public static MessageBoxConfiguration GetDefaultAlert(string message, params object[] args)
        {
            return GetDefaultAlert(string.Format(message, args));
        }

        public static MessageBoxConfiguration GetDefaultAlert(string message)
        {
            return new MessageBoxConfiguration
            {
                Message = message,
                Caption = ApplicationName,
                Icon = MessageBoxIcon.Exclamation,
                Buttons = MessageBoxButtons.OK,
                DefaultButton = MessageBoxDefaultButton.Button1,
                DisplayHelpButton = false
            };
        }

        public static MessageBoxConfiguration GetDefaultConfirm(string message, params object[] args)
        {
            return GetDefaultConfirm(string.Format(message, args));
        }

        /// <summary>
        /// OK and Cancel with the Question icon; Button1 makes OK the default, so pressing Enter
        /// confirms.
        /// </summary>
        public static MessageBoxConfiguration GetDefaultConfirm(string message)
        {
            return new MessageBoxConfiguration
            {
                Message = message,
                Caption = ApplicationName,
                Icon = MessageBoxIcon.Question,
                Buttons = MessageBoxButtons.OKCancel,
                DefaultButton = MessageBoxDefaultButton.Button1,
                DisplayHelpButton = false
            };
        }

        public static MessageBoxConfiguration GetDefaultQuestion(string message, params object[] args)
        {
            return GetDefaultQuestion(string.Format(message, args));
        }

        /// <summary>
        /// Yes and No with the Question icon, with Yes as the default button.
        /// </summary>
        public static MessageBoxConfiguration GetDefaultQuestion(string message)
        {
            return new MessageBoxConfiguration
            {
                Message = message,
                Caption = ApplicationName,
                Icon = MessageBoxIcon.Question,
                Buttons = MessageBoxButtons.YesNo,
                DefaultButton = MessageBoxDefaultButton.Button1,
                DisplayHelpButton = false
            };
        }

        public static MessageBoxConfiguration GetDefaultAlertQuestion(string message, params object[] args)
        {
            return GetDefaultAlertQuestion(string.Format(message, args));
        }

        /// <summary>
        /// Same Yes and No buttons as the question preset, but with the Exclamation icon.
        /// </summary>
        public static MessageBoxConfiguration GetDefaultAlertQuestion(string message)
        {
            return new MessageBoxConfiguration
            {
                Message = message,
                Caption = ApplicationName,
                Icon = MessageBoxIcon.Exclamation,
                Buttons = MessageBoxButtons.YesNo,
                DefaultButton = MessageBoxDefaultButton.Button1,
                DisplayHelpButton = false
            };
        }

        public static MessageBoxConfiguration GetDefaultErrorQuestion(string message, params object[] args)
        {
            return GetDefaultErrorQuestion(string.Format(message, args));
        }

        /// <summary>
        /// Yes and No with the Error icon, Yes as default.
        /// </summary>
        public static MessageBoxConfiguration GetDefaultErrorQuestion(string message)
        {
            return new MessageBoxConfiguration
            {
                Message = message,
                Caption = ApplicationName,
                Icon = MessageBoxIcon.Error,
                Buttons = MessageBoxButtons.YesNo,
                DefaultButton = MessageBoxDefaultButton.Button1,
                DisplayHelpButton = false
            };
        }

        public static MessageBoxConfiguration GetDefaultCancelableQuestion(string message, params object[] args)
        {
            return GetDefaultCancelableQuestion(string.Format(message, args));
        }

        /// <summary>
        /// Adds Cancel as a third button, so callers must handle DialogResult.Cancel besides Yes
        /// and No.
        /// </summary>
        public static MessageBoxConfiguration GetDefaultCancelableQuestion(string message)
        {
            return new MessageBoxConfiguration
            {
                Message = message,
                Caption = ApplicationName,
                Icon = MessageBoxIcon.Question,
                Buttons = MessageBoxButtons.YesNoCancel,
                DefaultButton = MessageBoxDefaultButton.Button1,
                DisplayHelpButton = false
            };
        }

        public static MessageBoxConfiguration GetDefaultCancelableAlertQuestion(string message, params object[] args)
        {
            return GetDefaultCancelableAlertQuestion(string.Format(message, args));
        }

        /// <summary>
        /// Yes, No and Cancel with the Exclamation icon.
        /// </summary>
        public static MessageBoxConfiguration GetDefaultCancelableAlertQuestion(string message)
        {
            return new MessageBoxConfiguration
            {
                Message = message,
                Caption = ApplicationName,
                Icon = MessageBoxIcon.Exclamation,
                Buttons = MessageBoxButtons.YesNoCancel,
                DefaultButton = MessageBoxDefaultButton.Button1,
                DisplayHelpButton = false
            };
        }

        public static MessageBoxConfiguration GetDefaultCancelableErrorQuestion(string message, params object[] args)
        {
            return GetDefaultCancelableErrorQuestion(string.Format(message, args));
        }

        /// <summary>
        /// Yes, No and Cancel with the Error icon.
        /// </summary>
        public static MessageBoxConfiguration GetDefaultCancelableErrorQuestion(string message)
        {
            return new MessageBoxConfiguration
            {
                Message = message,
                Caption = ApplicationName,
                Icon = MessageBoxIcon.Error,
                Buttons = MessageBoxButtons.YesNoCancel,
                DefaultButton = MessageBoxDefaultButton.Button1,
                DisplayHelpButton = false
            };
        }

    }
}
