// Stand-in for the part of Internet Explorer that lives in Windows itself: its document window
// ("Internet Explorer_Server", which gets the key messages), the file chooser it opens for a
// file input and the cookies WinInet keeps. It joins the IE stand-in to the Windows-host
// stand-in (stubs/WindowsHost, libwinhost.so) through the callbacks registered when cEXWB loads.
using System;
using System.Collections.Generic;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using mshtml;

namespace csExWB
{
    public partial class cEXWB
    {
        static cEXWB()
        {
            WindowsHost.Register();
        }

        /// <summary>The session's cookies of the entry "Cookie:anonymous@host/path" (or its stored ones) leave the jar.</summary>
        internal static void DropCookies(string entry, bool session)
        {
            var uri = new Uri("http://" + entry.Substring(entry.IndexOf('@') + 1));
            foreach (Cookie cookie in cookies.GetCookies(uri))
            {
                if (cookie.Path == uri.AbsolutePath && (cookie.Expires == DateTime.MinValue) == session) cookie.Expired = true;
            }
        }
    }

    internal static class WindowsHost
    {
        private const string Library = "winhost";
        private const int WM_KEYDOWN = 0x100;
        private const int WM_KEYUP = 0x101;
        private const int WM_CHAR = 0x102;
        private const int WS_CHILD_VISIBLE = 0x56000000;

        private delegate void WindowProc(IntPtr hwnd, uint msg, IntPtr wParam, IntPtr lParam);
        private delegate void FileDialogProc(IntPtr dialog, [MarshalAs(UnmanagedType.LPWStr)] string path);
        private delegate void CookieProc([MarshalAs(UnmanagedType.LPWStr)] string entry, bool session);

        private static readonly WindowProc windowProc = OnMessage;
        private static readonly FileDialogProc fileDialogProc = OnFileDialogClosed;
        private static readonly CookieProc cookieProc = (entry, session) => cEXWB.DropCookies(entry, session);
        private static readonly Dictionary<IntPtr, cEXWB> documentWindows = new Dictionary<IntPtr, cEXWB>();
        private static readonly Dictionary<IntPtr, FileChooser> fileDialogs = new Dictionary<IntPtr, FileChooser>();

        [DllImport(Library)]
        private static extern void winhost_register(WindowProc window, FileDialogProc fileDialog, CookieProc cookie);

        [DllImport(Library, CharSet = CharSet.Unicode)]
        private static extern IntPtr winhost_create_window(IntPtr parent, string className, string text, int style, int id);

        [DllImport(Library)]
        private static extern void winhost_destroy_window(IntPtr hwnd);

        [DllImport(Library)]
        private static extern void winhost_set_parent(IntPtr hwnd, IntPtr parent);

        [DllImport(Library)]
        private static extern IntPtr winhost_get_open_file_name();

        [DllImport(Library, CharSet = CharSet.Unicode)]
        private static extern void winhost_add_cookie_entry(string entry, bool session);

        internal static void Register()
        {
            winhost_register(windowProc, fileDialogProc, cookieProc);
            cEXWB.BrowserHandleCreated += OnBrowserHandleCreated;
            cEXWB.FileInputClicked += OnFileInputClicked;
        }

        /// <summary>WinInet's cache entry of a cookie the jar took from a response, kept apart when it lasts only the session.</summary>
        internal static void AddCookieEntry(Cookie cookie)
        {
            if (!cookie.Expired) winhost_add_cookie_entry("Cookie:anonymous@" + cookie.Domain.TrimStart('.') + cookie.Path, cookie.Expires == DateTime.MinValue);
        }

        /// <summary>The control's document window, under the control and the controls holding it.</summary>
        private static void OnBrowserHandleCreated(object sender, EventArgs e)
        {
            var control = (cEXWB)sender;
            var handle = control.Handle;
            for (Control c = control; c.Parent != null && c.Parent.IsHandleCreated; c = c.Parent) winhost_set_parent(c.Handle, c.Parent.Handle);
            var document = winhost_create_window(handle, "Internet Explorer_Server", string.Empty, WS_CHILD_VISIBLE, 0);
            lock (documentWindows) documentWindows[document] = control;
            control.HandleDestroyed += delegate
            {
                lock (documentWindows) documentWindows.Remove(document);
                winhost_destroy_window(handle);
            };
        }

        /// <summary>A key message posted to the document window is typed on the control's thread.</summary>
        private static void OnMessage(IntPtr hwnd, uint msg, IntPtr wParam, IntPtr lParam)
        {
            cEXWB control;
            lock (documentWindows) if (!documentWindows.TryGetValue(hwnd, out control)) return;
            var key = (Keys)(int)wParam;
            switch (msg)
            {
                case WM_KEYDOWN: control.BeginInvoke((Action)(() => control.SendKeyDown(key))); break;
                case WM_CHAR: control.BeginInvoke((Action)(() => control.SendChar((char)key))); break;
                case WM_KEYUP: control.BeginInvoke((Action)(() => control.SendKeyUp(key))); break;
            }
        }

        /// <summary>
        /// The chooser is modal, as IE's: the click returns once it is closed, the message loop
        /// running meanwhile. OK gives the chosen file to the input; Cancel leaves it as it was.
        /// </summary>
        private static void OnFileInputClicked(cEXWB control, IHTMLInputFileElement input)
        {
            var chooser = new FileChooser();
            lock (fileDialogs) fileDialogs[winhost_get_open_file_name()] = chooser;
            while (!chooser.Closed && !control.IsDisposed)
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
            if (chooser.Path == null) return;
            input.value = chooser.Path;
            control.Invalidate();
        }

        private static void OnFileDialogClosed(IntPtr dialog, string path)
        {
            FileChooser chooser;
            lock (fileDialogs)
            {
                if (!fileDialogs.TryGetValue(dialog, out chooser)) return;
                fileDialogs.Remove(dialog);
            }
            chooser.Path = path;
            chooser.Closed = true;
        }

        private sealed class FileChooser
        {
            public string Path;
            public volatile bool Closed;
        }
    }
}
