/*
 * Numeric values for native Windows calls: window messages and show modes, pipe and file creation
 * defaults, token and security values, standard handle ids, a wait result and a process creation
 * flag. WM_CHAR and WAIT_TIMEOUT are uint while the rest are int, so callers must match the type
 * of the native signature.
 */
namespace ValteMex.SEUM.Common.Native
{
    public class NativeConstants
    {
        public const uint WM_CHAR = 0x102;

        public const int BM_CLICK = 245;

        public const int WM_ACTIVATE = 6;

        public const int MA_ACTIVATE = 1;

        public const int WINDOW_HIDE = 0x00;

        public const int WINDOW_SHOWNORMAL = 0x01;
        public const int WINDOW_SHOWMINIMIZED = 0x02;
        public const int WINDOW_SHOWMAXIMIZED = 0x03;
        public const int WINDOW_SHOWNOACTIVATE = 0x04;
        public const int WINDOW_RESTORE = 0x09;
        public const int WINDOW_SHOWDEFAULT = 0x0A;

        /// <summary>
        /// 0x19000 is 102,400 in decimal.
        /// </summary>
        public const int DEFAULT_BUFFER_SIZE = 0x19000;
        public const int DEFAULT_MAX_INSTANCES = 0xFF;
        public const int DEFAULT_PIPE_OPEN_MODE = 0x40000003;
        public const int DEFAULT_DESIRED_ACCESS = 0x40000000;
        public const int DEFAULT_FILE_CREATE_FLAGS = 0x40000008;
        public const int DEFAULT_FILE_CREATE_SHARED_MODE = 0x3;
        public const int DEFAULT_FILE_CREATE_CREATION_DISPOSITION = 0x3;

        public const int GENERIC_ALL = 0x10000000;
        public const int SECURITY_IMPERSONATION = 0x2;
        public const int TOKEN_PRIMARY = 0x1;

        public const int STD_INPUT_HANDLE = -10;
        public const int STD_ERROR_HANDLE = -12;
        public const int STARTF_USESTDHANDLES = 0x100;

        public const uint WAIT_TIMEOUT = 0x00000102;

        public const int CREATE_UNICODE_ENVIRONMENT = 0x00000400;
    }
}
