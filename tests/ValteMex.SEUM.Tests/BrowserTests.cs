using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using csExWB;
using mshtml;
using ValteMex.SEUM.Browser;
using ValteMex.SEUM.Browser.Events;
using ValteMex.SEUM.Common.Actions;
using ValteMex.SEUM.Common.Element;
using Xunit;

namespace ValteMex.SEUM.Tests
{
    public class BrowserTests
    {
        private const string FormPage = @"<html><head><title>Form</title></head><body>
<a href=""/form?again"">Again</a>
<form action=""/submit"" method=""get"">
<input type=""text"" name=""user""> <input type=""password"" name=""pwd""> <input type=""checkbox"" name=""agree"" value=""yes"">
<select name=""color""><option value=""r"">Red</option><option value=""g"">Green</option></select>
<input type=""submit"" name=""go"" value=""Send"">
<button type=""button"" name=""ask"" onclick=""return confirm('Sure?')"">Ask</button>
</form></body></html>";

        private const EventProcessorType AllProcessors = EventProcessorType.UserInput | EventProcessorType.BrowserEvents | EventProcessorType.FileDownload
            | EventProcessorType.Authentication | EventProcessorType.Dialogs | EventProcessorType.WindowHandling | EventProcessorType.FileUpload;

        [Fact]
        public void PersonsActionsOnAPageBecomeRecordedActions()
        {
            WithBrowser((browser, server) =>
            {
                var actions = new List<ActionBase>();
                browser.ActionPerformed += (s, e) => actions.Add(e.Object);
                var wb = browser.InternalBrowser;

                browser.Navigate(server.Url + "form", false);
                wb.ClickElement(Element(browser, "a"));
                browser.WaitForReady();
                wb.ClickElement(Element(browser, "user"));
                wb.TypeText("alice");
                wb.ClickElement(Element(browser, "pwd"));
                wb.TypeText("s3cret");
                wb.ClickElement(Element(browser, "agree"));
                wb.ClickElement(Element(browser, "option", "Green"));
                wb.ClickElement(Element(browser, "go"));
                browser.WaitForReady();

                Assert.Equal("/submit?user=alice&pwd=s3cret&agree=yes&color=g&go=Send", server.LastRequest);
                Assert.Contains(actions.OfType<ActionNavigate>(), a => a.Url == server.Url + "form" && a.PageTitle == "Form");
                Assert.Contains(actions.OfType<ActionClick>(), a => a.ElementIdentification.ElementType == ElementType.Link && a.ElementIdentification.InnerHtml == "Again");
                Assert.Contains(actions.OfType<ActionTextWrite>(), a => Name(a) == "user" && a.Text == "alice");
                Assert.Contains(actions.OfType<ActionTextWrite>(), a => Name(a) == "pwd" && a.Text == "s3cret" && a.ElementIdentification.ElementType == ElementType.PasswordField);
                Assert.Contains(actions.OfType<ActionCheckbox>(), a => Name(a) == "agree" && a.IsChecked);
                Assert.Contains(actions.OfType<ActionSelectList>(), a => Name(a) == "color" && a.Value == "g");
                Assert.Contains(actions.OfType<ActionClick>(), a => Name(a) == "go");
                Assert.Contains(actions.OfType<ActionNavigate>(), a => a.Url.StartsWith(server.Url + "submit?"));
            });
        }

        [Fact]
        public void NavigationErrorsAndConfirmDialogAreReported()
        {
            WithBrowser((browser, server) =>
            {
                browser.Navigate(server.Url + "missing", false);
                Assert.False(browser.LastNavigationSuccessful);
                Assert.Equal(404, browser.LastNavigationStatusCode);

                var errors = new List<int>();
                browser.NavigateError += (s, e) => errors.Add(e.Object);
                browser.Navigate("http://127.0.0.1:" + FreePort() + "/", false);
                Assert.Equal(new[] { unchecked((int)0x800C0008) }, errors);

                var dialogs = new List<DialogEventArgs>();
                browser.DialogDisplayed += (s, e) => dialogs.Add(e);
                browser.Navigate(server.Url + "form", false);
                browser.InternalBrowser.ClickElement(Element(browser, "ask"));
                Assert.Equal("Sure?", dialogs.Single().Text);
            });
        }

        private static string Name(ElementActionBase action)
        {
            var name = action.ElementIdentification.Attributes.FirstOrDefault(a => a.Name == "name");
            return name == null ? null : name.Value;
        }

        /// <summary>The element of the page shown whose name attribute (or tag and text) is given.</summary>
        private static IHTMLElement Element(SEUMWebBrowser browser, string name, string text = null)
        {
            var doc = ((WebBrowserObject)browser.NativeBrowser).HtmlDocument;
            return doc.Elements.First(e => text == null ? (Equals(e.getAttribute("name"), name) || e.tagName == name.ToUpperInvariant()) : e.tagName == name.ToUpperInvariant() && e.innerText == text);
        }

        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>Runs the body on an STA thread with SEUMWebBrowser on a shown form, as the recorder creates it.</summary>
        private static void WithBrowser(Action<SEUMWebBrowser, Server> body)
        {
            Exception error = null;
            var thread = new Thread(() =>
            {
                try
                {
                    using (var server = new Server())
                    using (var form = new Form { Width = 800, Height = 600 })
                    {
                        var browser = new SEUMWebBrowser(AllProcessors) { Dock = DockStyle.Fill };
                        browser.ClickAwareElements = new ElementIdentification[0];
                        browser.PossibleClickAwareElements = new ElementIdentification[0];
                        form.Controls.Add(browser);
                        form.Show();
                        body(browser, server);
                    }
                }
                catch (Exception e)
                {
                    error = e;
                }
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            Assert.True(thread.Join(TimeSpan.FromSeconds(60)), "browser test timed out");
            if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
        }

        /// <summary>Serves the form page on 127.0.0.1 and 404 for anything else; keeps the last request.</summary>
        private sealed class Server : IDisposable
        {
            private readonly HttpListener listener = new HttpListener();

            public Server()
            {
                Url = "http://127.0.0.1:" + FreePort() + "/";
                listener.Prefixes.Add(Url);
                listener.Start();
                new Thread(Serve) { IsBackground = true }.Start();
            }

            public string Url { get; private set; }
            public string LastRequest { get; private set; }

            private void Serve()
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = listener.GetContext(); }
                    catch (Exception) { return; }
                    LastRequest = context.Request.RawUrl;
                    var path = context.Request.Url.AbsolutePath;
                    var found = path == "/form" || path == "/submit";
                    context.Response.StatusCode = found ? 200 : 404;
                    context.Response.ContentType = "text/html; charset=utf-8";
                    var page = path == "/form" ? FormPage : found ? "<html><head><title>Sent</title></head><body>Thanks</body></html>" : "<html><body>Not found</body></html>";
                    var bytes = Encoding.UTF8.GetBytes(page);
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    context.Response.Close();
                }
            }

            public void Dispose()
            {
                listener.Close();
            }
        }
    }
}
