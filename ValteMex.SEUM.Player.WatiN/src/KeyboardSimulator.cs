/*
 * Simulates one key press on a window by posting a key-down message, waiting 100 milliseconds,
 * then posting a key-up message. The virtual-key code comes from a small set of brace-wrapped key
 * names, and GetLParam packs each message's lParam from the scan code and state flags.
 */
using System;
using System.Threading;
using System.Runtime.InteropServices;

namespace ValteMex.SEUM.Player.WatiN
{
    internal class KeyboardSimulator
    {
        private const int VK_RETURN = 0x0D;
        private const int VK_BACK = 0x08;
        private const int VK_TAB = 0x09;
        private const int VK_PGUP = 0x21;
        private const int VK_PGDOWN = 0x22;
        private const int VK_END = 0x23;
        private const int VK_HOME = 0x24;
        private const int VK_LEFT = 0x25;
        private const int VK_RIGHT = 0x27;
        private const int VK_UP = 0x26;
        private const int VK_DOWN = 0x28;
        private const int VK_DEL = 0x2E;

        private const int WM_KEYDOWN = 0x100;
        private const int WM_KEYUP = 0x101;
        private const int MAPVK_VK_TO_VSC = 0;

        [DllImport("user32.dll", SetLastError = true)]
        private static extern IntPtr PostMessage(IntPtr hWnd, IntPtr Msg, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll")]
        private static extern uint MapVirtualKey(IntPtr uCode, IntPtr uMapType);

        public static void SendKey(IntPtr hwnd, string key)
        {
            // A zero handle is ignored silently, while a null or empty key throws.
            if (hwnd == IntPtr.Zero)
            {
                return;
            }

            if (String.IsNullOrEmpty(key))
            {
                throw new ArgumentNullException("key");
            }

            int keyCode = 0;

            // ToUpper makes the names case-insensitive, so "{enter}" matches; any other string
            // leaves keyCode at 0, and messages with that code are still posted.
            switch (key.ToUpper())
            {
                case "{ENTER}":
                    keyCode = VK_RETURN;
                    break;
                case "{BACKSPACE}":
                    keyCode = VK_BACK;
                    break;
                case "{UP}":
                    keyCode = VK_UP;
                    break;
                case "{DOWN}":
                    keyCode = VK_DOWN;
                    break;
                case "{LEFT}":
                    keyCode = VK_LEFT;
                    break;
                case "{RIGHT}":
                    keyCode = VK_RIGHT;
                    break;
                case "{PGUP}":
                    keyCode = VK_PGUP;
                    break;
                case "{PGDN}": // as the recorder writes it
                case "{PGDOWN}":
                    keyCode = VK_PGDOWN;
                    break;
                case "{DEL}":
                    keyCode = VK_DEL;
                    break;
                case "{HOME}":
                    keyCode = VK_HOME;
                    break;
                case "{END}":
                    keyCode = VK_END;
                    break;
                case "{TAB}":
                    keyCode = VK_TAB;
                    break;
            }

            int lParam;
            // MAPVK_VK_TO_VSC asks MapVirtualKey for the scan code of the virtual key, which
            // GetLParam places in bits 16 to 23.
            int scanCode = (int)MapVirtualKey(new IntPtr(keyCode), new IntPtr(MAPVK_VK_TO_VSC));
            lParam = GetLParam(1, scanCode, 0, 0, 0, 0);
            PostMessage(hwnd, new IntPtr(WM_KEYDOWN), new IntPtr(keyCode), new IntPtr(lParam));
            // PostMessage returns without waiting for the window to handle the message, so joining
            // the current thread with a timeout simply blocks it for 100 ms between key-down and
            // key-up.
            Thread.CurrentThread.Join(100);
            // Key-up sets previous-state bit 30 and transition bit 31; with a scan code of 0x1C
            // the key-down lParam is 0x001C0001 and the key-up lParam is 0xC01C0001.
            lParam = GetLParam(1, scanCode, 0, 0, 1, 1);
            PostMessage(hwnd, new IntPtr(WM_KEYUP), new IntPtr(keyCode), new IntPtr(lParam));
        }

        private static int GetLParam(int repeatCount, int scanCode, int isExtended,
                                    int contextCode, int prevState, int transState)
        { 
            int result = 0;
            result |= repeatCount;
            result |= (scanCode << 16);
            result |= (isExtended << 24);
            result |= (contextCode << 29);
            result |= (prevState << 30);
            // Shifting 1 into bit 31 makes the int negative, and that bit pattern is what the
            // IntPtr carries.
            result |= (transState << 31);

            return result;
        }
    }
}
