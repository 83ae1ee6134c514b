/*
 * Locates one WatiN element in an Internet Explorer page from a recorded ElementIdentification by
 * trying several strategies in turn. FindElement picks the target frame through GetTargetFrame,
 * and FindElementInDocument first tries a DOM location walk that must pass attribute and inner
 * HTML checks. It then filters elements by tag, inner HTML and ranked attributes, and falls back
 * to an unchecked location walk, an exact-match group index, screen coordinates and finally a
 * remembered candidate. ShouldStop can be set from another thread and is checked between stages,
 * making the search return null. The element found is rebuilt against the main browser object
 * before it is returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using ValteMex.Logging;
using ValteMex.SEUM.Common.Element;
using ValteMex.SEUM.Player.WatiN.Configuration;
using WatiN.Core;
using WatiN.Core.Comparers;
using WatiN.Core.Constraints;
using WatiN.Core.Native;
using WatiN.Core.Native.InternetExplorer;

namespace ValteMex.SEUM.Player.WatiN
{
	/// <summary>
	/// locationSearchAlreadyFailed is an instance field written during a search, so two searches
	/// running at once on one instance would share it.
	/// </summary>
	internal class FindElementHelper
	{
		/// <summary>
		/// Largest number of inner HTML characters written to the log; longer inner HTML is cut to
		/// this length and followed by "...".
		/// </summary>
		private const int ElementHTMLSampleLen = 200;
		/// <summary>
		/// Guards only shouldStop, so the flag can be read and written from different threads.
		/// </summary>
		private readonly object syncRoot = new object();
		private Log log = new Log();
		private IE browser;
		/// <summary>
		/// Element types whose inner HTML must also match the recorded inner HTML, both in
		/// TryLocationSearch and in the tag based search.
		/// </summary>
		private ElementType[] elementsForInnerHtml = new[] { 
																		   ElementType.Link,
																		   ElementType.Unknown,
																		   ElementType.Span,
																		   ElementType.Label,
																		   ElementType.Option
																	   };

		private bool shouldStop;
		/// <summary>
		/// Reset at the start of each FindElementInDocument and set only when the first location
		/// walk returns null. It stays false when the walk found an element that verification then
		/// rejected, so the later location pass still runs in that case.
		/// </summary>
		private bool locationSearchAlreadyFailed;
		/// <summary>
		/// Regex patterns matched case-insensitively against attribute names; an attribute whose
		/// name matches any pattern is skipped by every filter and check.
		/// </summary>
		private IEnumerable<string> attributestoIgnore;

		public FindElementHelper(IE browser)
		{
			this.browser = browser;
			attributestoIgnore = PlayerConfiguration.Instance.ElementAttributesToIgnore;
		}

		/// <summary>
		/// Checked between search stages; once true, FindElement and FindElementInDocument return
		/// null at the next check instead of continuing.
		/// </summary>
		public bool ShouldStop
		{
			get
			{
				bool result;
				lock (syncRoot)
				{
					result = shouldStop;
				}
				return result;
			}
			set
			{
				lock (syncRoot)
				{
					shouldStop = value;
				}
			}
		}



		/// <summary>
		/// Returns null when the frame is not found, a stop is requested, no strategy finds the
		/// element, or the element cannot be re-created for the browser.
		/// </summary>
		public Element FindElement(ElementIdentification identification)
		{
			using (log.Block())
			{
				if (log.IsDebugEnabled)
				{
					log.DebugFormat("Searching for element using identification: {0}", identification);
				}
				Document document = browser;
				// The first step of FramesLocation is skipped and only ChildLocation is followed.
				// With two steps, the second step's Index selects a frame in the browser's Frames;
				// with one step or none the browser document itself is searched.
				if (identification.FramesLocation.Count() > 1)
				{
					log.Debug("Element is in frame, searching for correct frame.");
					document = GetTargetFrame(browser, identification.FramesLocation.ChildLocation);
				}
				if (document == null)
				{
					log.Error("Target browser or frame for element was not found.");
					return null;
				}
				if (ShouldStop)
				{
					return null;
				}
				Element foundElement = FindElementInDocument(document, identification);

				if (foundElement == null)
					return null;

				// we must create a new Element instance of the same type but in the main browser object
				// otherwise the element.Document returns frame Document
				var finder = new NativeElementFinder(
					() => new NativeElementCollection(new INativeElement[] {foundElement.NativeElement}),
					foundElement.DomContainer,
					new[] {ElementTag.FromNativeElement(foundElement.NativeElement)},
					null);

				// Activator calls a constructor of the found element's concrete type taking the
				// browser and the finder. The finder wraps the found native element in a one-item
				// NativeElementCollection, so the new instance points to the same DOM node. Any
				// exception is logged and turns into a null result.
				var elementType = foundElement.GetType();
				Element resultElement;
				try
				{
					resultElement = Activator.CreateInstance(elementType, new object[] {browser, finder}) as Element;
				}
				catch (Exception)
				{
					log.ErrorFormat("Unable to create element instance from type {0}.", elementType.FullName);
					resultElement = null;
				}

				return resultElement;
			}
		}

		/// <summary>
		/// Strategies run in a fixed order and the first one that yields an element wins: verified
		/// location, single best attribute match, unchecked location, exact match at IndexInGroup,
		/// coordinates, then the inner HTML candidate.
		/// </summary>
		private Element FindElementInDocument(Document document, ElementIdentification identification)
		{
			if (log.IsDebugEnabled)
			{
				log.DebugFormat("Searching for element in document: {0}", document.Url);
			}
			if (log.IsVerboseEnabled)
			{
				log.VerboseFormat("Document source: {0}", document.Html);
			}
			var elementType = identification.ElementType;
			bool elementInnerHTMLFound = false;
			Element candidateElement = null;
			Element resultElement = null;
			ElementCollection innerHtmlElements = null;
			ElementCollection attributesElements = null;
			// Cleared here so that a failure flagged during an earlier document search does not
			// skip the location pass of this one.
			locationSearchAlreadyFailed = false;
			resultElement = TryLocationSearch(document, identification);
			if (resultElement != null)
			{
				return resultElement;	
			}
			log.Debug("Element not found by location, seaching by tag, attributes etc.");
			// An empty result ends the search at once with null, so the location, group index and
			// coordinates fallbacks are not tried at all.
			var elementsOfType = document.ElementsWithTag(identification.TagName, identification.InputType);
			if (elementsOfType.Count == 0)
			{
				log.WarnFormat("No element <{0}>(input type: {1}) was found in the page!", identification.TagName,
				               identification.InputType);
				return null;
			}
			LogElements(elementsOfType, "Found {0} elements by tag {1}", elementsOfType.Count, identification.TagName);
			if (ShouldStop)
			{
				return null;
			}
			if (elementsForInnerHtml.Contains(elementType))
			{
				if (log.IsDebugEnabled)
				{
					log.DebugFormat("Element is span, label, link or unknown - searching by InnerHtml: {0}",
					                identification.InnerHtml);
				}
				// With a null recorded InnerHtml the whole tag collection comes back unfiltered,
				// so elementInnerHTMLFound becomes true whenever there is any element of the tag.
				innerHtmlElements = FindElementsByInnerHtml(elementsOfType, identification.InnerHtml);
				if (innerHtmlElements.Count > 0)
				{
					elementInnerHTMLFound = true;
					LogElements(innerHtmlElements, "Found {0} elements by InnerHtml", innerHtmlElements.Count);
				}
				else
				{
					log.Debug("Found no elements by InnerHtml");
				}
			}

			if (ShouldStop)
			{
				return null;
			}

			// Attribute ranking is done first within the inner HTML matches, so these elements are
			// preferred over others with the same tag.
			if (innerHtmlElements != null && innerHtmlElements.Count > 0)
			{
				log.Debug("Some elements were found by innerHtml, refining elements by attributes.");
				attributesElements = FindElementsByAttributes(innerHtmlElements, identification.Attributes);
			}

			if (ShouldStop)
			{
				return null;
			}

			// FindElementsByAttributes returns an empty collection when no attribute matched
			// anything, so this also retries over all elements of the tag when the inner HTML
			// subset had no attribute hit.
			if (attributesElements == null || attributesElements.Count == 0)
			{
				log.DebugFormat("Searching by attributes in all elements of <{0}>", identification.TagName);
				attributesElements = FindElementsByAttributes(elementsOfType, identification.Attributes);
			}
			LogElements(attributesElements, "Found {0} elements so far", attributesElements != null ? attributesElements.Count : 0);
			if (ShouldStop)
			{
				return null;
			}
			// Exactly one top-ranked element is accepted; two or more tied elements go on to the
			// later stages.
			if (attributesElements != null && attributesElements.Count == 1)
			{
				resultElement = attributesElements[0];
			}

			if (resultElement == null)
			{
				if (attributesElements != null && attributesElements.Count > 0)
				{
					// The first top-ranked element is remembered only when inner HTML matched, and
					// it is used only after the coordinates search also fails.
					if (elementInnerHTMLFound)
					{
						log.Debug("Setting first found element as candidate element in case remaining search fails.");
						candidateElement = attributesElements.First();
						if (log.IsVerboseEnabled)
						{
							log.Verbose(GetElementOuterHTMLForLog(candidateElement));
						}
					}
				}
				// This location result is used as is, without the attribute and inner HTML checks
				// that TryLocationSearch applies.
				if (!locationSearchAlreadyFailed)
				{
					log.Debug("No elements or too many elements found so far, searching by location in DOM.");
					resultElement = FindElementByLocation(document, identification);
				}
				else
				{
					log.Debug("Location search already failed as first try. Skipping location search now.");
				}
			}


			if (ShouldStop)
			{
				return null;
			}

			// IndexInGroup is zero-based. It counts only elements whose recorded attributes, other
			// than ignored ones, all equal the live values exactly, using case-sensitive ==, not the
			// ranked ones. For example, with index 1 the second exact match is taken.
			if (resultElement == null && attributesElements != null && attributesElements.Count > identification.IndexInGroup)
			{
				log.DebugFormat("Element still not found. Trying element group index.");
				// Count > IndexInGroup only bounds the ranked set; if fewer exact matches exist
				// than IndexInGroup + 1, the loop ends with resultElement still null.
				int elementIndex = 0;
				foreach (var el in attributesElements)
				{
					if (identification.Attributes.All(
						attr => attributestoIgnore.Any(ignored => Regex.IsMatch(attr.Name, ignored, RegexOptions.IgnoreCase))
						        || el.GetAttributeValue(attr.Name) == attr.Value))
					{
						if (elementIndex == identification.IndexInGroup)
						{
							resultElement = el;
							break;
						}
						elementIndex++;
					}
				}
			}

			if (ShouldStop)
			{
				return null;
			}

			// Reached only when location and group index failed; the coordinates result must still
			// match tag and input type.
			if (resultElement == null)
			{
				log.DebugFormat("Element still not found. Trying coordinates as a last chance.");
				resultElement = FindElementByCoordinates(document, identification);
			}

			// The candidate is taken last, after coordinates, so a coordinates hit overrides it.
			if (resultElement == null && candidateElement != null)
			{
				log.Debug("Element not found so far but there is candidate element. Taking candidate element as correct element.");
				resultElement = candidateElement;
			}

			if (log.IsDebugEnabled)
			{
				if (resultElement != null)
				{
					log.DebugFormat("Found element: {0}", GetElementOuterHTMLForLog(resultElement));
				}
				else
				{
					log.Debug("Element not found");
				}
			}
			return resultElement;
		}

		/// <summary>
		/// Accepts the location element only if every recorded attribute keeps it and, for inner
		/// HTML types, its inner HTML equals the recorded one ignoring case. Example: a null inner
		/// HTML passes against a recorded "" but fails against a recorded "Save".
		/// </summary>
		private Element TryLocationSearch(Document document, ElementIdentification identification)
		{
			var locationElement = FindElementByLocation(document, identification);
			if (locationElement != null)
			{
				if (log.IsDebugEnabled)
				{
					log.DebugFormat("Found element by location but it must pass also attributes verification: {0}",
					                GetElementOuterHTMLForLog(locationElement));
				}
				// if we find location, we must make sure the element contains also attributes
				if (!VerifyAllAttributes(locationElement, identification.Attributes))
				{
					log.Debug("Attributes verification failed. Doing standard search.");
					return null;
				}

				if (elementsForInnerHtml.Contains(identification.ElementType))
				{
					log.Debug("Attributes verification passed but element should check also innerHtml. Checking.");
					var innerHtml = locationElement.InnerHtml;
					// Non-null inner HTML must equal the recorded text; null inner HTML passes
					// only when the recorded text is null or empty.
					if (innerHtml != null && !innerHtml.Equals(identification.InnerHtml, StringComparison.CurrentCultureIgnoreCase)
						|| innerHtml == null && !string.IsNullOrEmpty(identification.InnerHtml))
					{
						log.Debug("InnerHtml check failed. Doing standard search.");
						return null;
					}
				}


				if (log.IsDebugEnabled)
				{
					log.DebugFormat("Found element by location: {0}", GetElementOuterHTMLForLog(locationElement));
				}
				return locationElement;
			}
			else
			{
				// Only a null walk sets the flag; a rejected element does not.
				locationSearchAlreadyFailed = true;
				return null;
			}
		}

		/// <summary>
		/// A null recorded value means no filtering. Elements whose inner HTML is null never match
		/// a non-null value, and the comparison uses the current culture ignoring case.
		/// </summary>
		private ElementCollection FindElementsByInnerHtml(ElementCollection collection, string innerHtml)
		{
			if (innerHtml == null)
			{
				return collection;
			}
			return collection.Filter(se => se.InnerHtml != null && se.InnerHtml.Equals(innerHtml, StringComparison.CurrentCultureIgnoreCase));
		}

		/// <summary>
		/// An ignored attribute returns the input unchanged, before any null check. An empty or
		/// null collection or a null attribute gives null rather than an empty collection.
		/// </summary>
		private ElementCollection FindElementsByAttribute(ElementCollection collection, ElementAttribute attribute)
		{
			//check ignore list
			if (attributestoIgnore.Any(attr => Regex.IsMatch(attribute.Name, attr, RegexOptions.IgnoreCase)))
			{
				return collection;
			}
			if (collection == null || collection.Count <= 0 || attribute == null)
			{
				return null;
			}
			// A null value matches any element, through GetConstraint.
			if (attribute.Name.Equals("style", StringComparison.OrdinalIgnoreCase) && attribute.Value != null)
			{
				var result = collection.Filter(e => e.Style != null && e.Style.CssText != null
				                                    &&
				                                    e.Style.CssText.TrimEnd(';').Equals(attribute.Value.TrimEnd(';'),
				                                                                        StringComparison.OrdinalIgnoreCase));
				if (log.IsVerboseEnabled && result.Count == 0)
				{
					log.VerboseFormat("No element in collection matches attribute {0}", attribute);
				}
				return result;
			}
			// All other attributes, and style with a null value, go through WatiN constraints
			// built by GetConstraint.
			var constraint = GetConstraint(attribute);
			var foundElements = collection.Filter(constraint);
			if (log.IsVerboseEnabled && foundElements.Count == 0)
			{
				log.VerboseFormat("No element in collection matches attribute {0}", attribute);
			}
			return foundElements;
		}

		/// <summary>
		/// Wraps the one element in a one-item collection and requires that each attribute filter
		/// keeps it. Ignored attributes hand the collection back with count one and so pass, and an
		/// empty attribute list passes because All is true on an empty sequence.
		/// </summary>
		private bool VerifyAllAttributes(Element element, IEnumerable<ElementAttribute> attributes)
		{
			var collection = new ElementCollection(browser,
			                                       new ElementSetElementFinder(new [] {element}));
			return attributes.All(attribute => FindElementsByAttribute(collection, attribute).Count != 0);
		}

		/// <summary>
		/// Each non-ignored attribute that matches something adds one point to every element it
		/// matches, and all elements with the top score are returned. For example, with id, class
		/// and name recorded, A matching id and class scores 2 and B matching only name scores 1,
		/// so only A is returned. An attribute list that is empty or all ignored returns the input
		/// unchanged. If no attribute matches anything, the result is an empty collection, not null.
		/// </summary>
		private ElementCollection FindElementsByAttributes(ElementCollection collection, IEnumerable<ElementAttribute> attributes)
		{
			if (attributes.All(attribute => attributestoIgnore.Any(attr => Regex.IsMatch(attribute.Name, attr, RegexOptions.IgnoreCase))))
			{
				log.Debug("No attributes to refine elements collection.");
				return collection;
			}
			ElementCollection matchesCollection;
			// Keys are elements matched by at least one attribute; their values are filled in only
			// after all filters have run.
			var pointsMap = new Dictionary<Element, int>();
			var bucket = new List<List<Element>>();
			foreach (var attribute in attributes)
			{
				if (attributestoIgnore.Any(attr => Regex.IsMatch(attribute.Name, attr, RegexOptions.IgnoreCase)))
				{
					continue;
				}
				log.DebugFormat("Searching by attribute: {0}", attribute);
				matchesCollection = FindElementsByAttribute(collection, attribute);
				if (matchesCollection != null && matchesCollection.Any())
				{
					LogElements(matchesCollection, "{0} elements found", matchesCollection.Count);

					foreach (Element element in matchesCollection)
					{
						if (!pointsMap.ContainsKey(element))
						{
							pointsMap[element] = 0;
						}
					}
					bucket.Add(matchesCollection.ToList());
				}
				else
				{
					log.Debug("No element found");
				}
			}
			log.Debug("Ranking found elements");
			int maxRank = 0;
			foreach (var element in pointsMap.Keys.ToArray())
			{
				// The rank is the number of per-attribute result lists containing the element.
				// Contains and the dictionary keys compare Element instances using Element's own
				// equality.
				var rank = bucket.Count(b => b.Contains(element));
				pointsMap[element] = rank;
				if (rank > maxRank)
					maxRank = rank;
			}
			// Lazy query over pointsMap, enumerated several times; this works because pointsMap is
			// no longer changed. With no matches at all, maxRank stays 0 and the query is empty.
			var maxRankList = pointsMap.Where(pair => pair.Value == maxRank).Select(pair => pair.Key);
			LogElements(maxRankList, "Best rank is {0} and there are {1} best elements", maxRank,
			            maxRankList.Count());
			return new ElementCollection(browser, new ElementSetElementFinder(maxRankList));
		}

		/// <summary>
		/// The walk starts at the body, so HTML and BODY steps are skipped. Each other step takes
		/// the Index-th (zero-based) element with the step's tag among the current element's
		/// Children. Example: steps HTML, BODY, DIV 1, SPAN 0 give the first SPAN under the second
		/// DIV under body. An empty location returns the body itself.
		/// </summary>
		private Element FindElementByLocation(Document document, ElementIdentification identification)
		{
			log.DebugFormat("Searching by location: {0}", identification.Location);
			var nativeDocument = document.NativeDocument;
			var element = nativeDocument.Body;
			if (element == null)
			{
				log.Warn("FindElementByLocation: Document has no body element.");
				return null;
			}
			foreach (ElementLocationStep location in identification.Location)
			{
				if (log.IsDebugEnabled)
				{
					log.DebugFormat("Location step: {0}", location);
				}
				if (!location.TagName.Equals("HTML", StringComparison.OrdinalIgnoreCase) &&
					!location.TagName.Equals("BODY", StringComparison.OrdinalIgnoreCase))
				{
					if (element.Children == null)
					{
						log.WarnFormat("FindElementByLocation: Element {0} has no children to search by location.",
						               element.TagName);
						return null;
					}
					var elementsOfType = element.Children.GetElementsByTag(location.TagName);
					if (log.IsDebugEnabled)
					{
						log.DebugFormat("Found {0} child elements of type {1}", elementsOfType.Count(), location.TagName);
						if (log.IsVerboseEnabled)
						{
							foreach (var nativeElement in elementsOfType)
							{
								log.Verbose(GetElementOuterHTMLForLog(new Element(browser, nativeElement)));
							}
						}
					}
					// ElementAtOrDefault gives null for an index outside the list, which breaks
					// the walk, and the method then returns null.
					element = elementsOfType.ElementAtOrDefault(location.Index);
					if (element == null)
					{
						log.DebugFormat("Location search step failed: {0}", location);
						break;
					}
					log.DebugFormat("Location search step successful: {0}", location);
				}
			}
			if (element == null)
			{
				return null;
			}
			return ElementFactory.CreateElement(browser, element);
		}

		/// <summary>
		/// Works only when the native document is an IEDocument. The element at the recorded X and
		/// Y is accepted only if its tag equals the recorded tag, compared case-sensitively, and
		/// its type attribute equals the recorded InputType when one is set. Any exception while
		/// wrapping the element returns null.
		/// </summary>
		private Element FindElementByCoordinates(Document document, ElementIdentification identification)
		{
			log.DebugFormat("Searching by coordinates: {0}", identification.Coordinates);
			var ourDoc = document.NativeDocument as IEDocument;
			if (ourDoc == null)
			{
				log.Debug("Document is not IEDocument.");
				return null;
			}
			var realDoc = ourDoc.HtmlDocument;
			var result = realDoc.elementFromPoint(identification.Coordinates.X, identification.Coordinates.Y);
			if (result == null)
			{
				return null;
			}
			Element resultElement;
			try
			{
				var ieelement = new IEElement(result);
				log.DebugFormat("Found element <{0}> by coordinates.", ieelement.TagName);
				if (ieelement.TagName != identification.TagName)
				{
					log.DebugFormat("Element should be <{0}>. Different element found by coordinates.",
					                identification.TagName);
					return null;
				}
				if (identification.InputType != null)
				{
					if (ieelement.GetAttributeValue("type") != identification.InputType)
					{
						if (log.IsDebugEnabled)
						{
							log.DebugFormat("Element is input element but input type doesn't match. Should be {0} but is {1}.",
							                identification.InputType, ieelement.GetAttributeValue("type"));
						}
						return null;
					}
				}
				resultElement = ElementFactory.CreateElement(browser, ieelement);
				if (log.IsVerboseEnabled)
				{
					log.Verbose(GetElementOuterHTMLForLog(resultElement));
				}
			}
			catch (Exception ex)
			{
				log.Debug("Can't create IE element from IHTMLElement2 element.", ex);
				return null;
			}
			return resultElement;
		}

		/// <summary>
		/// Recursive: each step's Index selects a frame in the current document's Frames, and the
		/// recursion continues while ChildLocation still has a top step. Example: steps 1 then 0
		/// pick frame 0 inside frame 1. A missing step or an index at or past Frames.Count returns
		/// null.
		/// </summary>
		private Frame GetTargetFrame(Document document, ElementLocation location)
		{
			if (log.IsDebugEnabled)
			{
				log.DebugFormat("Searching for frame {0} in document {1}", location,
				                document.Url);
			}
			ElementLocationStep locationStep = location.TopStep;
			if (locationStep == null || locationStep.Index >= document.Frames.Count)
			{
				log.Debug("No frame found!");
				return null;
			}
			if (log.IsDebugEnabled)
			{
				log.DebugFormat("Current frame step: {0}", locationStep);
				log.DebugFormat("Current document has {0} frames", document.Frames.Count);
			}
			var docFrame = document.Frames[locationStep.Index];
			var restOfLocation = location.ChildLocation;
			log.DebugFormat("Found frame: {0}", docFrame.Url);
			if (restOfLocation.TopStep != null)
			{
				return GetTargetFrame(docFrame, restOfLocation);
			}
			return docFrame;
		}

		/// <summary>
		/// A null value matches any element. Known names map to WatiN's dedicated finders and the
		/// rest use Find.By with the attribute name, all with whole-string equality ignoring case.
		/// </summary>
		private Constraint GetConstraint(ElementAttribute attribute)
		{
			if (attribute.Value == null)
			{
				return Find.Any;
			}
			Constraint matchingConstraint = null;
			// The name is lower-cased invariantly, so "ID" and "id" both select ById.
			switch (attribute.Name.ToLowerInvariant())
			{
				case "alt":
					matchingConstraint = Find.ByAlt(new StringEqualsAndCaseInsensitiveComparer(attribute.Value));
					break;
				case "class":
					matchingConstraint = Find.ByClass(new StringEqualsAndCaseInsensitiveComparer(attribute.Value));
					break;
				case "for":
					matchingConstraint = Find.ByFor(new StringEqualsAndCaseInsensitiveComparer(attribute.Value));
					break;
				case "id":
					matchingConstraint = Find.ById(new StringEqualsAndCaseInsensitiveComparer(attribute.Value));
					break;
				case "name":
					matchingConstraint = Find.ByName(new StringEqualsAndCaseInsensitiveComparer(attribute.Value));
					break;
				case "src":
					matchingConstraint = Find.BySrc(new StringEqualsAndCaseInsensitiveComparer(attribute.Value));
					break;
				case "style":
					matchingConstraint = Find.ByStyle(attribute.Name,
					                                  new StringEqualsAndCaseInsensitiveComparer(attribute.Value));
					break;
				case "text":
					matchingConstraint = Find.ByText(new StringEqualsAndCaseInsensitiveComparer(attribute.Value));
					break;
				case "title":
					matchingConstraint = Find.ByTitle(new StringEqualsAndCaseInsensitiveComparer(attribute.Value));
					break;
				case "url":
					matchingConstraint = Find.ByUrl(new StringEqualsAndCaseInsensitiveComparer(attribute.Value));
					break;
				case "value":
					matchingConstraint = Find.ByValue(new StringEqualsAndCaseInsensitiveComparer(attribute.Value));
					break;
				case "href":
					matchingConstraint = Find.By("href", new StringEqualsAndCaseInsensitiveComparer(attribute.Value));
					break;
				default:
					matchingConstraint = Find.By(attribute.Name,
					                             new StringEqualsAndCaseInsensitiveComparer(attribute.Value));
					break;
			}
			return matchingConstraint;
		}

		/// <summary>
		/// The message is written at debug level; each element's HTML is added only when verbose
		/// logging is also on.
		/// </summary>
		private void LogElements(IEnumerable<Element> elements, string message, params object[] args)
		{
			if (log.IsDebugEnabled)
			{
				log.DebugFormat(message, args);
				if (elements != null && log.IsVerboseEnabled)
				{
					foreach (Element element in elements)
					{
						log.Verbose(GetElementOuterHTMLForLog(element));
					}
				}
			}
		}


		/// <summary>
		/// Inner HTML longer than ElementHTMLSampleLen is cut in the outer HTML. Example: with 250
		/// characters of inner HTML, the outer HTML is logged with only the first 200 inner
		/// characters plus "...". UnauthorizedAccessException is logged and its message returned in
		/// place of HTML.
		/// </summary>
		private string GetElementOuterHTMLForLog(Element element)
		{
			try
			{
				var outer = element.OuterHtml;
				var inner = element.InnerHtml;
				if (inner == null)
				{
					return outer;
				}
				return inner.Length > ElementHTMLSampleLen
					? outer.Replace(inner, string.Format("{0}...", inner.Substring(0, ElementHTMLSampleLen)))
					: element.OuterHtml;
			}
			catch (UnauthorizedAccessException ex)
			{
				var message = "Unable to get element OuterHTML for log";
				log.Error(message, ex);
				return message;
			}
		}
		
		/// <summary>
		/// Fixed list of native elements used to rebuild a found element; GetElementsById ignores
		/// the id and returns every element.
		/// </summary>
		private class NativeElementCollection : INativeElementCollection
		{
			private List<INativeElement> elements = new List<INativeElement>();

			public NativeElementCollection(IEnumerable<INativeElement> elements)
			{
			    this.elements.AddRange(elements);
			}

			public IEnumerable<INativeElement> GetElements()
			{
			    return elements;
			}

			public IEnumerable<INativeElement> GetElementsByTag(string tagName)
			{
			    return elements.Where(e => e.TagName.Equals(tagName, StringComparison.OrdinalIgnoreCase));
			}

			public IEnumerable<INativeElement> GetElementsById(string id)
			{
			    return elements;
			}
		}

		/// <summary>
		/// Finder over a fixed set of Element objects. FindAllImpl keeps the elements that satisfy
		/// the finder's Constraint, and FilterImpl builds a new finder from the current results
		/// with the new constraint, which is how collection.Filter narrows these collections.
		/// </summary>
		private class ElementSetElementFinder : ElementFinder
		{
			private IEnumerable<Element> elements;


			public ElementSetElementFinder(IEnumerable<Element> elements)
				: this(elements, null)
			{
			}

			public ElementSetElementFinder(IEnumerable<Element> elements, Constraint findBy) : base(null, findBy)
			{
				this.elements = elements;
			}
			protected override ElementFinder FilterImpl(Constraint findBy)
			{
				return new ElementSetElementFinder(FindAll(), findBy);
			}

			protected override IEnumerable<Element> FindAllImpl()
			{
				return elements.Where(element => Constraint.Matches(element, new ConstraintContext()));
			}
		}
	}
}
