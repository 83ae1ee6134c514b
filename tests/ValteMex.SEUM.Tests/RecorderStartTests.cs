using System;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using ValteMex.SEUM.Browser;
using ValteMex.SEUM.Recorder;
using Xunit;

namespace ValteMex.SEUM.Tests
{
    public class RecorderStartTests
    {
        private static T Find<T>(Control parent) where T : Control
        {
            foreach (Control child in parent.Controls)
            {
                var found = child as T ?? Find<T>(child);
                if (found != null)
                    return found;
            }
            return null;
        }

        /// <summary>
        /// Program.Main itself (its IE version check included) opens the main window with its
        /// menus, the browser toolbar and the browser; File > Exit closes it.
        /// </summary>
        [Fact]
        public void MainWindowOpensOnTheBrowser()
        {
            UIUtilities.SupressMessage = true; // the start-up questions (IE security, cookies) stay unasked
            Exception error = null;
            var program = new Thread(() =>
            {
                try { typeof(MainForm).Assembly.EntryPoint.Invoke(null, new object[] { new string[0] }); }
                catch (Exception e) { error = e; }
            });
            program.SetApartmentState(ApartmentState.STA);
            program.Start();

            MainForm form = null;
            for (int i = 0; i < 600 && form == null && program.IsAlive; i++)
            {
                Thread.Sleep(100);
                form = Application.OpenForms.OfType<MainForm>().FirstOrDefault(f => f.Visible);
            }
            Assert.Null(error);
            Assert.NotNull(form);
            // Mono ignores a close while the window is still loading: wait until it is idle
            var idle = new ManualResetEvent(false);
            EventHandler onIdle = null;
            onIdle = (s, e) => { Application.Idle -= onIdle; idle.Set(); };
            form.Invoke((Action)(() => Application.Idle += onIdle));
            Assert.True(idle.WaitOne(30000));

            string title = null, menus = null, url = null;
            bool browserShown = false;
            form.Invoke((Action)(() =>
            {
                title = form.Text;
                var menu = form.MainMenuStrip;
                menus = string.Join(",", menu.Items.Cast<ToolStripItem>().Select(m => m.Text.Replace("&", "")));
                var browser = Find<SEUMWebBrowser>(form);
                browserShown = browser != null && browser.Visible;
                url = browser == null ? null : browser.CurrentUrl;
                var file = (ToolStripMenuItem)menu.Items[0];
                file.DropDownItems.Cast<ToolStripItem>().First(m => m.Text == "E&xit").PerformClick();
            }));
            Assert.True(program.Join(30000), "File > Exit did not close the recorder");
            UIUtilities.SupressMessage = false;

            Assert.Equal("Web Transaction Watcher", title);
            Assert.Equal("File,Edit,Recording,Help", menus);
            Assert.True(browserShown);
            Assert.Equal("about:blank", url);
        }
    }
}
