/*
 * Downloads an XML manifest on a worker thread and keeps the action items it lists, keyed by id.
 * The request URL carries an MD5 hex hash of the machine, domain and user names. Initialize must
 * run first: it loads under _sync and reports through its callback whether the manifest is
 * available, and later calls report true without fetching again. Each WebAction holds a title and
 * a URL with the same hash spliced in. It can download its image on another thread or open its
 * URL, and PerformWebAction does the latter under the same lock.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Xml;

namespace ValteMex.SEUM.Recorder
{
	public static class WebBug
	{
		#region Static private
		private static bool _hasManifest = false;
		private static string _urlManifest = @"http://manifest.example/embedded_in_products/web_trans_watcher/GetManifest.aspx?target=STD&userhash=";
		private static string _hash = string.Empty;
		/// <summary>
		/// A later item with the same id replaces an earlier one.
		/// </summary>
		private static Dictionary<string, WebBug.WebAction> _webActions = new Dictionary<string, WebBug.WebAction>();
		private static object _sync = new object();
		#endregion
		#region Static public
		/// <summary>
		/// The callback runs on a thread-pool thread, so UI code must marshal back to the UI
		/// thread. It is not called if hashing fails, and an exception thrown by the callback
		/// itself is logged and swallowed.
		/// </summary>
		public static void Initialize(Action<bool> initialized)
		{
			ThreadPool.QueueUserWorkItem(e =>
			{
				lock (_sync)
				{
					try
					{
						if (_hasManifest)
						{
							initialized(true);
							return;
						}

						// The hash must be set before the URL is rewritten and before actions are
						// parsed, since both splice it in. The template is rewritten in place once,
						// so a retry after a failed load requests the same URL.
						if (_hash.Length == 0)
						{
							_hash = CreateUserHash();
							_urlManifest = _urlManifest.Replace("userhash=", "userhash=" + _hash);
						}
						GetManifestFile();
						initialized(_hasManifest);
					}
					catch (Exception ex)
					{
						LogHelper.Instance.Debug("Can not load manifest", ex);
					}
				}
			}
			);
			return;
		}

		public static bool HasManifest
		{
			get { return _hasManifest; }
		}

		/// <summary>
		/// Returns a copy of the dictionary, so callers can enumerate it without holding _sync. The
		/// WebAction objects themselves are shared.
		/// </summary>
		public static Dictionary<string, WebAction> ActionItems
		{
			get
			{
				return new Dictionary<string, WebAction>(_webActions);
			}
		}
		#endregion
		#region Static helpers

		/// <summary>
		/// Points the process-wide default proxy at the system proxy on every call. Any exception,
		/// including those GetResponse raises for error statuses, is logged and turns into a null
		/// result.
		/// </summary>
		private static HttpWebResponse SendWebRequest(string url)
		{
			HttpWebResponse response = null;
			try
			{
				WebRequest.DefaultWebProxy = WebRequest.GetSystemWebProxy();
				HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
				response = (HttpWebResponse)request.GetResponse();

				return response;
			}
			catch (Exception ex)
			{
				LogHelper.Instance.Debug(ex.Message + Environment.NewLine + ex.StackTrace);
			}

			return response;
		}

		/// <summary>
		/// Buffers the whole body in 1 KB chunks and parses it with no XmlResolver. Only valid
		/// /freetool/actions/actionitem elements are kept. _hasManifest becomes true only after
		/// parsing succeeds, and on any failure it keeps its previous value.
		/// </summary>
		private static void GetManifestFile()
		{
			try
			{
				HttpWebResponse webResponse = SendWebRequest(_urlManifest);
				if (webResponse == null || webResponse.StatusCode != HttpStatusCode.OK)
				{
					_hasManifest = false;
					return;
				}

				using (MemoryStream ms = new MemoryStream())
				{
					using (Stream stm = webResponse.GetResponseStream())
					{
						byte[] buffer = new byte[1024];
						int br = stm.Read(buffer, 0, buffer.Length);
						while (br > 0)
						{
							ms.Write(buffer, 0, br);
							br = stm.Read(buffer, 0, buffer.Length);
						}
					}
					// The writes left the stream at its end, so without this rewind Load would
					// read nothing.
					ms.Seek(0, SeekOrigin.Begin);
					XmlDocument doc = new XmlDocument();
					doc.XmlResolver = null;
					doc.Load(ms);
					XmlNodeList nodes = doc.SelectNodes("/freetool/actions/actionitem");
					foreach (XmlNode node in nodes)
					{
						WebAction webAction = new WebAction(node as XmlElement, _hash);
						if (webAction.IsValid)
						{
							_webActions[webAction.Key] = webAction;
						}
					}
					_hasManifest = true;
				}
			}
			catch (Exception ex)
			{
				LogHelper.Instance.Debug(ex.Message + Environment.NewLine + ex.StackTrace);
			}
		}

		/// <summary>
		/// Unknown keys are ignored. The call waits while Initialize is still loading.
		/// </summary>
		public static void PerformWebAction(string key)
		{
			lock (_sync)
			{
				if (_webActions.ContainsKey(key))
					_webActions[key].PerformAction();
			}
		}

		/// <summary>
		/// Only trimmed, absolute http or https URLs reach Process.Start, which opens them with the
		/// system's default handler. Null, blank or other schemes are ignored.
		/// </summary>
		private static void PerformSystemAction(string action)
		{
			try
			{
				if (action != null && action.Trim().Length > 0)
				{
					Uri uri;
					if (Uri.TryCreate(action.Trim(), UriKind.Absolute, out uri) &&
						(uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
					{
						Process.Start(uri.AbsoluteUri);
					}
				}
			}
			catch (Exception ex)
			{
				LogHelper.Instance.Debug(ex.Message + Environment.NewLine + ex.StackTrace);
			}
		}

		/// <summary>
		/// Joins the three names with no separator and encodes them as ASCII, so non-ASCII
		/// characters become '?'. The 16 MD5 bytes become 32 lowercase hex characters, and the
		/// result is empty if MD5.Create gives null.
		/// </summary>
		private static string CreateUserHash()
		{
			string machineIdentifier = Environment.MachineName + Environment.UserDomainName + Environment.UserName;
			ASCIIEncoding ascii = new ASCIIEncoding();
			byte[] machineIdentifierBytes = ascii.GetBytes(machineIdentifier);
			MD5 md5 = MD5.Create();

			byte[] bHash = null;
			if (md5 != null)
			{
				bHash = md5.ComputeHash(machineIdentifierBytes);
				md5.Clear();
			}

			StringBuilder sb = new StringBuilder(32);
			if (bHash != null)
			{
				foreach (byte b in bHash)
				{
					sb.Append(b.ToString("x2"));
				}
			}
			return sb.ToString().Trim();
		}
		#endregion

		#region public classes

		public class WebAction
		{
			#region privates
			private object _lockObj = new object();
			private string _key = string.Empty;
			private string _title = string.Empty;
			private string _url = string.Empty;
			#endregion
			#region construct
			/// <summary>
			/// Attribute names are trimmed and compared case-insensitively: id sets Key, text sets
			/// Title and url sets Url, and other attributes are skipped. The hash is then inserted
			/// after "userhash=". A URL without that marker is kept unchanged.
			/// </summary>
			public WebAction(XmlElement ele, string hash)
			{
				lock (_lockObj)
				{
					if (ele != null)
					{
						if (ele.HasAttributes)
						{
							foreach (XmlAttribute atr in ele.Attributes)
							{
								if (atr.Name.Trim().ToLowerInvariant() == "id")
								{
									_key = atr.Value.Trim();
								}
								else if (atr.Name.Trim().ToLowerInvariant() == "text")
								{
									_title = atr.Value.Trim();
								}
								else if (atr.Name.Trim().ToLowerInvariant() == "url")
								{
									_url = atr.Value.Trim();
								}
							}
						}
					}

					_url = _url.Replace("userhash=", "userhash=" + hash);
				}
			}
			#endregion
			#region get image from url
			/// <summary>
			/// Does nothing unless IsValid. The callback gets the buffered image with its position
			/// at the end, so it must seek before reading. The stream is disposed once the callback
			/// returns. Failures are logged and skip the callback.
			/// </summary>
			public void LoadImage(Action<MemoryStream, string> callback)
			{
				ThreadPool.QueueUserWorkItem(e =>
				{
					if (IsValid)
					{
						try
						{
							HttpWebResponse webResponse = SendWebRequest(_url);
							if (webResponse == null || webResponse.StatusCode != HttpStatusCode.OK)
							{
								return;
							}

							using (MemoryStream ms = new MemoryStream())
							{
								using (Stream stm = webResponse.GetResponseStream())
								{
									byte[] buffer = new byte[1024];
									int br = stm.Read(buffer, 0, buffer.Length);
									while (br > 0)
									{
										ms.Write(buffer, 0, br);
										br = stm.Read(buffer, 0, buffer.Length);
									}
								}
								callback(ms, Title);
							}
						}
						catch (Exception ex)
						{
							LogHelper.Instance.Debug(ex.Message + Environment.NewLine + ex.StackTrace);
						}
					}
				}
				);
			}
			#endregion
			#region public properties
			/// <summary>
			/// Id, text and url must all be non-blank. GetManifestFile keeps only actions that pass
			/// this test.
			/// </summary>
			public bool IsValid
			{
				get
				{
					return _key != null && _url != null && _title != null &&
						_key.Trim().Length > 0 &&
						_url.Trim().Length > 0 &&
						_title.Trim().Length > 0;
				}
			}

			public string Key
			{
				get { return _key; }
			}

			public string Url
			{
				get { return _url; }
			}

			public string Title
			{
				get { return _title; }
			}
			#endregion
			#region public methods
			/// <summary>
			/// Opens the hash-bearing Url, subject to PerformSystemAction's http/https check.
			/// </summary>
			public void PerformAction()
			{
				PerformSystemAction(_url);
			}
			#endregion
		}
		#endregion
	}
}
