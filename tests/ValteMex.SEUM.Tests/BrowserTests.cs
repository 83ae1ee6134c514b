/*
 * Tests that drive SEUMWebBrowser over a small local HTTP site and check the recorded actions and
 * the requests sent. Each test runs inside WithBrowser, which starts a TestSite answered by Serve,
 * hosts the browser on a form and disposes both when the body returns. The person's clicks, typing
 * and pastes go through the inner cEXWB control, and the tests collect what SEUMWebBrowser reports
 * through ActionPerformed, NavigateError and DialogDisplayed. Element reads whatever document is
 * shown at the moment it is called, so after a click that loads a page the test waits for the load
 * before it looks up the next element.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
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
<input type=""text"" name=""user""> <input type=""password"" name=""pwd""> <input type=""checkbox"" name=""agree"" value=""yes""> <input type=""checkbox"" name=""agree"" value=""no"">
<select name=""color""><option value=""r"">Red</option><option value=""g"">Green</option></select>
<input type=""submit"" name=""go"" value=""Send"">
<button type=""button"" name=""ask"" onclick=""return confirm('Sure?')"">Ask</button>
</form></body></html>";

        [Fact]
        public void PersonsActionsOnAPageBecomeRecordedActions()
        {
            WithBrowser((browser, server) =>
            {
                var actions = new List<ActionBase>();
                browser.ActionPerformed += (s, e) => actions.Add(e.Object);
                var wb = browser.InternalBrowser;

                browser.Navigate(server.Url + "form", false);
                // The link reloads /form, so WaitForReady must come before the next lookups, or
                // Element would search the page that is being replaced.
                wb.ClickElement(Element(browser, "a"));
                browser.WaitForReady();
                wb.ClickElement(Element(browser, "user"));
                wb.TypeText("alice");
                wb.ClickElement(Element(browser, "pwd"));
                wb.TypeText("s3cret");
                // With no text given, Element returns the first match in document order: the
                // checkbox with value "yes", not the one with value "no".
                wb.ClickElement(Element(browser, "agree"));
                // When text is given, the tag and the inner text must both match, here the OPTION
                // whose text is "Green", which carries the value "g".
                wb.ClickElement(Element(browser, "option", "Green"));
                wb.ClickElement(Element(browser, "go"));
                browser.WaitForReady();

                // The form uses GET, so the submitted fields become the query in the order of the
                // page: both typed texts, agree=yes from the one checkbox that was clicked,
                // color=g from the chosen option, and go=Send because that submit button sent the
                // form.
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
        public void PastedAndOverwrittenWordsAndASecondValuedCheckboxAreRecordedWhole()
        {
            WithBrowser((browser, server) =>
            {
                var actions = new List<ActionBase>();
                browser.ActionPerformed += (s, e) => actions.Add(e.Object);
                var wb = browser.InternalBrowser;
                browser.Navigate(server.Url + "form", false);
                var user = Element(browser, "user");
                wb.ClickElement(user);
                wb.TypeText("hi ");
                Paste(wb, user, "hi there");   // a word pasted at the end
                Paste(wb, user, "hi world");   // the selected word pasted over by one as long
                wb.ClickElement(Element(browser, "pwd"));
                // Last picks the second checkbox named agree, whose value is "no".
                var second = ((WebBrowserObject)browser.NativeBrowser).HtmlDocument.Elements.Last(e => Equals(e.getAttribute("name"), "agree"));
                wb.ClickElement(second);

                var texts = actions.OfType<ElementActionBase>().Where(a => Name(a) == "user").Select(a => a is ActionTextWrite
                    ? "write " + ((ActionTextWrite)a).Text + "@" + ((ActionTextWrite)a).InputPosition
                    : "delete " + ((ActionTextDelete)a).Text + "@" + ((ActionTextDelete)a).DeletePosition);
                // Typing "hi " and then pasting to get "hi there" is recorded as a single write of
                // the whole text at 0. Replacing the word gives a delete of "there" at 3, which is
                // the length of "hi ", and then a write of "world" at the same position.
                Assert.Equal(new[] { "write hi there@0", "delete there@3", "write world@3" }, texts);
                var checkbox = actions.OfType<ActionCheckbox>().Single().ElementIdentification;
                // IndexInGroup counts from zero among the checkboxes that share the name, so the
                // second one gives 1.
                Assert.Equal(1, checkbox.IndexInGroup);
                Assert.DoesNotContain(checkbox.Attributes, a => a.Name == "value");
            });
        }

        [Fact]
        public void NavigationErrorsAndConfirmDialogAreReported()
        {
            WithBrowser((browser, server) =>
            {
                browser.Navigate(server.Url + "missing", false);
                // Serve answers any path it does not know with a 404, so this load is reported as
                // failed with that status.
                Assert.False(browser.LastNavigationSuccessful);
                Assert.Equal(404, browser.LastNavigationStatusCode);

                var errors = new List<int>();
                browser.NavigateError += (s, e) => errors.Add(e.Object);
                // Nothing listens on the port that FreePort returns, so the connection fails.
                // NavigateError then carries 0x800C0008, and no HTTP status code.
                browser.Navigate("http://127.0.0.1:" + FreePort() + "/", false);
                Assert.Equal(new[] { unchecked((int)0x800C0008) }, errors);

                var dialogs = new List<DialogEventArgs>();
                browser.DialogDisplayed += (s, e) => dialogs.Add(e);
                browser.Navigate(server.Url + "form", false);
                // The button's onclick calls confirm('Sure?'), which should be reported once
                // through DialogDisplayed with that text.
                browser.InternalBrowser.ClickElement(Element(browser, "ask"));
                Assert.Equal("Sure?", dialogs.Single().Text);
            });
        }

        /// <summary>Ctrl+V into the focused field, which the browser fills with the text it then holds.</summary>
        private static void Paste(cEXWB wb, IHTMLElement field, string text)
        {
            wb.SendKeyDown(Keys.ControlKey);
            wb.SendKeyDown(Keys.V);
            ((IHTMLInputElement)field).value = text;
            wb.SendKeyUp(Keys.V);
            wb.SendKeyUp(Keys.ControlKey);
        }

        private static string Name(ElementActionBase action)
        {
            // A missing name attribute gives null, so a comparison with a name string is then
            // simply false.
            var name = action.ElementIdentification.Attributes.FirstOrDefault(a => a.Name == "name");
            return name == null ? null : name.Value;
        }

        /// <summary>The element of the page shown whose name attribute (or tag and text) is given.</summary>
        private static IHTMLElement Element(SEUMWebBrowser browser, string name, string text = null)
        {
            var doc = ((WebBrowserObject)browser.NativeBrowser).HtmlDocument;
            // tagName is upper case, so the lowercase name passed in is upper-cased first. Without
            // text, an element matches by its name attribute or by its tag, which lets "a" find
            // the first link.
            return doc.Elements.First(e => text == null ? (Equals(e.getAttribute("name"), name) || e.tagName == name.ToUpperInvariant()) : e.tagName == name.ToUpperInvariant() && e.innerText == text);
        }

        private static int FreePort()
        {
            // Port 0 lets the system pick a free loopback port. The listener is stopped again at
            // once, which leaves nothing listening on that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>Runs the body with SEUMWebBrowser on a shown form and a site serving the form page and its answer.</summary>
        private static void WithBrowser(Action<SEUMWebBrowser, TestSite> body)
        {
            Ui.RunSta(() =>
            {
                // The using blocks dispose the form first and the server after it, even when the
                // body throws.
                using (var server = new TestSite(Serve))
                using (var form = new Form { Width = 800, Height = 600 })
                {
                    body(Ui.ShowBrowser(form), server);
                }
            }, 60);
        }

        private static void Serve(HttpListenerContext context)
        {
            var path = context.Request.Url.AbsolutePath;
            // Only /form and /submit are served; every other path falls through to the 404 branch.
            if (path == "/form") TestSite.Send(context, FormPage);
            else if (path == "/submit") TestSite.Send(context, "<html><head><title>Sent</title></head><body>Thanks</body></html>");
            else
            {
                context.Response.StatusCode = 404;
                TestSite.Send(context, "<html><body>Not found</body></html>");
            }
        }
    }
}
