/*
 * Wraps MessageBox.Show in named helpers for each kind of dialog, all gated by the static
 * SupressMessage flag. Overloads without a caption use the application name. When SupressMessage
 * is true nothing is shown. Void helpers return at once, and those returning a DialogResult return
 * Cancel, so a yes/no question answers neither Yes nor No.
 */
using System.ComponentModel;
using System.Windows.Forms;
using ValteMex.SEUM.Recorder.Configuration;

namespace ValteMex.SEUM.Recorder
{
    /// <summary>
    /// Helper class for UI tasks (currently it encapsulates message box dialogs).
    /// </summary>
    public class UIUtilities
    {
        /// <summary>
        /// An application name.
        /// </summary>
        public const string ApplicationName = "Web Transaction Watcher";

        /// <summary>
        /// Static and shared by every caller in the process; once set, it hides all later dialogs
        /// from these helpers until it is reset.
        /// </summary>
        public static bool SupressMessage { get; set; }

        #region Information messages

        public static void ShowError([Localizable(false)] string text)
        {
            ShowError(text, ApplicationName);
        }

        public static void ShowError([Localizable(false)] string text, [Localizable(false)] string caption)
        {
            if (!SupressMessage)
                MessageBox.Show(text, caption, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        public static void ShowInfo([Localizable(false)] string text)
        {
            ShowInfo(text, ApplicationName);
        }

        public static void ShowInfo([Localizable(false)] string text, [Localizable(false)] string caption)
        {
            if (!SupressMessage)
                MessageBox.Show(text, caption, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Shows the dialog with YES / NO buttons and QUESTION icon.
        /// </summary>
        /// <param name="text">Message text.</param>
        /// <returns>A <see cref="DialogResult"></see> value.</returns>
        public static DialogResult ShowQuestion([Localizable(false)] string text)
        {
            return ShowQuestion(text, ApplicationName);
        }

        /// <summary>
        /// Shows the dialog with YES / NO buttons and QUESTION icon.
        /// </summary>
        /// <param name="text">Message text.</param>
        /// <param name="caption">Windows caption.</param>
        /// <returns>A <see cref="DialogResult"></see> value.</returns>
        public static DialogResult ShowQuestion([Localizable(false)] string text, [Localizable(false)] string caption)
        {
            return ShowQuestion(text, caption, MessageBoxDefaultButton.Button1);
        }

        /// <summary>
        /// Shows the dialog with YES / NO buttons and QUESTION icon.
        /// </summary>
        /// <param name="text">Message text.</param>
        /// <param name="caption">Windows caption.</param>
        /// <param name="defaultButton">Default dialog button.</param>
        /// <returns>A <see cref="DialogResult"></see> value.</returns>
        public static DialogResult ShowQuestion([Localizable(false)] string text, [Localizable(false)] string caption, MessageBoxDefaultButton defaultButton)
        {
            // Cancel is returned when suppressed even though the dialog has only Yes and No;
            // CompatibilityManager compares with Yes, so a suppressed question there acts as No.
            if (!SupressMessage)
                return MessageBox.Show(text, caption, MessageBoxButtons.YesNo, MessageBoxIcon.Question, defaultButton);
            return DialogResult.Cancel;
        }

        /// <summary>
        /// Exclamation icon with a single OK button.
        /// </summary>
        public static void ShowAlert([Localizable(false)] string text)
        {
            ShowAlert(text, ApplicationName);
        }

        public static void ShowAlert([Localizable(false)] string text, [Localizable(false)] string caption)
        {
            if (!SupressMessage)
                MessageBox.Show(text, caption, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
        }

        /// <summary>
        /// MessageBoxIcon.Warning has the same value as Exclamation, so this shows the alert icon;
        /// with no default-button argument, Yes is the default.
        /// </summary>
        public static DialogResult ShowAlertQuestion([Localizable(false)] string text)
        {
            if (!SupressMessage)
                return MessageBox.Show(text, ApplicationName, MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
            return DialogResult.Cancel;
        }

        public static DialogResult ShowAlertQuestion([Localizable(false)] string text, [Localizable(false)] string caption)
        {
            if (!SupressMessage)
                return MessageBox.Show(text, caption, MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
            return DialogResult.Cancel;
        }

        /// <summary>
        /// OK and Cancel with the Question icon; a suppressed call also returns Cancel, which
        /// callers cannot tell apart from the user pressing Cancel.
        /// </summary>
        public static DialogResult ShowConfirm([Localizable(false)] string text)
        {
            return ShowConfirm(text, ApplicationName);
        }

        public static DialogResult ShowConfirm([Localizable(false)] string text, [Localizable(false)] string caption)
        {
            if (!SupressMessage)
                return MessageBox.Show(text, caption, MessageBoxButtons.OKCancel, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1);
            return DialogResult.Cancel;
        }

        public static DialogResult ShowErrorQuestion([Localizable(false)] string text)
        {
            return ShowErrorQuestion(text, ApplicationName);
        }

        /// <summary>
        /// Yes and No with the Error icon.
        /// </summary>
        public static DialogResult ShowErrorQuestion([Localizable(false)] string text, [Localizable(false)] string caption)
        {
            if (!SupressMessage)
                return MessageBox.Show(text, caption, MessageBoxButtons.YesNo, MessageBoxIcon.Error);
            return DialogResult.Cancel;
        }

        #endregion

        /// <summary>
        /// Passes every field of the configuration, including Options and DisplayHelpButton, which
        /// the fixed helpers never set; a null configuration throws NullReferenceException unless
        /// messages are suppressed.
        /// </summary>
        public static DialogResult ShowMessage(MessageBoxConfiguration configuration)
        {
            if (!SupressMessage)
                return MessageBox.Show(configuration.Message, configuration.Caption, configuration.Buttons,
                    configuration.Icon, configuration.DefaultButton, configuration.Options,
                    configuration.DisplayHelpButton);
            return DialogResult.Cancel;
        }
    }
}
