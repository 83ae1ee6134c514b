/*
 * Converts exceptions to and from XElement trees. ToXML writes an exception element with the
 * assembly-qualified type name and the message, adds data specific to the known SEUM exception
 * types, and nests inner exceptions recursively. FromXML checks the element, reads the message and
 * the nested inner exception, and then rebuilds the exception through Activator with an argument
 * list chosen by its type. Any other exception type is rebuilt through its (message, inner) or
 * (message) constructor. xmlStructureVersion is passed through to Action2XML when actions are
 * read.
 */
using System;
using System.Linq;
using System.Net;
using System.Security;
using System.Xml.Linq;
using ValteMex.SEUM.Common.Exceptions;
using ValteMex.Logging;

namespace ValteMex.SEUM.Common.XMLPersistence
{
    public class Exception2XML
    {
        /// <summary>
        /// These names are shared by ToXML and FromXML, so changing one stops already written XML
        /// from being read back.
        /// </summary>
        public const string ExceptionElementName = "exception";
        public const string MessageElementName = "message";

        public const string TextElementName = "text";
        public const string PageHtmlElementName = "pageHtml";

        public const string TypeAttributeName = "type";
        public const string ShouldContainAttributeName = "shouldContain";
        public const string SelectByNameAttributeName = "selectByName";
        public const string ValueAttributeName = "value";
        public const string StatusCodeAttributeName = "statusCode";
        public const string UrlAttributeName = "url";

        public static XElement ToXML(Exception ex, bool forLogging)
        {
            // Returning null on null input lets the recursive inner-exception call run without a
            // separate check.
            if (ex == null) { return null; }
            // The assembly-qualified name lets Type.GetType in FromXML find types defined in other
            // assemblies.
            XElement element = new XElement(ExceptionElementName,
                                            new XAttribute(TypeAttributeName, ex.GetType().AssemblyQualifiedName),
                                            new XElement(MessageElementName, ex.Message));

            // The first matching branch wins, so a type deriving from one listed earlier gets only
            // that earlier type's data.
            if (ex is ActionFailedException) { element.Add(Action2XML.ToXML(((ActionFailedException)ex).Action)); }
            else if (ex is WrongLocationUrlException) { element.Add(Action2XML.ToXML(((WrongLocationUrlException)ex).Action)); }
            else if (ex is ContentVerificationFailedException)
            {
                ContentVerificationFailedException contentVerificationFailedException = ex as ContentVerificationFailedException;
                element.Add(new XAttribute(ShouldContainAttributeName, contentVerificationFailedException.ShouldContain));
                element.Add(new XElement(TextElementName, contentVerificationFailedException.TextToVerify));
                // For logging, the page HTML is replaced by a fixed placeholder; reading such XML
                // back yields the placeholder as the HTML.
                if (!forLogging)
                {
                    element.Add(new XElement(PageHtmlElementName, contentVerificationFailedException.PageHTML));
                }
                else
                {
                    element.Add(new XElement(PageHtmlElementName, "... page HTML ..."));
                }
            }
            else if (ex is SelectListItemNotFoundException)
            {
                SelectListItemNotFoundException selectListItemNotFoundException = ex as SelectListItemNotFoundException;
                element.Add(ElementIdentification2XML.ToXML(selectListItemNotFoundException.ElementIdentification));
                element.Add(new XAttribute(SelectByNameAttributeName, selectListItemNotFoundException.SelectByName));
                element.Add(new XAttribute(ValueAttributeName, selectListItemNotFoundException.Value));
            } else if (ex is NavigationException)
            {
                NavigationException navigationException = ex as NavigationException;
                element.Add(new XAttribute(StatusCodeAttributeName, navigationException.StatusCode));
                element.Add(new XAttribute(UrlAttributeName, navigationException.Url));
            } else if (ex is ElementNotFoundException)
            {
                ElementNotFoundException elementNotFoundException = ex as ElementNotFoundException;
                element.Add(ElementIdentification2XML.ToXML(elementNotFoundException.ElementIdentification));                
            }
            // Each inner exception becomes one more nested element, so a chain of three exceptions
            // gives three nested levels.
            if (ex.InnerException != null)
            {
                element.Add( ToXML(ex.InnerException, forLogging));
            }
            return element;
        }

        /// <summary>
        /// Throws XmlSyntaxException for a wrongly named element, a missing type attribute or a
        /// missing required child. Returns null for null input and for types it can't rebuild.
        /// </summary>
        public static Exception FromXML(XElement element, Version xmlStructureVersion) {
            if (element == null) { return null; }

            if (element.Name != ExceptionElementName) {
                throw new XmlSyntaxException(String.Format("Element for exception has wrong name: {0}", element.Name));
            }

            if (element.Attribute(TypeAttributeName) == null)
            {
                throw new XmlSyntaxException(String.Format("Missing attribute {0} for exception element", TypeAttributeName));
            }
            String message = null;
            if (element.Element(MessageElementName) != null)
            {
                message = element.Element(MessageElementName).Value;
            }
            Exception innerException = null;
            // Element returns only the first nested exception element. The inner exception is used
            // only by the ActionFailedException, WrongLocationUrlException and fallback branches.
            if (element.Element(ExceptionElementName) != null)
            {
                innerException = Exception2XML.FromXML(element.Element(ExceptionElementName), xmlStructureVersion);
            }

            // This overload of Type.GetType returns null when the type can't be resolved, which
            // sends the element to the fallback branch and yields null.
            Type exceptionType = Type.GetType((string)element.Attribute(TypeAttributeName));
            // The types are compared exactly, so subclasses of these types go to the fallback
            // branch.
            if (exceptionType == typeof (SelectListItemNotFoundException))
            {
                if (element.Element(@"element") == null)
                {
                    throw new XmlSyntaxException(String.Format("Missing element {0} for SelectListItemNotFoundException", @"element"));
                }
                Element.ElementIdentification elementIdentification = ElementIdentification2XML.FromXML(element.Element(@"element"));

                // A missing attribute means false. The explicit bool and int casts on XAttribute
                // throw FormatException on malformed text.
                bool selectByName = false;
                if (element.Attribute(SelectByNameAttributeName) != null)
                {
                    selectByName = (bool)element.Attribute(SelectByNameAttributeName);
                }

                String value = null;
                if (element.Attribute(ValueAttributeName) != null)
                {
                    value = (String)element.Attribute(ValueAttributeName);
                }

                // Activator needs a constructor taking exactly this argument order (message,
                // identification, value, selectByName); a mismatch throws, and nothing here
                // catches it.
                return (Exception) Activator.CreateInstance(exceptionType, message, elementIdentification, value, selectByName);
            } else if (exceptionType == typeof(ElementNotFoundException))
            {
                if (element.Element(@"element") == null)
                {
                    throw new XmlSyntaxException(String.Format("Missing element {0} for ElementNotFoundException", @"element"));
                }
                Element.ElementIdentification elementIdentification = ElementIdentification2XML.FromXML(element.Element(@"element"));

                // An empty or missing message selects the constructor that takes only the
                // identification.
                if (!String.IsNullOrEmpty(message))
                {
                    return (Exception)Activator.CreateInstance(exceptionType, message, elementIdentification);
                } else
                {
                    return (Exception)Activator.CreateInstance(exceptionType, elementIdentification);
                }
            } else if (exceptionType == typeof(ActionFailedException))
            {
                if (element.Element(@"action") == null)
                {
                    throw new XmlSyntaxException(String.Format("Missing element {0} for ActionFailedException", @"action"));
                }
                Actions.ActionBase action = Action2XML.FromXML(element.Element(@"action"), xmlStructureVersion);
                // innerException is null when no nested exception element exists.
                return (Exception)Activator.CreateInstance(exceptionType, action, innerException);
            } else if (exceptionType == typeof(WrongLocationUrlException))
            {
                if (element.Element(@"action") == null)
                {
                    throw new XmlSyntaxException(String.Format("Missing element {0} for WrongLocationUrlException", @"action"));
                }
                Actions.ActionBase action = Action2XML.FromXML(element.Element(@"action"), xmlStructureVersion);
                // The as cast passes null when the stored action is not an ActionNavigate.
                return (Exception)Activator.CreateInstance(exceptionType, action as Actions.ActionNavigate, innerException);
            } else if (exceptionType == typeof(ContentVerificationFailedException))
            {
                bool shouldContain = false;
                if (element.Attribute(ShouldContainAttributeName) != null)
                {
                    shouldContain = (bool)element.Attribute(ShouldContainAttributeName);
                }

                string textToVerify = null;
                if (element.Element(TextElementName) != null)
                {
                    textToVerify = (string) element.Element(TextElementName);
                }

                string html = null;
                if (element.Element(PageHtmlElementName) != null)
                {
                    html = (string)element.Element(PageHtmlElementName);
                }

                // No message is passed, so the rebuilt exception's message comes from this
                // constructor.
                return (Exception)Activator.CreateInstance(exceptionType, html, textToVerify, shouldContain);
            }
            else if (exceptionType == typeof (NavigationException)) {
                int statusCode = 0;
                if (element.Attribute(StatusCodeAttributeName) != null)
                {
                    statusCode = (int) element.Attribute(StatusCodeAttributeName);
                }
                // An unknown code falls back to Unused (306). For example, a missing attribute
                // gives 0 and the value 999 is undefined, so both become 306.
                if (!Enum.IsDefined(typeof (HttpStatusCode), statusCode))
                {
                    statusCode = (int) HttpStatusCode.Unused;
                }
                string url = null;
                if (element.Attribute(UrlAttributeName) != null)
                {
                    url = (string)element.Attribute(UrlAttributeName);
                }
                return (Exception)Activator.CreateInstance(exceptionType, url, statusCode);
            }
            else {
                // Unresolved names and types that are not exceptions are logged and give null.
                if (exceptionType == null || !typeof(Exception).IsAssignableFrom(exceptionType))
                {
                    log.WarnFormat("Unable to deserialize exception from: {0}", element.ToString());
                    return null;
                }
                try {
                    // The (message, inner) constructor is used only when there is an inner
                    // exception. A failing or missing constructor is logged and gives null instead
                    // of throwing.
                    if (innerException != null)
                    {
                        return (Exception)Activator.CreateInstance(exceptionType, message, innerException);
                    }
                    else
                    {
                        return (Exception)Activator.CreateInstance(exceptionType, message);
                    }
                }
                catch (Exception exp) {
                    log.WarnFormat("Unable to deserialize exception from: {0}", element.ToString());
                    log.Warn("Exception:", exp);
                    return null;
                }
            }
        }

        /// <summary>
        /// Static field initializers run before the class's static methods are used, so FromXML can
        /// use this logger although it is declared last.
        /// </summary>
        private static readonly Log log = new Log();
    }
}
