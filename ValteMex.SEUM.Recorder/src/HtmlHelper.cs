/*
 * Opens the local help page WTWHelp.HTM, found beside the running assembly, as a file URL. With an
 * anchor, it looks up the default http handler's executable in the registry once, caches it in a
 * static field, and starts it directly with the URL and anchor. Without an anchor, or if that path
 * fails, the plain URL goes to PerformLaunch. Errors are logged at debug level rather than thrown.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Microsoft.Win32;

namespace ValteMex.SEUM.Recorder
{
    public class HtmlHelper
    {
        /// <summary>
        /// Stays empty until a lookup succeeds, so a failed lookup is tried again on the next call.
        /// </summary>
        static string _activeBrowser;

        public static void LaunchHelp(string landingAnchor)
        {
            string baseRequest = string.Empty;

            try
            {
                if (string.IsNullOrEmpty(_activeBrowser))
                {
                    RegistryKey key = null;
                    try
                    {
                        key = Registry.ClassesRoot.OpenSubKey(@"\http\shell\open\command\");
                        if (key != null)
                        {
                            object value = key.GetValue(null);
                            if (value != null)
                            {
                                string browser = value.ToString().ToLowerInvariant().Trim();
                                browser = browser.Replace('\"'.ToString(), "");
                                // Cuts off the arguments after the executable. For example,
                                // "c:\apps\web.exe" -url "%1" is lowercased and stripped of quotes
                                // to c:\apps\web.exe -url %1, then cut to c:\apps\web.exe.
                                if (!browser.EndsWith(".exe"))
                                {
                                    browser = browser.Substring(0, browser.LastIndexOf(".exe") + 4);
                                }
                                _activeBrowser = browser;
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        LogHelper.Instance.Debug("Can't start help", e);
                    }
                    finally
                    {
                        if (key != null)
                        {
                            key.Close();
                        }
                        LogHelper.Instance.Debug("Browser:" + _activeBrowser);
                    }
                }

                baseRequest = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                baseRequest = System.IO.Path.Combine(baseRequest, "WTWHelp.HTM");
                baseRequest = @"file:///" + baseRequest.Replace(@"\", "/");

                if (landingAnchor == null)
                {
                    landingAnchor = String.Empty;
                }
                landingAnchor = landingAnchor.Trim();
                // An anchor such as intro is normalised to #intro, while blank or null means no
                // anchor.
                if (landingAnchor.Length > 0 && !landingAnchor.StartsWith("#"))
                {
                    landingAnchor = "#" + landingAnchor;
                }

                // If no browser was found, _activeBrowser is null here. The call then throws, and
                // the catch opens the page without the anchor.
                if (landingAnchor.Length > 0 && _activeBrowser.EndsWith(".exe", StringComparison.InvariantCultureIgnoreCase))
                {
                    // Both the executable path and the URL are quoted so spaces in them stay
                    // within one argument.
                    Process.Start(@"""" + _activeBrowser + @"""", @"""" + baseRequest + landingAnchor + @"""");
                }
                else
                {
                    LogHelper.Instance.Debug("General help launch");
                    PerformLaunch(baseRequest);
                }
            }
            catch (Exception e)
            {
                LogHelper.Instance.Debug("Can't start help", e);
                // baseRequest is still empty if the failure happened before the path was built,
                // and then nothing is opened.
                if (baseRequest != null && baseRequest.Trim().Length > 0)
                {
                    PerformLaunch(baseRequest);
                }
            }

        }

        public static void PerformLaunch(string request)
        {
            try
            {
                // Mono (6.6 and later) no longer hands a file or an address to the desktop's
                // opener, so on Unix it is given to xdg-open here.
                if (Environment.OSVersion.Platform == PlatformID.Unix)
                    Process.Start("xdg-open", "\"" + request + "\"");
                else
                    Process.Start(request);
            }
            catch (Exception e)
            {
                LogHelper.Instance.Debug("Can't start help - General", e);
            }
        }
    }
}
