/*
 * Decides whether a page element belongs to one of the rich-text editors defined in
 * PlayerConfiguration.JSEditors and, if so, replays recorded text-write and text-delete actions by
 * rewriting the element's innerHTML. Detection runs in four stages, each only while no editor name
 * has been found. First, element inspection by tag, frame location and attributes, which also
 * produces the candidate list. Second, script src paths, which also collects those paths. Third,
 * stylesheet hrefs. Fourth, downloading the collected scripts and scanning their text for
 * keywords. The URI given at construction is used only to resolve relative script paths in that
 * last stage.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.IO;
using mshtml;
using WatiN.Core;
using WatiN.Core.Native.InternetExplorer;
using ValteMex.Logging;
using ValteMex.SEUM.Common.Actions;
using ValteMex.SEUM.Common.Helpers;
using ValteMex.SEUM.Player.WatiN.Configuration;

namespace ValteMex.SEUM.Player.WatiN
{
    /// <summary>
    /// Holds no detection state between calls, so each action repeats the full detection for its
    /// element.
    /// </summary>
    internal class JSEditorHandler
    {
        static readonly Log log = new Log();

        Uri currentUri;

        public JSEditorHandler(Uri currentUri)
        {
            this.currentUri = currentUri;
        }

        /// <summary>
        /// Returns true when an editor is recognised and the text is written. Returns false when no
        /// editor matches or the element is not an Internet Explorer element. Null arguments throw
        /// before detection starts.
        /// </summary>
        public bool TryHandleJSEditor(Element element, ActionTextWrite action)
        {
            if (element == null)
                throw new ArgumentNullException("element");
            if (action == null)
                throw new ArgumentNullException("action");

            var jsEditor = GetMatchingJSEditor(element);
            if (jsEditor != null)
            {
                log.DebugFormat("Found JS editor: {0}", jsEditor);
                var nativeElement = element.NativeElement as IEElement;
                if (nativeElement == null)
                    return false;
                var htmlElement = nativeElement.AsHtmlElement;
                string currentHtml = htmlElement.innerHTML ?? String.Empty;
                // A CRLF anywhere in the existing HTML puts TextHelper into its multiline mode for
                // every character of this action.
                bool multiline = currentHtml.Contains("\r\n");
                int count = action.Text.Length;
                // The start position is computed once from the original HTML, and character i goes
                // to position + i. With position 5 and text "ab", 'a' is written at 5 and 'b' at
                // 6, in HTML that already contains 'a'.
                int position = TextHelper.GetInputPositionWithHTMLTags(currentHtml, action.InputPosition);

                for (int i = 0; i < count; ++i)
                {
                    string newHtml = TextHelper.WriteCharToString(currentHtml, position + i, action.Text[i], multiline);
                    log.DebugFormat("Writing '{0}': {1}", action.Text[i], newHtml);
                    // innerHTML is assigned after each character and currentHtml follows it, so
                    // each write builds on the previous result. An empty text skips the loop and
                    // still returns true.
                    htmlElement.innerHTML = newHtml;
                    currentHtml = newHtml;
                }
                return true;
            }
            else
            {
                log.Warn("Text write action for element that was not text field nor known JS editor. Ignoring text write action.");
            }
            return false;
        }

        /// <summary>
        /// Follows the same true/false rules as the write overload, but applies the whole delete
        /// with one innerHTML assignment.
        /// </summary>
        public bool TryHandleJSEditor(Element element, ActionTextDelete action)
        {
            if (element == null)
                throw new ArgumentNullException("element");
            if (action == null)
                throw new ArgumentNullException("action");

            var jsEditor = GetMatchingJSEditor(element);
            if (jsEditor != null)
            {
                log.DebugFormat("Found JS editor: {0}", jsEditor);
                // The editor name is lower-cased before comparison, so a configured name that
                // differs only in case also takes the special branch.
                switch (jsEditor.ToLowerInvariant())
                {
                    case "tinymce":
                        {
                            var nativeElement = element.NativeElement as IEElement;
                            if (nativeElement == null)
                                return false;
                            var htmlElement = nativeElement.AsHtmlElement;
                            string currentHtml = htmlElement.innerHTML ?? String.Empty;
                            bool multiline = currentHtml.Contains("\r\n");
                            int position = TextHelper.GetInputPositionWithHTMLTags(currentHtml, action.DeletePosition);
                            // tinyMCE seems to store empty space differently from other JS editors
                            string actionText = action.Text;
                            // Only a delete text of exactly one space is rewritten; any other
                            // text, including several spaces, goes to DeleteTextOnPosition
                            // unchanged.
                            if (actionText == " ")
                            {
                                actionText = "<P>&nbsp;</P>";
                            }
                            htmlElement.innerHTML = TextHelper.DeleteTextOnPosition(currentHtml, actionText, position, multiline);
                        }
                        return true;
                    // Same steps as the special branch, without the space rewrite.
                    default:
                        {
                            var nativeElement = element.NativeElement as IEElement;
                            if (nativeElement == null)
                                return false;
                            var htmlElement = nativeElement.AsHtmlElement;
                            string currentHtml = htmlElement.innerHTML ?? String.Empty;
                            bool multiline = currentHtml.Contains("\r\n");
                            int position = TextHelper.GetInputPositionWithHTMLTags(currentHtml, action.DeletePosition);
                            htmlElement.innerHTML = TextHelper.DeleteTextOnPosition(currentHtml, action.Text, position, multiline);
                        }
                        return true;
                }
            }
            else
            {
                log.Warn("Text delete action for element that was not text field nor known JS editor. Ignoring text delete action.");
            }
            return false;
        }

        /// <summary>
        /// Returns null when the element is not an Internet Explorer element or its document is not
        /// an IHTMLDocument2. Otherwise it returns the name from the first stage that finds one.
        /// </summary>
        private string GetMatchingJSEditor(Element element)
        {
            var nativeElement = element.NativeElement as IEElement;
            if (nativeElement == null)
                return null;
            mshtml.IHTMLElement htmlElement = nativeElement.AsHtmlElement;

            var doc = htmlElement.document as mshtml.IHTMLDocument2;
            if (doc == null)
                return null;

            string match = null;
            List<JSEditorConfigurationElement> possibleEditors;
            var allScriptPaths = new List<string>();

            log.Debug("Determining if element is known JS editor.");

            // Always runs first, because it builds possibleEditors, the only candidates the later
            // stages consider.
            match = GetMatchingEditorByElementInspection(element, doc, out possibleEditors);
            if (match == null)
            {
                log.Debug("No editor found so far. Trying script name search.");
                // If no candidate has script path hints, allScriptPaths comes back empty and the
                // final scan downloads nothing.
                match = GetMatchingEditorByScriptPaths(possibleEditors, doc, out allScriptPaths);
            }
            if (match == null)
            {
                log.Debug("No editor found so far. Trying style name search.");
                match = GetMatchingEditorByStyles(possibleEditors, doc);
            }
            if (match == null)
            {
                log.Debug("No editor found by page inspection, trying JS files scan for keywords.");
                match = GetMatchingEditorByScriptScan(possibleEditors, allScriptPaths);
            }

            return match;
        }

        /// <summary>
        /// A candidate that passes the tag and frame tests joins possibleEditors whether or not its
        /// attributes match. The later stages therefore only weigh editors consistent with where
        /// the element sits.
        /// </summary>
        string GetMatchingEditorByElementInspection(Element element, mshtml.IHTMLDocument2 doc, out List<JSEditorConfigurationElement> possibleEditors)
        {
            using (log.Block())
            {
                string match = null;
                possibleEditors = new List<JSEditorConfigurationElement>();
                var window = doc.parentWindow;
                // The element counts as framed when its window has a parent that is not the window
                // itself.
                bool inFrame = window.parent != null && window.parent != window.self;
                foreach (JSEditorConfigurationElement candidate in PlayerConfiguration.Instance.JSEditors)
                {
                    log.DebugFormat("Checking if element is JS editor: {0}", candidate.Name);
                    if (!element.TagName.Equals(candidate.EditorElementTag, StringComparison.OrdinalIgnoreCase))
                    {
                        log.DebugFormat("Element does not match editor tag {0}", candidate.EditorElementTag);
                        continue;
                    }
                    if (candidate.IsInFrame != inFrame)
                    {
                        log.DebugFormat("Element does not match FRAME location. Should be in frame: {0} Is in frame: {1}", candidate.IsInFrame, inFrame);
                        continue;
                    }
                    possibleEditors.Add(candidate);
                    if (candidate.ElementAttributes != null)
                    {
                        log.Verbose("Checking attributes");
                        foreach (var matchingAttribute in candidate.ElementAttributes)
                        {
                            var attributeValue = element.GetAttributeValue(matchingAttribute.Name);
                            log.VerboseFormat("Checking attribute {0}={1} against {0}={2}", matchingAttribute.Name, attributeValue, matchingAttribute.Value);
                            // Patterns are regular expressions searched anywhere in the value,
                            // ignoring case, so "cke_.*" matches the class "x cke_editable". A
                            // null attribute value is skipped.
                            if (attributeValue != null && Regex.IsMatch(attributeValue, matchingAttribute.Value, RegexOptions.IgnoreCase))
                            {
                                log.DebugFormat("Element attribute {0}={1} matches value for editor definition.", matchingAttribute.Name, matchingAttribute.Value);
                                match = candidate.Name;
                                // This break leaves only the attribute loop. The candidate loop
                                // goes on, so a later candidate that also matches replaces this
                                // name, and the last matching candidate in configuration order is
                                // returned.
                                break;
                            }
                        }
                    }
                }
                return match;
            }
        }

        /// <summary>
        /// Returns the name of a candidate whose script path hint occurs in a script src, and hands
        /// back every collected src for the script scan.
        /// </summary>
        private string GetMatchingEditorByScriptPaths(IEnumerable<JSEditorConfigurationElement> possibleEditors, mshtml.IHTMLDocument2 doc, out List<string> scriptPaths)
        {
            using (log.Block())
            {
                string match = null;
                scriptPaths = new List<string>();

                log.Verbose("Checking script paths");
                foreach (var candidate in possibleEditors)
                {
                    if (candidate.ScriptPathContains != null)
                    {
                        log.VerboseFormat("Checking if element is JS editor: {0}", candidate.Name);
                        var aDoc = doc;
                        // For in-frame candidates, scripts are read from the parent window's
                        // document when it can be reached; otherwise the element's own document is
                        // used.
                        if (candidate.IsInFrame)
                        {
                            var window = doc.parentWindow;
                            if (window != null && window.parent != null && window.parent.document != null)
                            {
                                // Inside frame, so actual editor element is in other document
                                aDoc = window.parent.document;
                            }
                        }
                        foreach (mshtml.IHTMLElement scriptEl in aDoc.scripts)
                        {
                            var srcAttr = scriptEl.getAttribute("src", 0);
                            if ( srcAttr != null)
                            {
                                string path = srcAttr.ToString();
                                // Each candidate with hints rescans the document, and this
                                // Contains test keeps each src only once, in the order first seen.
                                if (!scriptPaths.Contains(path))
                                {
                                    scriptPaths.Add(path);
                                    log.VerboseFormat("Adding script path: {0}", path);
                                }
                            }
                        }
                        foreach (var scriptPathPart in candidate.ScriptPathContains)
                        {
                            log.VerboseFormat("Checking paths against: {0}", scriptPathPart);
                            // Substring test on lower-cased strings: the hint "wysiwyg.js" matches
                            // "/lib/WYSIWYG.JS". As in element inspection, the break exits only
                            // this loop, so a later matching candidate replaces the name.
                            var path = scriptPaths.FirstOrDefault(p => p.ToLowerInvariant().Contains(scriptPathPart.ToLowerInvariant()));
                            if (path != null)
                            {
                                log.DebugFormat("Found matching script path for '{0}': {1}.", scriptPathPart, path);
                                match = candidate.Name;
                                break;
                            }
                        }
                    }
                }
                return match;
            }
        }

        /// <summary>
        /// Collects stylesheet hrefs again for each candidate that has stylesheet hints; these
        /// paths are not passed on to the script scan. As with script paths, a later matching
        /// candidate replaces an earlier match.
        /// </summary>
        private string GetMatchingEditorByStyles(IEnumerable<JSEditorConfigurationElement> possibleEditors, mshtml.IHTMLDocument2 doc)
        {
            using (log.Block())
            {
                string match = null;
                log.Verbose("Checking styles paths");
                foreach (var candidate in possibleEditors)
                {
                    if (candidate.StylesheetPathContains != null)
                    {
                        log.VerboseFormat("Checking if element is JS editor: {0}", candidate.Name);
                        var aDoc = doc;
                        if (candidate.IsInFrame)
                        {
                            var window = doc.parentWindow;
                            if (window != null && window.parent != null && window.parent.document != null)
                            {
                                // Inside frame, so actual editor element is in other document
                                aDoc = window.parent.document;
                            }
                        }
                        var stylePaths = new List<string>();
                        // An entry counts only when its rel equals stylesheet, ignoring case, and
                        // it has an href.
                        foreach (mshtml.IHTMLElement linkElement in aDoc.links)
                        {
                            var relAttr = linkElement.getAttribute("rel", 0);
                            if (relAttr != null && relAttr.ToString().Equals("stylesheet", StringComparison.OrdinalIgnoreCase))
                            { 
                                var hrefAttr = linkElement.getAttribute("href", 0);
                                if (hrefAttr != null)
                                {
                                    string path = hrefAttr.ToString();
                                    stylePaths.Add(path);
                                    log.VerboseFormat("Adding style path: {0}", path);
                                }
                            }
                        }
                        foreach (var stylesheetPathPart in candidate.StylesheetPathContains)
                        {
                            log.VerboseFormat("Checking paths against: {0}", stylesheetPathPart);
                            var path = stylePaths.FirstOrDefault(p => p.ToLowerInvariant().Contains(stylesheetPathPart.ToLowerInvariant()));
                            if (path != null)
                            {
                                log.DebugFormat("Found matching stylesheet path for '{0}': {1}.", stylesheetPathPart, path);
                                match = candidate.Name;
                                break;
                            }
                        }
                    }
                }
                return match;
            }
        }

        /// <summary>
        /// Downloads the collected scripts one by one and searches their text for candidate
        /// keywords, stopping at the first script that yields a match.
        /// </summary>
        private string GetMatchingEditorByScriptScan(IEnumerable<JSEditorConfigurationElement> possibleEditors, IEnumerable<string> scriptPaths)
        {
            using (log.Block())
            {
                string match = null;
                log.Verbose("Scanning scripts");

                var baseUriBuilder = new StringBuilder();
                baseUriBuilder.Append(currentUri.GetLeftPart(UriPartial.Authority));
                int count = currentUri.Segments.Length - 1;
                if (currentUri.ToString().EndsWith("/"))
                    count = currentUri.Segments.Length;
                foreach (var segment in currentUri.Segments.Take(count))
                    baseUriBuilder.Append(segment);
                var baseUri = new Uri(baseUriBuilder.ToString());
                log.VerboseFormat("Base URI for scripts: {0}", baseUri);

                foreach (var scriptPath in scriptPaths)
                {
                    log.VerboseFormat("Scanning script path: {0}", scriptPath);
                    Uri scriptUri = null;
                    bool urlFound = false;
                    if (scriptPath.Contains("://"))
                        urlFound = Uri.TryCreate(scriptPath, UriKind.Absolute, out scriptUri);
                    else if (scriptPath.StartsWith("/"))
                    {
                        urlFound = Uri.TryCreate(string.Format("{0}{1}", baseUri.GetLeftPart(UriPartial.Authority), scriptPath), UriKind.Absolute, out scriptUri);
                    }
                    else
                        urlFound = Uri.TryCreate(baseUri, scriptPath, out scriptUri);
                    if (!urlFound)
                    {
                        log.ErrorFormat("Unable to create script URI for script path: {0}", scriptPath);
                        continue;
                    }
                    // Only URIs whose full string ends exactly with ".js", case-sensitively, are
                    // downloaded.
                    if (!scriptUri.ToString().EndsWith(".js"))
                    {
                        log.VerboseFormat("Script URI {0} is not pointing to JS file. Skipping.", scriptUri);
                        continue;
                    }
                    try
                    {
                        // A failed request, an error status or a read failure ends up in the catch
                        // below, is logged, and the loop moves on to the next script.
                        var req = (HttpWebRequest)WebRequest.Create(scriptUri);
                        req.Method = "GET";
                        using (var response = req.GetResponse())
                        using (var stream = response.GetResponseStream())
                        using (var reader = new StreamReader(stream))
                        {
                            string line;
                            // The keyword listing is built only when verbose logging is on, which
                            // avoids the string joins otherwise.
                            if (log.IsVerboseEnabled)
                            {
                                log.Verbose("Got script file, scanning for:");
                                foreach (var candidate in possibleEditors)
                                {
                                    if (candidate.ScriptContains != null)
                                        log.VerboseFormat("{0}: {1}", candidate.Name, String.Join(", ", candidate.ScriptContains.ToArray()));
                                }
                            }
                            // Reading stops as soon as a match is set, so the rest of the file is
                            // not read. Within a line, the first candidate in list order with any
                            // keyword present, ignoring case, wins.
                            while ((line = reader.ReadLine()) != null && match == null)
                            {
                                foreach (var candidate in possibleEditors)
                                {
                                    if (candidate.ScriptContains != null)
                                    {
                                        if (candidate.ScriptContains.Any(keyword => line.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) > -1))
                                        {
                                            log.DebugFormat("Found editor {0} by script scan.", candidate.Name);
                                            match = candidate.Name;
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        log.Error("Error when scanning script files for editor keywords.", ex);
                    }
                    // A match ends the outer loop, so no further scripts are downloaded.
                    if (match != null)
                        break;
                }
                return match;
            }
        }
    }
}
