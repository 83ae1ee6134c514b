/*
 * Starts the recorder through its real entry point with start-up messages suppressed. It copies
 * the window's title, top menu names and browser state out on the window's thread and clicks File
 * > Exit there, then checks that the program ended and that the copied values match.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using ValteMex.SEUM.Browser;
using ValteMex.SEUM.Recorder;
using Xunit;

namespace ValteMex.SEUM.Tests
{
    public class RecorderStartTests
    {
        /// <summary>
        /// Program.Main itself (its IE version check included) opens the main window with its
        /// menus, the browser toolbar and the browser; File > Exit closes it.
        /// </summary>
        [Fact]
        public void MainWindowOpensOnTheBrowser()
        {
            UIUtilities.SupressMessage = true; // the start-up questions (IE security, cookies) stay unasked
            try
            {
                using (var recorder = new RecorderProcess())
                {
                    // The values are copied out on the window's thread and checked only after
                    // Exit, so a failing check does not stop the window from being closed.
                    string title = null, menus = null, url = null;
                    bool browserShown = false;
                    recorder.Do(form =>
                    {
                        title = form.Text;
                        var menu = form.MainMenuStrip;
                        // Ampersands are removed, so for example "&File" becomes "File".
                        menus = string.Join(",", menu.Items.Cast<ToolStripItem>().Select(m => m.Text.Replace("&", "")));
                        var browser = RecorderProcess.Find<SEUMWebBrowser>(form);
                        browserShown = browser != null && browser.Visible;
                        url = browser == null ? null : browser.CurrentUrl;
                        // File is taken as the first top-level menu item.
                        var file = (ToolStripMenuItem)menu.Items[0];
                        file.DropDownItems.Cast<ToolStripItem>().First(m => m.Text == "E&xit").PerformClick();
                    });
                    // WaitForExit(30) waits up to 30 s for the program's thread to end.
                    Assert.True(recorder.WaitForExit(30), "File > Exit did not close the recorder");

                    Assert.Equal("Web Transaction Watcher", title);
                    Assert.Equal("File,Edit,Recording,Help", menus);
                    Assert.True(browserShown);
                    Assert.Equal("about:blank", url);
                }
            }
            finally
            {
                // The setting is restored even when start-up throws, so later tests do not run
                // with messages suppressed.
                UIUtilities.SupressMessage = false;
            }
        }
    }
}
