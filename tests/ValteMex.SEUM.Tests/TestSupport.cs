using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using csExWB;
using ValteMex.SEUM.Browser;
using ValteMex.SEUM.Common.Element;
using ValteMex.SEUM.Recorder;
using Xunit;

namespace ValteMex.SEUM.Tests
{
    /// <summary>
    /// The tests' web site on 127.0.0.1 (a free port): the handler answers each request, and
    /// the site keeps the requests it saw.
    /// </summary>
    internal sealed class TestSite : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly Action<HttpListenerContext> handler;
        private readonly List<string> requests = new List<string>();

        public TestSite(Action<HttpListenerContext> handler)
        {
            this.handler = handler;
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            listener.Prefixes.Add(Url);
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public string Url { get; private set; }
        public string LastRequest { get; private set; }
        public string LastCookie { get; private set; }

        public string[] Requests
        {
            get { lock (requests) return requests.ToArray(); }
        }

        /// <summary>Answers with a page (or any body and content type).</summary>
        public static void Send(HttpListenerContext context, string html)
        {
            Send(context, Encoding.UTF8.GetBytes(html), "text/html; charset=utf-8");
        }

        public static void Send(HttpListenerContext context, byte[] body, string contentType)
        {
            context.Response.ContentType = contentType;
            context.Response.ContentLength64 = body.Length;
            context.Response.OutputStream.Write(body, 0, body.Length);
        }

        private void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = listener.GetContext(); }
                catch (Exception) { return; }
                lock (requests) requests.Add(context.Request.RawUrl);
                LastRequest = context.Request.RawUrl;
                LastCookie = context.Request.Headers["Cookie"];
                try { handler(context); }
                catch (Exception) { context.Response.StatusCode = 500; }
                context.Response.Close();
            }
        }

        public void Dispose()
        {
            listener.Close();
        }
    }

    internal static class Ui
    {
        public const EventProcessorType AllProcessors = EventProcessorType.UserInput | EventProcessorType.BrowserEvents | EventProcessorType.FileDownload
            | EventProcessorType.Authentication | EventProcessorType.Dialogs | EventProcessorType.WindowHandling | EventProcessorType.FileUpload;

        /// <summary>SEUMWebBrowser with every processor on a shown form, as the recorder creates it.</summary>
        public static SEUMWebBrowser ShowBrowser(Form form)
        {
            var browser = new SEUMWebBrowser(AllProcessors) { Dock = DockStyle.Fill };
            browser.ClickAwareElements = new ElementIdentification[0];
            browser.PossibleClickAwareElements = new ElementIdentification[0];
            form.Controls.Add(browser);
            form.Show();
            return browser;
        }

        /// <summary>Runs the body on an STA thread, as a Windows Forms program runs, and rethrows what it threw.</summary>
        public static void RunSta(Action body, int seconds)
        {
            Exception error = null;
            var thread = new Thread(() =>
            {
                try { body(); }
                catch (Exception e) { error = e; }
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            Assert.True(thread.Join(TimeSpan.FromSeconds(seconds)), "test timed out");
            if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
        }

        /// <summary>The open windows, read from a thread other than theirs (which may open or close one meanwhile).</summary>
        public static List<Form> OpenForms()
        {
            while (true)
            {
                try { return Application.OpenForms.Cast<Form>().ToList(); }
                catch (InvalidOperationException) { } // changed while read: read again
            }
        }

        /// <summary>A private field of the object, declared by its class or a base class.</summary>
        public static T Field<T>(object owner, string name)
        {
            for (var type = owner.GetType(); type != null; type = type.BaseType)
            {
                var field = type.GetField(name, BindingFlags.Instance | BindingFlags.NonPublic);
                if (field != null) return (T)field.GetValue(owner);
            }
            throw new MissingFieldException(name);
        }

        /// <summary>An item of a drop-down of the window's main menu.</summary>
        public static ToolStripMenuItem Menu(Form form, string menu, string item)
        {
            var top = form.MainMenuStrip.Items.Cast<ToolStripMenuItem>().First(m => m.Text == menu);
            return top.DropDownItems.OfType<ToolStripMenuItem>().First(m => m.Text == item);
        }

        /// <summary>The browser the recorder's window shows (none while the window replaces it).</summary>
        public static cEXWB BrowserOf(MainForm form)
        {
            var browser = Field<SEUMWebBrowser>(form, "browser");
            return browser == null ? null : browser.InternalBrowser;
        }

        /// <summary>Runs the thread's message loop until the condition holds.</summary>
        public static void WaitFor(Func<bool> condition, int seconds = 20)
        {
            var until = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                Assert.True(DateTime.Now < until, "timed out");
                Application.DoEvents();
                Thread.Sleep(20);
            }
        }
    }

    /// <summary>
    /// The recorder started as Program starts it (Program.Main on its own STA thread, with the
    /// given command line); Do runs code on its window's thread.
    /// </summary>
    internal sealed class RecorderProcess : IDisposable
    {
        private readonly Thread thread;
        private Exception error;

        public RecorderProcess(params string[] args)
        {
            // A new process has a new polling engine (a singleton that keeps its first window's callback).
            var engine = typeof(PollingEngine).GetField("_pollingEngine", BindingFlags.Static | BindingFlags.NonPublic);
            if (engine.GetValue(null) != null) ((PollingEngine)engine.GetValue(null)).Reset();
            engine.SetValue(null, null);
            var earlier = Ui.OpenForms().OfType<MainForm>().ToList(); // a window an earlier test left open isn't this one
            thread = new Thread(() =>
            {
                try { typeof(MainForm).Assembly.EntryPoint.Invoke(null, new object[] { args }); }
                catch (Exception e) { error = e; }
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.IsBackground = true; // a recorder a failed test left open doesn't keep the test run alive
            thread.Start();
            for (int i = 0; i < 600 && Form == null && thread.IsAlive; i++)
            {
                Thread.Sleep(100);
                Form = Ui.OpenForms().OfType<MainForm>().FirstOrDefault(f => f.Visible && !earlier.Contains(f));
            }
            Assert.Null(error);
            Assert.NotNull(Form);
            // Mono's WindowsFormsSynchronizationContext posts to the first thread that made a control,
            // in a process of its own the recorder's: so here to this window's thread.
            poster = (Control)PostTarget.GetValue(null);
            PostTarget.SetValue(null, Form);
            WaitForIdle();
        }

        private static readonly FieldInfo PostTarget = typeof(WindowsFormsSynchronizationContext).GetField("invoke_control", BindingFlags.Static | BindingFlags.NonPublic);
        private readonly Control poster;

        public MainForm Form { get; private set; }

        /// <summary>Mono ignores some calls (such as Close) while the window is still loading: wait until its loop is idle.</summary>
        public void WaitForIdle()
        {
            var idle = new ManualResetEvent(false);
            EventHandler onIdle = null;
            onIdle = (s, e) => { Application.Idle -= onIdle; idle.Set(); };
            Form.Invoke((Action)(() => Application.Idle += onIdle));
            Assert.True(idle.WaitOne(30000));
        }

        public void Do(Action<MainForm> action)
        {
            Form.Invoke(action, Form);
        }

        public T Do<T>(Func<MainForm, T> function)
        {
            return (T)Form.Invoke(function, Form);
        }

        /// <summary>True when the program ended (its window closed) within the time.</summary>
        public bool WaitForExit(int seconds)
        {
            return thread.Join(TimeSpan.FromSeconds(seconds));
        }

        public static T Find<T>(Control parent) where T : Control
        {
            foreach (Control child in parent.Controls)
            {
                var found = child as T ?? Find<T>(child);
                if (found != null)
                    return found;
            }
            return null;
        }

        public void Dispose()
        {
            if (thread.IsAlive)
            {
                Form.BeginInvoke((Action)(() => Application.Exit()));
                thread.Join(TimeSpan.FromSeconds(30));
            }
            PostTarget.SetValue(null, poster);
        }
    }
}
