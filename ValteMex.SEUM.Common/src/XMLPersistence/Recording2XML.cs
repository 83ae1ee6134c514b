/*
 * Converts Recording objects to and from a <recording> XML element, delegating each step to
 * RecordingStep2XML. Writing records the assembly's three-part version and can encrypt the
 * serialized <steps> element with a password into a <data> element. Reading checks the element
 * name and the required id, and parses steps using the stored version, or the current assembly
 * version when none is stored. Encrypted data is either decrypted or kept as text in
 * EncryptedData. Name, guid, dates and description are always written in clear attributes and
 * elements.
 */
using System;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Security;
using System.Xml;
using System.Xml.Linq;
using ValteMex.Logging;

using ValteMex.SEUM.Common.Exceptions;
using ValteMex.SEUM.Common.Helpers;
using ValteMex.SEUM.Common.Models;

namespace ValteMex.SEUM.Common.XMLPersistence
{
    public class Recording2XML
    {
        private static readonly Log log = new Log();

        /// <summary>
        /// Writer and reader share these names, so changing one stops earlier XML from being read
        /// back.
        /// </summary>
        public const string RecordingElementName = "recording";
        public const string StepsElementName = "steps";
        public const string DescriptionElementName = "description";
        public const string EncryptedDataElementName = "data";

        public const string VersionAttributeName = "version";
        public const string IdAttributeName = "id";
        public const string GuidAttributeName = "guid";
        public const string NameAttributeName = "name";
        public const string CreationAttributeName = "created";
        public const string LastUpdateAttributeName = "lastUpdated";
        public const string EncryptedAttributeName = "encrypted";

        public static XElement ToXML(Recording recording)
        {
            return ToXML(recording, false, null);
        }

        /// <summary>
        /// Returns null for a null recording, so the ToXMLString overloads, which call ToString on
        /// the result, throw NullReferenceException for one.
        /// </summary>
        public static XElement ToXML(Recording recording, bool encrypt, string password)
        {
            if (recording == null)
            {
                return null;
            }

            string version = Assembly.GetExecutingAssembly().GetName().Version.ToString(3);

            // The XAttribute constructor writes Guid and DateTime in XML form, which the casts in
            // FromXML parse back. A null Name makes it throw ArgumentNullException.
            var recordingElement = new XElement(RecordingElementName,
                new XAttribute(VersionAttributeName, version),
                new XAttribute(IdAttributeName, recording.RecordingId),
                new XAttribute(NameAttributeName, recording.Name),
                new XAttribute(GuidAttributeName, recording.Guid),
                new XAttribute(CreationAttributeName, recording.CreationDate),
                new XAttribute(LastUpdateAttributeName, recording.LastUpdate)
            );

            // Left out when empty, so FromXML leaves Description at its default for such
            // recordings.
            if (!string.IsNullOrEmpty(recording.Description))
            {
                recordingElement.Add(new XElement(DescriptionElementName, recording.Description));
            }

            // Built before the encryption choice, so the same <steps> element is either embedded
            // or serialized into the ciphertext.
            var stepsElement = new XElement(StepsElementName, recording.Steps.Select(step => RecordingStep2XML.ToXML(step)));

            if (encrypt)
            {
                recordingElement.Add(new XAttribute(EncryptedAttributeName, true));
                // The whole <steps> element, tag included, is encrypted; FromXML parses the
                // decrypted text back into that element.
                recordingElement.Add(new XElement(EncryptedDataElementName, Encrypt(stepsElement, password)));
            }
            else
            {
                recordingElement.Add(stepsElement);
            }

            return recordingElement;
        }

        public static string ToXMLString(Recording recording)
        {
            return ToXML(recording).ToString();
        }

        public static string ToXMLString(Recording recording, bool encrypt, string password)
        {
            return ToXML(recording, encrypt, password).ToString();
        }

        public static Recording FromXML(string xml)
        {
            return FromXML(XElement.Parse(xml), false, null);
        }

        public static Recording FromXML(XElement element)
        {
            return FromXML(element, false, null);
        }

        /// <summary>
        /// With decrypt false, encrypted step data is kept as text in EncryptedData and no steps
        /// are loaded.
        /// </summary>
        public static Recording FromXML(XElement element, bool decrypt, string password)
        {
            if (element.Name != RecordingElementName)
            {
                throw new XmlSyntaxException(
                    string.Format("Element for recording has wrong name: {0}", element.Name));
            }

            if (element.Attribute(IdAttributeName) == null)
            {
                throw new XmlSyntaxException(
                    string.Format("Missing attribute \"{0}\" on <{1}> element", IdAttributeName , RecordingElementName));
            }

            // XML without a version attribute is read as if written by the current assembly
            // version. A malformed version string makes the Version constructor throw.
            Version xmlStructureVersion = Assembly.GetExecutingAssembly().GetName().Version;

            if (element.Attribute(VersionAttributeName) != null)
            {
                xmlStructureVersion = new Version((string)element.Attribute(VersionAttributeName));
            }

            Recording recording = new Recording();
            // The explicit cast throws FormatException when the id isn't an integer.
            recording.RecordingId = (int)element.Attribute(IdAttributeName);

            if (element.Attribute(NameAttributeName) != null)
            {
                recording.Name = (string)element.Attribute(NameAttributeName);
            }

            if (element.Attribute(GuidAttributeName) != null)
            {
                recording.Guid = (Guid)element.Attribute(GuidAttributeName);
            }

            if (element.Attribute(CreationAttributeName) != null)
            {
                recording.CreationDate = (DateTime)element.Attribute(CreationAttributeName);
            }

            if (element.Element(DescriptionElementName) != null)
            {
                recording.Description = (string)element.Element(DescriptionElementName);
            }

            // The encrypted path needs the attribute present and true and a <data> element.
            // Otherwise the plain <steps> element is used, and with neither the recording has no
            // steps.
            if (element.Attribute(EncryptedAttributeName) != null && element.Element(EncryptedDataElementName) != null && (bool)element.Attribute(EncryptedAttributeName))
            {
                if (decrypt)
                {
                    XElement stepsElement;
                    // Only XmlException is wrapped, which covers decrypted text that isn't
                    // well-formed XML. Exceptions from CryptoHelper.Decrypt itself pass through
                    // unchanged.
                    try
                    {
                        var clearText = Decrypt((string)element.Element(EncryptedDataElementName), password);
                        stepsElement = XElement.Parse(clearText);
                    }
                    catch (XmlException ex)
                    {
                        log.Warn("Unable to parse decrypted XML data.", ex);
                        throw new SEUMCryptographicException("Failed to decrypt recording", ex);
                    }

                    LoadSteps(recording, stepsElement, xmlStructureVersion);
                }
                else
                {
                    recording.EncryptedData = (string)element.Element(EncryptedDataElementName);
                }
            }
            else if (element.Element(StepsElementName) != null)
            {
                LoadSteps(recording, element.Element(StepsElementName), xmlStructureVersion);
            }

            // Assigned after the steps are added, so this stored value is the one left on the
            // recording.
            if (element.Attribute(LastUpdateAttributeName) != null)
            {
                recording.LastUpdate = (DateTime)element.Attribute(LastUpdateAttributeName);
            }


            return recording;
        }

        /// <summary>
        /// Only direct &lt;step&gt; children are read, in document order; other children are
        /// ignored.
        /// </summary>
        private static void LoadSteps(Recording recording, XElement stepsElement, Version xmlStructureVersion)
        {
            foreach (XElement stepElement in stepsElement.Elements("step"))
            {
                recording.AddStep(RecordingStep2XML.FromXML(stepElement, xmlStructureVersion));
            }
        }

        /// <summary>
        /// Encrypts the element's formatted ToString text, which FromXML parses back with
        /// XElement.Parse after decryption.
        /// </summary>
        private static string Encrypt(XElement element, string password)
        {
            return CryptoHelper.Encrypt(element.ToString(), password);
        }

        private static string Decrypt(string data, string password)
        {
            return CryptoHelper.Decrypt(data, password);
        }
    }
}
