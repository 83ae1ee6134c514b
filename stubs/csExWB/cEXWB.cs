// Stand-in for Internet Explorer hosted by the csExWB control (cEXWB). This part loads pages:
// Navigate fetches over HTTP (HttpWebRequest, with the session's cookies) or from a file, parses
// the page into the mshtml stand-in (Dom.cs), keeps back/forward history and raises the control's
// events in the order IE does: BeforeNavigate2, the ProtocolHandler* events per request,
// NavigateError (HTTP status, or 0x800C0008 when the server can't be reached), NavigateComplete2,
// the frames' own events, DocumentComplete and StatusTextChange. A 401 asks WBAuthenticate; an
// attachment or a response that is no page goes through the FileDownloadEx* events. As in IE the
// load runs after Navigate returns, when the thread's message loop next runs (one that a key
// started, after that key's release). The view and the person's input are in cEXWB.2.cs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using IfacesEnumsStructsClasses;
using mshtml;

namespace csExWB
{
    public partial class cEXWB : Control
    {
        /// <summary>INET_E_DOWNLOAD_FAILURE: the server could not be reached.</summary>
        private const int DownloadFailure = unchecked((int)0x800C0008);
        private const string ErrorPageUrl = "res://ieframe.dll/dnserrordiagoff_webOC.htm#";

        /// <summary>WinInet's cookie store is shared by every browser of the process.</summary>
        private static CookieContainer cookies = new CookieContainer();

        private readonly Dictionary<string, NetworkCredential> credentials = new Dictionary<string, NetworkCredential>();
        private readonly WebBrowserObject top;
        private readonly List<string> history = new List<string>();
        private int historyIndex = -1;
        private int generation;

        public event EventHandler<StatusTextChangeEventArgs> StatusTextChange;
        public event EventHandler<BeforeNavigate2EventArgs> BeforeNavigate2;
        public event EventHandler<NavigateComplete2EventArgs> NavigateComplete2;
        public event EventHandler<DocumentCompleteEventArgs> DocumentComplete;
        public event RefreshBeginEventHandler RefreshBegin;
        public event RefreshEndEventHandler RefreshEnd;
        public event EventHandler WBOnDocumentChanged;
        public event EventHandler<ProcessUrlActionEventArgs> ProcessUrlAction;
        public event EventHandler<NavigateErrorEventArgs> NavigateError;
        public event EventHandler<ProtocolHandlerBeginTransactionEventArgs> ProtocolHandlerBeginTransaction;
        public event EventHandler<ProtocolHandlerOnResponseEventArgs> ProtocolHandlerOnResponse;
        public event EventHandler<ProtocolHandlerDataFullyAvailableEventArgs> ProtocolHandlerDataFullyAvailable;
        public event EventHandler<ProtocolHandlerOperationFailedEventArgs> ProtocolHandlerOperationFailed;
        public event EventHandler<FileDownloadExEventArgs> FileDownloadExStart;
        public event EventHandler<FileDownloadExProgressEventArgs> FileDownloadExProgress;
        public event EventHandler<FileDownloadExDownloadFileFullyWrittenEventArgs> FileDownloadExDownloadFileFullyWritten;
        public event EventHandler<FileDownloadExEndEventArgs> FileDownloadExEnd;
        public event AuthenticateEventHandler WBAuthenticate;
        public event EventHandler<SecurityProblemEventArgs> WBSecurityProblem;

        public object ObjectForScripting { get; set; }
        public bool RegisterAsBrowser { get; set; }
        /// <summary>Off, downloads are dropped (IE would show its own download dialog).</summary>
        public bool UseInternalDownloadManager { get; set; }

        public object WebbrowserObject { get { return top; } }
        public string LocationUrl { get { return top.LocationURL; } }
        public string DocumentSource { get { return top.HtmlDocument == null ? string.Empty : top.HtmlDocument.Source; } }
        public string DocumentTitle { get { return top.HtmlDocument == null ? string.Empty : top.HtmlDocument.title; } }
        public bool CanGoBack { get { return historyIndex > 0; } }
        public bool CanGoForward { get { return historyIndex >= 0 && historyIndex < history.Count - 1; } }
        public bool Busy { get; private set; }
        public tagREADYSTATE ReadyState { get; private set; }
        /// <summary>True once the top document and all its frames are loaded.</summary>
        public bool MainDocumentFullyLoaded { get; private set; }

        public void Navigate(string url)
        {
            NavigateIn(top, url, null, -1);
        }

        public void GoBack()
        {
            if (CanGoBack) NavigateIn(top, history[historyIndex - 1], null, historyIndex - 1);
        }

        public void GoForward()
        {
            if (CanGoForward) NavigateIn(top, history[historyIndex + 1], null, historyIndex + 1);
        }

        public void Stop()
        {
            generation++;
            Finish();
        }

        /// <summary>Reloads the document shown; as in IE only RefreshBegin/RefreshEnd are raised, no navigation events.</summary>
        public new void Refresh()
        {
            if (RefreshBegin != null) RefreshBegin(this);
            if (string.IsNullOrEmpty(top.LocationURL))
            {
                if (RefreshEnd != null) RefreshEnd(this);
                return;
            }
            var gen = Begin();
            var url = top.LocationURL;
            Post(() => Load(top, url, null, gen, historyIndex, true));
        }

        public void LoadHtmlIntoBrowser(string html)
        {
            generation++;
            top.HtmlDocument = new HTMLDocumentClass(top, "about:blank", html);
            top.LocationURL = "about:blank";
            focused = null;
            MainDocumentFullyLoaded = true;
            Finish();
            Relayout();
        }

        public void ClearSessionCookies()
        {
            ClearCookieJar();
        }

        /// <summary>Empties the session's cookie jar (every browser's); the stand-in keeps no cookies on disk.</summary>
        public static void ClearCookieJar()
        {
            cookies = new CookieContainer();
        }

        public List<IfacesEnumsStructsClasses.IWebBrowser2> GetFrames(IfacesEnumsStructsClasses.IWebBrowser2 browser)
        {
            var doc = ((WebBrowserObject)browser).HtmlDocument;
            return doc == null ? new List<IfacesEnumsStructsClasses.IWebBrowser2>() : doc.Frames.ConvertAll(f => (IfacesEnumsStructsClasses.IWebBrowser2)f);
        }

        protected override void Dispose(bool disposing)
        {
            generation++;
            base.Dispose(disposing);
        }

        /// <summary>Navigates the top browser or a frame; historyTarget is the history entry shown, -1 for a new one.</summary>
        internal void NavigateIn(WebBrowserObject browser, string url, byte[] postData, int historyTarget, string contentType = null)
        {
            url = Resolve(null, url);
            var before = new BeforeNavigate2EventArgs(url, browser == top);
            if (BeforeNavigate2 != null) BeforeNavigate2(this, before);
            if (before.Cancel) return;
            var gen = Begin();
            if (StatusTextChange != null) StatusTextChange(this, new StatusTextChangeEventArgs(url));
            Post(() => Load(browser, url, postData, gen, historyTarget, false, contentType));
        }

        private int Begin()
        {
            Busy = true;
            ReadyState = tagREADYSTATE.READYSTATE_LOADING;
            MainDocumentFullyLoaded = false;
            return ++generation;
        }

        private void Finish()
        {
            Busy = false;
            ReadyState = tagREADYSTATE.READYSTATE_COMPLETE;
            MainDocumentFullyLoaded = top.HtmlDocument != null;
        }

        private void Post(Action action)
        {
            if (!IsHandleCreated) CreateHandle();
            if (keyDown) heldLoad = action;
            else BeginInvoke(action);
        }

        private void Load(WebBrowserObject browser, string url, byte[] postData, int gen, int historyTarget, bool refresh, string contentType = null)
        {
            if (gen != generation || IsDisposed) return;
            var loaded = LoadInto(browser, url, postData, gen, historyTarget, refresh, contentType);
            if (gen != generation) return;
            Finish();
            if (loaded && !refresh && DocumentComplete != null) DocumentComplete(this, new DocumentCompleteEventArgs(browser.LocationURL, browser == top, browser));
            if (refresh && RefreshEnd != null) RefreshEnd(this);
            if (StatusTextChange != null) StatusTextChange(this, new StatusTextChangeEventArgs("Done"));
        }

        /// <summary>Loads a document and its frames into browser; false when nothing was shown (download, cancel, stop).</summary>
        private bool LoadInto(WebBrowserObject browser, string url, byte[] postData, int gen, int historyTarget, bool refresh, string contentType = null)
        {
            using (var response = Fetch(url, postData, contentType))
            {
                if (gen != generation) return false;
                if (response.Status >= 400 || response.Status == DownloadFailure)
                {
                    var error = new NavigateErrorEventArgs(url, response.Status, browser.Name, browser);
                    if (NavigateError != null) NavigateError(this, error);
                    if (gen != generation || error.Cancel) return false;
                }
                if (response.IsDownload)
                {
                    Download(response, url);
                    return false;
                }
                var doc = new HTMLDocumentClass(browser, response.Url, response.ReadText());
                if (ProtocolHandlerDataFullyAvailable != null) ProtocolHandlerDataFullyAvailable(this, new ProtocolHandlerDataFullyAvailableEventArgs(url));
                browser.HtmlDocument = doc;
                browser.LocationURL = response.Url;
                if (browser == top)
                {
                    if (historyTarget < 0)
                    {
                        history.RemoveRange(historyIndex + 1, history.Count - historyIndex - 1);
                        history.Add(response.Status == DownloadFailure ? url : response.Url);
                        historyTarget = history.Count - 1;
                    }
                    historyIndex = historyTarget;
                    focused = null;
                }
                Relayout();
                if (!refresh && NavigateComplete2 != null) NavigateComplete2(this, new NavigateComplete2EventArgs(response.Url, browser == top));
                foreach (var frameElement in doc.Elements)
                {
                    var src = frameElement.Node.GetAttributeValue("src", null);
                    if ((frameElement.Node.Name != "frame" && frameElement.Node.Name != "iframe") || src == null) continue;
                    var frame = new WebBrowserObject(this, browser, frameElement.Node.GetAttributeValue("name", null)) { FrameElement = frameElement };
                    doc.Frames.Add(frame);
                    src = Resolve(response.Url, src);
                    var before = new BeforeNavigate2EventArgs(src, false);
                    if (!refresh && BeforeNavigate2 != null) BeforeNavigate2(this, before);
                    if (before.Cancel) continue;
                    // Frames load one after another inside this call, and each finishes with all
                    // its events before the next one starts; IE downloads frames asynchronously,
                    // so their events can interleave there.
                    var frameLoaded = LoadInto(frame, src, null, gen, -1, refresh);
                    if (gen != generation) return false;
                    if (frameLoaded && !refresh && DocumentComplete != null) DocumentComplete(this, new DocumentCompleteEventArgs(frame.LocationURL, false, frame));
                }
                Relayout();
                return true;
            }
        }

        private Response Fetch(string url, byte[] postData, string contentType)
        {
            if (ProtocolHandlerBeginTransaction != null) ProtocolHandlerBeginTransaction(this, new ProtocolHandlerBeginTransactionEventArgs(url));
            var response = new Response { Url = url, Status = 200, ContentType = "text/html" };
            try
            {
                var uri = new Uri(url);
                if (uri.Scheme == "about" || uri.Scheme == "res")
                {
                    response.Text = uri.Scheme == "res" ? ErrorPage(uri.Fragment.TrimStart('#')) : string.Empty;
                }
                else if (uri.IsFile)
                {
                    response.Body = File.OpenRead(uri.LocalPath);
                    response.Length = response.Body.Length;
                    // Only the file extension decides here whether a file on disk is shown as a
                    // page; IE also examines the file's first bytes and the MIME types registered
                    // on the system.
                    response.ContentType = Regex.IsMatch(uri.LocalPath, @"\.(html?|txt)$", RegexOptions.IgnoreCase) ? "text/html" : "application/octet-stream";
                }
                else
                {
                    FetchHttp(uri, postData, contentType, response);
                }
            }
            catch (Exception exc)
            {
                if (!(exc is WebException || exc is IOException || exc is UriFormatException || exc is UnauthorizedAccessException || exc is NotSupportedException)) throw;
                if (ProtocolHandlerOperationFailed != null) ProtocolHandlerOperationFailed(this, new ProtocolHandlerOperationFailedEventArgs(url));
                response.Dispose();
                response = new Response { Url = ErrorPageUrl + url, Status = DownloadFailure, ContentType = "text/html", Text = ErrorPage(url) };
            }
            return response;
        }

        /// <summary>A 401 asks WBAuthenticate (up to three times) and retries with the credentials given.</summary>
        private void FetchHttp(Uri uri, byte[] postData, string contentType, Response response)
        {
            for (var attempt = 0; ; attempt++)
            {
                var request = (HttpWebRequest)WebRequest.Create(uri);
                request.CookieContainer = cookies;
                request.UserAgent = "Mozilla/4.0 (compatible; MSIE 7.0; Windows NT 6.1)";
                NetworkCredential credential;
                // Stored credentials are always sent as Basic; WinInet in IE answers the scheme
                // the server's challenge asks for, which can also be Digest, NTLM or Negotiate.
                if (credentials.TryGetValue(uri.Authority, out credential))
                    request.Headers[HttpRequestHeader.Authorization] = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(credential.UserName + ":" + credential.Password));
                if (postData != null)
                {
                    request.Method = "POST";
                    request.ContentType = contentType ?? "application/x-www-form-urlencoded";
                    using (var stream = request.GetRequestStream()) stream.Write(postData, 0, postData.Length);
                }
                HttpWebResponse http;
                try
                {
                    http = (HttpWebResponse)request.GetResponse();
                }
                catch (WebException exc) when (exc.Response is HttpWebResponse)
                {
                    http = (HttpWebResponse)exc.Response;
                }
                if (http.StatusCode == HttpStatusCode.Unauthorized && attempt < 3)
                {
                    var authenticate = new AuthenticateEventArgs();
                    if (WBAuthenticate != null) WBAuthenticate(this, authenticate);
                    if (authenticate.handled && authenticate.retvalue == 0)
                    {
                        credentials[uri.Authority] = new NetworkCredential(authenticate.username, authenticate.password);
                        http.Close();
                        continue;
                    }
                }
                foreach (Cookie cookie in http.Cookies) WindowsHost.AddCookieEntry(cookie);
                response.Http = http;
                response.Status = (int)http.StatusCode;
                response.Url = http.ResponseUri.ToString();
                response.ContentType = http.ContentType;
                response.Disposition = http.Headers["Content-Disposition"];
                response.Length = http.ContentLength;
                response.Charset = Regex.Match(http.ContentType ?? string.Empty, @"charset=\s*""?([^"";\s]+)").Groups[1].Value;
                response.Body = http.GetResponseStream();
                if (ProtocolHandlerOnResponse != null)
                    ProtocolHandlerOnResponse(this, new ProtocolHandlerOnResponseEventArgs(uri.ToString(), response.Url != uri.ToString() ? response.Url : string.Empty));
                return;
            }
        }

        private void Download(Response response, string url)
        {
            if (!UseInternalDownloadManager) return;
            var match = Regex.Match(response.Disposition ?? string.Empty, @"filename\s*=\s*""?([^"";]+)");
            var name = match.Success ? match.Groups[1].Value.Trim() : Path.GetFileName(new Uri(url).LocalPath);
            var start = new FileDownloadExEventArgs { m_URL = url, m_Filename = name, m_FileSize = response.Length.ToString() };
            if (FileDownloadExStart != null) FileDownloadExStart(this, start);
            string path = null;
            if (!start.Cancel)
            {
                path = string.IsNullOrEmpty(start.m_PathToSave) ? Path.Combine(Path.GetTempPath(), name) : start.m_PathToSave;
                var cancelled = false;
                long done = 0;
                var buffer = new byte[8192];
                using (var file = File.Create(path))
                {
                    int count;
                    while (!cancelled && (count = response.Body.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        file.Write(buffer, 0, count);
                        done += count;
                        if (!start.m_SendProgressEvents || FileDownloadExProgress == null) continue;
                        var progress = new FileDownloadExProgressEventArgs { m_URL = url, m_Progress = (int)done, m_ProgressMax = (int)Math.Max(response.Length, done) };
                        FileDownloadExProgress(this, progress);
                        cancelled = progress.Cancel;
                    }
                }
                if (!cancelled && ProtocolHandlerDataFullyAvailable != null) ProtocolHandlerDataFullyAvailable(this, new ProtocolHandlerDataFullyAvailableEventArgs(url));
                if (!cancelled && FileDownloadExDownloadFileFullyWritten != null)
                    FileDownloadExDownloadFileFullyWritten(this, new FileDownloadExDownloadFileFullyWrittenEventArgs { m_URL = url, m_SavedFileNamePath = path });
            }
            if (FileDownloadExEnd != null) FileDownloadExEnd(this, new FileDownloadExEndEventArgs { m_URL = url, m_SavedFileNamePath = path });
        }

        /// <summary>Makes an address absolute: relative to baseUrl, a path on disk, or http:// for a bare host.</summary>
        internal static string Resolve(string baseUrl, string url)
        {
            url = (url ?? string.Empty).Trim();
            Uri absolute;
            if (baseUrl != null && Uri.TryCreate(new Uri(baseUrl), url, out absolute)) return absolute.ToString();
            if (Uri.TryCreate(url, UriKind.Absolute, out absolute)) return absolute.ToString();
            return File.Exists(url) ? new Uri(Path.GetFullPath(url)).ToString() : "http://" + url;
        }

        private static string ErrorPage(string url)
        {
            return "<html><head><title>Navigation Canceled</title></head><body><h1>This page can't be displayed</h1><p>"
                   + WebUtility.HtmlEncode(url) + "</p></body></html>";
        }

        private class Response : IDisposable
        {
            public string Url;
            public int Status;
            public string ContentType;
            public string Disposition;
            public string Charset;
            public long Length = -1;
            public string Text;
            public Stream Body;
            public HttpWebResponse Http;

            /// <summary>An attachment, or a successful response that is not a page.</summary>
            public bool IsDownload
            {
                get
                {
                    var type = (ContentType ?? string.Empty).ToLowerInvariant();
                    return (Disposition ?? string.Empty).ToLowerInvariant().Contains("attachment")
                           || (Status < 400 && Text == null && !(type.Length == 0 || type.StartsWith("text/html") || type.StartsWith("text/plain") || type.StartsWith("application/xhtml")));
                }
            }

            public string ReadText()
            {
                if (Text != null || Body == null) return Text ?? string.Empty;
                Encoding encoding;
                try { encoding = string.IsNullOrEmpty(Charset) ? Encoding.UTF8 : Encoding.GetEncoding(Charset); }
                catch (ArgumentException) { encoding = Encoding.UTF8; }
                using (var reader = new StreamReader(Body, encoding, true)) return reader.ReadToEnd();
            }

            public void Dispose()
            {
                if (Body != null) Body.Dispose();
                if (Http != null) Http.Close();
            }
        }
    }
}
