/*
 * Finds the first window of class Internet Explorer_Server beneath a given window by a depth-first
 * search of its child windows with FindWindowEx, returning IntPtr.Zero when none is found.
 */
using System.Runtime.InteropServices;

namespace ValteMex.SEUM.Player.WatiN
{
    internal class HandleHelper
    {
        [DllImport("user32.dll", SetLastError = true)]
        private static extern System.IntPtr FindWindowEx(System.IntPtr hwndParent, System.IntPtr hwndChildAfter, string lpszClass, string lpszWindow);

        public static System.IntPtr GetBrowserControlHandle(System.IntPtr windowHandle)
        {
            return GetHandleRecursively(windowHandle, "Internet Explorer_Server");
        }

        private static System.IntPtr GetHandleRecursively(System.IntPtr parentHandle, string className)
        {
            System.IntPtr hWnd = FindWindowEx(parentHandle, System.IntPtr.Zero, className, null);
            if (hWnd != System.IntPtr.Zero)
            {
                return hWnd;
            }
            else
            {
                // hWnd is zero here, so the first FindWindowEx in the loop starts at the first
                // direct child, and each later call passes the previous child to step to the next
                // sibling; a child's whole subtree is searched before its next sibling.
                System.IntPtr childHWnd = System.IntPtr.Zero;

                while ((hWnd = FindWindowEx(parentHandle, hWnd, null, null)) != System.IntPtr.Zero)
                {
                    childHWnd = GetHandleRecursively(hWnd, className);

                    if (childHWnd != System.IntPtr.Zero)
                    {
                        return childHWnd;
                    }
                }

                return System.IntPtr.Zero;
            }
        }
    }
}
