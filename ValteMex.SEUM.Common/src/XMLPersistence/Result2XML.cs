using System;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Security;
using System.Xml.Linq;
using ValteMex.SEUM.Common.Player;

namespace ValteMex.SEUM.Common.XMLPersistence
{
	/// <summary>
	/// This class represents converter from bunch of classes to XML document suitable for saving to file and back
	/// </summary>
	public class Result2XML
	{
		#region Constants

		/// <summary>
		/// Name of the element for result
		/// </summary>
		public const string ResultElementName = "result";

		/// <summary>
		/// Name of the element for result message element
		/// </summary>
		public const string MessageElementName = "message";

		/// <summary>
		/// Name of the element for list of step results element
		/// </summary>
		public const string StepsElementName = "steps";

		/// <summary>
		/// Name of the element for step result element in list of step results
		/// </summary>
		public const string StepElementName = "step";

		/// <summary>
		/// Name of the element for list of action results element
		/// </summary>
		public const string ActionsElementName = "actions";

		/// <summary>
		/// Name of the element for action result element in list of action results
		/// </summary>
		public const string ActionElementName = "action";

		/// <summary>
		/// Name of the element for screenshot before running step/action
		/// </summary>
		public const string ScreenshotBeforeElementName = "screenshotBefore";

		/// <summary>
		/// Name of the element for screenshot after running step/action
		/// </summary>
		public const string ScreenshotAfterElementName = "screenshotAfter";

		/// <summary>
		/// Name of the element for screenshot on failure while running step/action
		/// </summary>
		public const string ScreenshotFailureElementName = "screenshotFailure";

		/// <summary>
		/// Name of the element for page HTML after running step/action
		/// </summary>
		public const string PageHtmlElementName = "pageHtml";

		/// <summary>
		/// Name of the attribute for version in any element
		/// </summary>
		public const string VersionAttributeName = "version";

		/// <summary>
		/// Name of the attribute for id of executed result in <code>result</code> element
		/// </summary>
		public const string IdAttributeName = "id";

		/// <summary>
		/// Name of the attribute for id of recording in <code>result</code> element
		/// </summary>
		public const string RecordingIdAttributeName = "recordingId";

		/// <summary>
		/// Name of the attribute for id of step result in <code>step</code> element
		/// </summary>
		public const string StepIdAttributeName = "stepId";

		/// <summary>
		/// Name of the attribute for id of action result in <code>action</code> element
		/// </summary>
		public const string ActionIdAttributeName = "actionId";

		/// <summary>
		/// Name of the attribute for duration of executing result/step/action
		/// </summary>
		public const string DurationAttributeName = "duration";

		/// <summary>
		/// Name of the attribute for duration of playback
		/// </summary>
		public const string PlaybackDurationAttributeName = "playbackDuration";

		/// <summary>
		/// Name of the attribute for the time when the result was received
		/// </summary>
		public const string ReceivedAttributeName = "received";

		/// <summary>
		/// Name of the attribute for execution status of result/step/action
		/// </summary>
		public const string StatusAttributeName = "status";

		/// <summary>
		/// Name of the attribute for status whether the result has been finished
		/// </summary>
		public const string FinishedAttributeName = "finished";

		/// <summary>
		/// Name of the attribute for image type of screenshot png/jpeg
		/// </summary>
		public const string ImageTypeAttributeName = "imageType";

		/// <summary>
		/// Value of execution status of result/step/action that means successful
		/// </summary>
		public const string StatusSuccessful = "successful";

		/// <summary>
		/// Value of execution status of result/step/action that means failed
		/// </summary>
		public const string StatusFailed = "failed";

		/// <summary>
		/// Value of execution status of result/step/action that means unknown
		/// </summary>
		public const string StatusUnknown = "unknown";
		#endregion
		
		/// <summary>
		/// Converts single result instance to XML. <code>RunResult</code> contains stacktrace in the failexception, this stacktrace include file and line number of the SEUMAgentException has been created
		/// </summary>
		/// <param name="result">Result to convert to XML</param>
		/// <returns>Result converted to XML</returns>
		public static XElement ToXML(RunResult result)
		{
			// Includes current and failure screenshots and is not for logging, so image data is
			// embedded as base64 and the output can be read back by FromXML.
			return ToXML(result, true, true, false);
		}
		/// <summary>
		/// Converts single result instance to XML with controling whether to include logging of the result.
		/// </summary>
		/// <param name="result">Result to convert to XML</param>
		/// <param name="forLogging">Whether convert result to XML for logging</param>
		/// <returns>Result converted to XML</returns>
		public static XElement ToXML(RunResult result, bool forLogging)
		{
			// Even with forLogging false, all screenshots are included here.
			return ToXML(result, true, true, forLogging);
		}

		/// <summary>
		/// Converts single result instance to XML with controling whether to include current snapshots and current and failure screenshots and whether to include logging of the result.
		/// </summary>
		/// <param name="result">Result to convert to XML</param>
		/// <param name="includeCurrentScreenshots">Whether to include current snapshots and current screenshots, if there exists screenshot on failure it will be included anyway</param>
		/// <param name="includeFailedScreenshots">Whether to include snapshots and screenshots on failure</param>
		/// <returns>Result converted to XML</returns>
		public static XElement ToXML(RunResult result, bool includeCurrentScreenshots, bool includeFailedScreenshots)
		{
			return ToXML(result, includeCurrentScreenshots, includeFailedScreenshots, false);
		}

		/// <summary>
		/// Converts single result instance to XML with controling whether to include snapshots and screenshots and whether to include logging of the result.
		/// </summary>
		/// <param name="result">Result to convert to XML</param>
		/// <param name="includeCurrentScreenshots">Whether to include current snapshots and screenshots, if there exists screenshot on failure it will be included anyway</param>
		/// <param name="includeFailedScreenshots">Whether to include snapshots and screenshots on failure</param>
		/// <param name="forLogging">Whether convert result to XML for logging</param>
		/// <returns>Result converted to XML</returns>
		public static XElement ToXML(RunResult result, bool includeCurrentScreenshots, bool includeFailedScreenshots, bool forLogging)
		{
			// A new converter is made on each call. It holds only the three flags, so calls do not
			// share state.
			var converter = new ToXMLConverter(includeCurrentScreenshots, includeFailedScreenshots, forLogging);
			return converter.Convert(result);
		}

		/// <summary>
		/// Converts XML into single result instance
		/// </summary>
		/// <param name="xml">XML to convert to result</param>
		/// <returns>XML converted to result</returns>
		public static RunResult FromXML(string xml)
		{
			// XElement.Parse throws an XmlException on malformed text, before any result-specific
			// checks run.
			return FromXML(XElement.Parse(xml));
		}

		/// <summary>
		/// Converts XML into single result instance
		/// </summary>
		/// <param name="element">XML to convert to result, root element is expected</param>
		/// <returns>XML converted to result</returns>
		public static RunResult FromXML(XElement element)
		{
			var converter = new FromXMLConverter();
			return converter.Convert(element);
		}
		#region ToXML private worker class
		/// <summary>
		/// Private class that is used to convert a <code>RunResult</code> into XML.
		/// </summary>
		private class ToXMLConverter
		{
			/// <summary>
			/// With forLogging set, image data and page HTML are replaced by placeholder text. Such
			/// output cannot be read back as a screenshot.
			/// </summary>
			private readonly bool forLogging;
			private readonly bool includeCurrentScreenshots;
			private readonly bool includeFailedScreenshots;

			public ToXMLConverter(bool includeCurrentScreenshots, bool includeFailedScreenshots, bool forLogging)
			{
				this.forLogging = forLogging;
				this.includeCurrentScreenshots = includeCurrentScreenshots;
				this.includeFailedScreenshots = includeFailedScreenshots;
			}

			/// <summary>
			/// Converts <code>RunResult</code> instance into XML document.
			/// </summary>
			/// <param name="result">Result instance to convert into document.</param>
			/// <returns>Result converted to XML document.</returns>
			public XElement Convert(RunResult result)
			{
				if (result == null)
				{
					// A null result gives a null element rather than an exception, so every ToXML
					// overload can return null.
					return null;
				}
				string version = Assembly.GetExecutingAssembly().GetName().Version.ToString(3);
				// XAttribute formats TimeSpan values as xs:duration and DateTime values in
				// round-trip form. For example, 90 seconds becomes "PT1M30S". The explicit casts
				// in FromXMLConverter parse these forms.
				var element = new XElement(ResultElementName,
					new XAttribute(VersionAttributeName, version),
					new XAttribute(IdAttributeName, result.Id),
					new XAttribute(RecordingIdAttributeName, result.RecordingId),
					new XAttribute(DurationAttributeName, result.Duration),
					new XAttribute(PlaybackDurationAttributeName, result.PlaybackDuration),
					new XAttribute(ReceivedAttributeName, result.Received),
					new XAttribute(FinishedAttributeName, result.Finished),
					new XAttribute(StatusAttributeName, RunStatus2String(result.Status)));

				// The exception is written only when the result has its own fail exception.
				// FromXMLConverter reads any child named "exception" back into FailException.
				if (result.HasOwnFailException)
				{
					element.Add(Exception2XML.ToXML(result.FailException, forLogging));
				}
				if (result.ScreenshotBefore != null)
				{
					element.Add(ScreenshotToXML(ScreenshotBeforeElementName, result.ScreenshotBefore, includeCurrentScreenshots));
				}
				// The failure screenshot takes precedence: at most one of failure and after is
				// written, while before is independent. The failure screenshot follows
				// includeFailedScreenshots, and the others follow includeCurrentScreenshots.
				if (result.ScreenshotFailure != null)
				{
					element.Add(ScreenshotToXML(ScreenshotFailureElementName, result.ScreenshotFailure, includeFailedScreenshots));
				}
				else if (result.ScreenshotAfter != null)
				{
					element.Add(ScreenshotToXML(ScreenshotAfterElementName, result.ScreenshotAfter, includeCurrentScreenshots));
				}
				// create steps element with all steps results
				element.Add(new XElement(StepsElementName, result.StepsResults.Select(step => StepToXML(step))));
				return element;
			}

			/// <summary>
			/// Converts <code>StepResult</code> instance into XML element.
			/// </summary>
			/// <param name="step">Step result instance to convert as an element.</param>
			/// <returns>Step result converted to XML element.</returns>
			private XElement StepToXML(StepResult step)
			{
				var element = new XElement(StepElementName,
					new XAttribute(StepIdAttributeName, step.StepId),
					new XAttribute(DurationAttributeName, step.Duration),
					new XAttribute(StatusAttributeName, RunStatus2String(step.Status)));
				// Same rule as the run result: only a step's own fail exception is written.
				if (step.HasOwnFailException)
				{
					element.Add(Exception2XML.ToXML(step.FailException, forLogging));
				}
				if (step.ScreenshotBefore != null)
				{
					element.Add(ScreenshotToXML(ScreenshotBeforeElementName, step.ScreenshotBefore, includeCurrentScreenshots));
				}
				if (step.ScreenshotFailure != null)
				{
					element.Add(ScreenshotToXML(ScreenshotFailureElementName, step.ScreenshotFailure, includeFailedScreenshots));
					// Page HTML is written only next to a failure or after screenshot, and it
					// follows the same include flag as that screenshot. A step with HTML but
					// neither screenshot writes no pageHtml element.
					if (!string.IsNullOrEmpty(step.PageHTML))
					{
						element.Add(PageHTMLToXML(step.PageHTML, includeFailedScreenshots));
					}
				}
				else if (step.ScreenshotAfter != null)
				{
					element.Add(ScreenshotToXML(ScreenshotAfterElementName, step.ScreenshotAfter, includeCurrentScreenshots));
					if (!string.IsNullOrEmpty(step.PageHTML))
					{
						element.Add(PageHTMLToXML(step.PageHTML, includeCurrentScreenshots));
					}
				}
				// create actions element with all actions results
				element.Add(new XElement(ActionsElementName, step.ActionsResults.Select(action => ActionToXML(action))));
				return element;
			}

			/// <summary>
			/// Converts <code>ActionResult</code> instance into XML element.
			/// </summary>
			/// <param name="action">Action result instance to convert as an element.</param>
			/// <returns>Action result converted to XML element.</returns>
			private XElement ActionToXML(ActionResult action)
			{
				// Unlike run and step results, the action's exception is passed without a check.
				// XElement ignores null content, so a null return adds no child.
				var element = new XElement(ActionElementName,
					new XAttribute(ActionIdAttributeName, action.ActionId),
					new XAttribute(DurationAttributeName, action.Duration),
					new XAttribute(StatusAttributeName, RunStatus2String(action.Status)),
					Exception2XML.ToXML(action.FailException, forLogging)

					);
				if (action.ScreenshotBefore != null)
				{
					element.Add(ScreenshotToXML(ScreenshotBeforeElementName, action.ScreenshotBefore, includeCurrentScreenshots));
				}
				// Actions carry before and after screenshots only. No failure screenshot or page
				// HTML is written at this level.
				if (action.ScreenshotAfter != null)
				{
					element.Add(ScreenshotToXML(ScreenshotAfterElementName, action.ScreenshotAfter, includeCurrentScreenshots));
				}
				return element;
			}

			/// <summary>
			/// Converts screenshot instance into XML element with controling whether include image data.
			/// </summary>
			/// <param name="elementName">Name of the element for the screenshot.</param>
			/// <param name="screenshot">Screenshot instance to convert as an element.</param>
			/// <param name="includeData">Indicator whether to include image data.</param>
			/// <returns>Screenshot converted to XML element.</returns>
			private XElement ScreenshotToXML(string elementName, PageScreenshot screenshot, bool includeData)
			{
				if (screenshot == null)
				{
					throw new ArgumentNullException("screenshot");
				}
				var element = new XElement(elementName,
					new XAttribute(ImageTypeAttributeName, screenshot.ImageType),
					new XAttribute(IdAttributeName, screenshot.Id));
				// Without data the element keeps only imageType and id. ScreenshotFromXML then
				// sees an empty value and builds a screenshot from the id alone.
				if (!includeData)
				{
					return element;
				}
				if (forLogging)
				{
					// The placeholder is not valid base64, so passing logging output to FromXML
					// fails at Convert.FromBase64String.
					element.Add("... image data ...");
				}
				else
				{
					using (var imageStream = screenshot.GetImageStream())
					{
						// The stream is disposed right after its bytes are copied into the base64
						// text.
						element.Add(System.Convert.ToBase64String(imageStream.ToArray()));
					}
				}
				return element;
			}

			/// <summary>
			/// Converts html instance into XML element with controling whether include HTML data.
			/// </summary>
			/// <param name="html">HTML content</param>
			/// <param name="includeData">Indicator whether to include HTML data.</param>
			/// <returns>HTML converted to XML element.</returns>
			private XElement PageHTMLToXML(string html, bool includeData)
			{
				if (string.IsNullOrEmpty(html))
				{
					throw new ArgumentException("HTML can't be null or empty", "html");
				}
				// When not logging and includeData is false, an empty pageHtml element is still
				// written. Reading it back sets PageHTML to an empty string.
				return !forLogging ?
					new XElement(PageHtmlElementName, includeData ? html : string.Empty) :
					new XElement(PageHtmlElementName, "... page HTML ...");
			}

			/// <summary>
			/// Converts <code>RunStatus</code> instance into string.
			/// </summary>
			/// <param name="status"><code>RunStatus</code> to convert into string.</param>
			/// <returns><code>RunStatus</code> converted to string.</returns>
			private string RunStatus2String(RunStatus status)
			{
				// Any status other than Successful or Failed is written as "unknown" and reads
				// back as RunStatus.Unknown.
				switch (status)
				{
					case RunStatus.Successful:
						return StatusSuccessful;
					case RunStatus.Failed:
						return StatusFailed;
					default:
						return StatusUnknown;
				}
			}
		}
		#endregion
		#region FromXML private worker class
		/// <summary>
		/// Private class that is used to create a <code>RunResult</code> from XML document.
		/// </summary>
		private class FromXMLConverter
		{
			public FromXMLConverter()
			{
			}

			/// <summary>
			/// Converts XML document instance into <code>RunResult</code> instance.
			/// </summary>
			/// <param name="element">Document to convert into result.</param>
			/// <returns>Document converted to result instance.</returns>
			public RunResult Convert(XElement element)
			{
				// XName is compared with a plain string, so a root named "result" in a namespace
				// does not match and throws.
				if (element.Name != ResultElementName)
				{
					throw new XmlSyntaxException(string.Format("Element for run result has wrong name: {0}", element.Name));
				}
				// With no version attribute, this assembly's full four-part version is used.
				// Written documents carry only three parts.
				var version = Assembly.GetExecutingAssembly().GetName().Version;
				if (element.Attribute(VersionAttributeName) != null)
				{
					// new Version throws on a malformed or single-component string.
					version = new Version((string)element.Attribute(VersionAttributeName));
				}
				var result = new RunResult();
				if (element.Attribute(IdAttributeName) != null)
				{
					// The explicit XAttribute casts throw FormatException on values that do not
					// parse. Absent attributes leave the RunResult defaults.
					result.Id = (Guid)element.Attribute(IdAttributeName);
				}
				if (element.Attribute(RecordingIdAttributeName) != null)
				{
					result.RecordingId = (Guid)element.Attribute(RecordingIdAttributeName);
				}
				if (element.Attribute(ReceivedAttributeName) != null)
				{
					result.Received = (DateTime)element.Attribute(ReceivedAttributeName);
				}
				if (element.Attribute(StatusAttributeName) != null)
				{
					result.Status = String2RunStatus((string)element.Attribute(StatusAttributeName));
				}
				if (element.Attribute(FinishedAttributeName) != null)
				{
					result.Finished = (bool)element.Attribute(FinishedAttributeName);
				}
				if (element.Attribute(PlaybackDurationAttributeName) != null)
				{
					result.PlaybackDuration = (TimeSpan)element.Attribute(PlaybackDurationAttributeName);
				}
				// The exception element name is a literal here. The version is passed so
				// Exception2XML can interpret the structure it was written with.
				if (element.Element("exception") != null)
				{
					result.FailException = Exception2XML.FromXML(element.Element("exception"), version);
				}
				if (element.Element(ScreenshotBeforeElementName) != null)
				{
					result.ScreenshotBefore = ScreenshotFromXML(element.Element(ScreenshotBeforeElementName));
				}
				// Both after and failure screenshots are read if present, although the writer
				// emits only one of them.
				if (element.Element(ScreenshotAfterElementName) != null)
				{
					result.ScreenshotAfter = ScreenshotFromXML(element.Element(ScreenshotAfterElementName));
				}
				if (element.Element(ScreenshotFailureElementName) != null)
				{
					result.ScreenshotFailure = ScreenshotFromXML(element.Element(ScreenshotFailureElementName));
				}
				if (element.Element(StepsElementName) != null)
				{
					// Only children named "step" are read and others are ignored, so the name
					// check in StepFromXML does not fire from here. Steps are added in document
					// order.
					foreach (XElement stepNode in element.Element(StepsElementName).Elements(StepElementName))
					{
						result.AddStepResult(StepFromXML(stepNode, version));
					}
				}
				
				return result;
			}

			/// <summary>
			/// Worker method for converting <code>XML</code> instance into <code>StepResult</code> instance.
			/// </summary>
			/// <param name="element">Element to convert into step result.</param>
			/// <param name="xmlStructureVersion">Version of XML structure generation.</param>
			/// <returns>Element converted to step result instance.</returns>
			private StepResult StepFromXML(XElement element, Version xmlStructureVersion)
			{
				if (element.Name != StepElementName)
				{
					throw new XmlSyntaxException(string.Format("Element for step result has wrong name: {0}", element.Name));
				}
				var result = new StepResult();
				if (element.Attribute(StepIdAttributeName) != null)
				{
					result.StepId = (Guid)element.Attribute(StepIdAttributeName);
				}
				// The step duration attribute is not read here, so the step keeps the StepResult
				// default.
				if (element.Attribute(StatusAttributeName) != null)
				{
					result.Status = String2RunStatus((string)element.Attribute(StatusAttributeName));
				}
				if (element.Element("exception") != null)
				{
					result.FailException = Exception2XML.FromXML(element.Element("exception"), xmlStructureVersion);
				}
				if (element.Element(ScreenshotBeforeElementName) != null)
				{
					result.ScreenshotBefore = ScreenshotFromXML(element.Element(ScreenshotBeforeElementName));
				}
				if (element.Element(ScreenshotAfterElementName) != null)
				{
					result.ScreenshotAfter = ScreenshotFromXML(element.Element(ScreenshotAfterElementName));
				}
				if (element.Element(ScreenshotFailureElementName) != null)
				{
					result.ScreenshotFailure = ScreenshotFromXML(element.Element(ScreenshotFailureElementName));
				}
				if (element.Element(PageHtmlElementName) != null)
				{
					// The string cast returns the element's text. An empty element gives "", not
					// null.
					result.PageHTML = (string) element.Element(PageHtmlElementName);
				}
				if (element.Element(ActionsElementName) != null)
				{
					// Only children named "action" are read, in document order.
					foreach (XElement actionNode in element.Element(ActionsElementName).Elements(ActionElementName))
					{
						result.AddActionResult(ActionFromXML(actionNode, xmlStructureVersion));
					}
				}
				return result;
			}

			/// <summary>
			/// Worker method for converting <code>XML</code> instance into <code>ActionResult</code> instance.
			/// </summary>
			/// <param name="element">Element to convert into action result.</param>
			/// <param name="xmlStructureVersion">Version of XML structure generation.</param>
			/// <returns>Element converted to action result instance.</returns>
			private ActionResult ActionFromXML(XElement element, Version xmlStructureVersion)
			{
				if (element.Name != ActionElementName)
				{
					throw new XmlSyntaxException(string.Format("Element for action result has wrong name: {0}", element.Name));
				}
				var result = new ActionResult();
				if (element.Attribute(ActionIdAttributeName) != null)
				{
					result.ActionId = (Guid)element.Attribute(ActionIdAttributeName);
				}
				if (element.Attribute(DurationAttributeName) != null)
				{
					result.Duration = (TimeSpan)element.Attribute(DurationAttributeName);
				}
				if (element.Attribute(StatusAttributeName) != null)
				{
					result.Status = String2RunStatus((string)element.Attribute(StatusAttributeName));
				}
				if (element.Element("exception") != null)
				{
					result.FailException = Exception2XML.FromXML(element.Element("exception"), xmlStructureVersion);
				}
				if (element.Element(ScreenshotBeforeElementName) != null)
				{
					result.ScreenshotBefore = ScreenshotFromXML(element.Element(ScreenshotBeforeElementName));
				}
				if (element.Element(ScreenshotAfterElementName) != null)
				{
					result.ScreenshotAfter = ScreenshotFromXML(element.Element(ScreenshotAfterElementName));
				}
				return result;
			}

			/// <summary>
			/// Worker method for converting <code>XML</code> instance into <code>PageScreenshot</code> instance.
			/// </summary>
			/// <param name="element">Element to convert into screenshot.</param>
			/// <returns>Element converted to screenshot instance.</returns>
			private PageScreenshot ScreenshotFromXML(XElement element)
			{
				// Both attributes are required even though the image data is optional. The
				// screenshot is rebuilt from the id and the element text.
				if (element.Attribute(ImageTypeAttributeName) == null)
				{
					throw new XmlSyntaxException(string.Format("Missing attribute '{0}' for element <{1}>", ImageTypeAttributeName, element.Name));
				}
				if (element.Attribute(IdAttributeName) == null)
				{
					throw new XmlSyntaxException(string.Format("Missing attribute '{0}' for element <{1}>", IdAttributeName, element.Name));
				}
				var id = (Guid)element.Attribute(IdAttributeName);

				string elementValue = element.Value;
				// An empty value gives a screenshot without image data, which matches what is
				// written when includeData is false. Non-empty text must be valid base64 or
				// FromBase64String throws.
				return string.IsNullOrEmpty(elementValue)
					? new PageScreenshot(id)
					: new PageScreenshot(id, System.Convert.FromBase64String(element.Value));
			}

			/// <summary>
			/// Worker method for converting <code>string</code> instance into <code>RunStatus</code> instance.
			/// </summary>
			/// <param name="status">Status string to convert into enum instance.</param>
			/// <returns>Status string converted to enum instance.</returns>
			private RunStatus String2RunStatus(string status)
			{
				// The match ignores case, so "FAILED" maps to Failed. Callers pass only existing
				// attribute values, which are never null.
				switch (status.ToLowerInvariant())
				{
					case StatusSuccessful:
						return RunStatus.Successful;
					case StatusFailed:
						return RunStatus.Failed;
					default:
						return RunStatus.Unknown;
				}
			}
		}
		#endregion
	}
}
