/*
 * Integer constants for message-box styles and results. Button sets, icons and default-button
 * choices sit in separate bit ranges, so one of each can be OR-ed into a single style value. The
 * result codes are distinct plain values, not flags.
 */
namespace ValteMex.SEUM.Browser
{
    public class MessageBoxConstants
    {
        // MessageBox Buttons
        public const int BTN_OK = 0x00000000;
        public const int BTN_OK_CANCEL = 0x00000001;
        public const int BTN_ABORT_RETRY_IGNORE = 0x00000002;
        public const int BTN_YES_NO_CANCEL = 0x00000003;
        public const int BTN_YES_NO = 0x00000004;
        public const int BTN_RETRY_CANCEL = 0x00000005;
        public const int BTN_CANCEL_TRY_CONTINUE = 0x00000006;
        public const int BTN_NOT_ONLY_OK = 0x00000007;

        // MessageBox Icons
        public const int ICON_EXCLAMATION = 0x00000030;
        /// <summary>
        /// Same value as ICON_EXCLAMATION; several icon names share one value, so a style value
        /// can't tell which alias was used.
        /// </summary>
        public const int ICON_WARNING = 0x00000030;
        public const int ICON_INFORMATION = 0x00000040;
        public const int ICON_ASTERISK = 0x00000040;
        public const int ICON_QUESTION = 0x00000020;
        public const int ICON_STOP = 0x00000010;
        public const int ICON_ERROR = 0x00000010;
        public const int ICON_HAND = 0x00000010;

        // MessageBox Default Buttons
        public const int DEFBUTTON1 = 0x00000000;
        /// <summary>
        /// Default-button choices step by 0x100, above both the button sets (0 to 7) and the icons
        /// (0x10 to 0x40).
        /// </summary>
        public const int DEFBUTTON2 = 0x00000100;
        public const int DEFBUTTON3 = 0x00000200;
        public const int DEFBUTTON4 = 0x00000300;

        // MessageBox Results
        public const int RES_IDABORT = 3;
        public const int RES_IDCANCEL = 2;
        public const int RES_IDCONTINUE = 11;
        public const int RES_IDIGNORE = 5;
        public const int RES_IDNO = 7;
        public const int RES_IDOK = 1;
        public const int RES_IDRETRY = 4;
        public const int RES_IDTRYAGAIN = 10;
        public const int RES_IDYES = 6;
        /// <summary>
        /// Kept with the result codes but outside the range of every other constant here, so it
        /// can't be confused with any of them.
        /// </summary>
        public const int ONBEFOREUNLOAD_DIALOG = 0x00010031;
    }
}
