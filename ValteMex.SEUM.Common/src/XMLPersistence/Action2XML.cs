/*
 * Converts recorded browser actions to and from <action> XML elements, with one visitor class for
 * each direction. The static ToXML and FromXML methods each create a fresh converter, so the
 * converter fields hold state for a single call only. In both directions the type, guid and
 * ignoreFailure data common to every action are handled first. Then action.Accept dispatches to
 * the Visit overload for the concrete action type, which writes or reads that type's own
 * attributes and child elements. Password text is encrypted, or masked with asterisks, on write
 * and decrypted on read, and a dummy action makes either direction return null.
 */
#region Usings

using System;
using System.Linq;
using ValteMex.SEUM.Common;
using System.Xml.Linq;
using System.IdentityModel.Selectors;
using System.Security;
using ValteMex.SEUM.Common.Actions;
using ValteMex.SEUM.Common.Element;
using ValteMex.SEUM.Common.Helpers;
using ValteMex.Logging;
using ValteMex.SEUM.Common.Exceptions;
#endregion

namespace ValteMex.SEUM.Common.XMLPersistence
{
	public class Action2XML
	{
		/// <summary>
		/// Key handed to CryptoHelper.Encrypt on write and to CryptoHelper.Decrypt on read; both
		/// directions use this one constant.
		/// </summary>
		private const string EncryptionKey = "<ENCRYPTION_KEY>";

		/// <summary>
		/// Shared logger, written to when an action type name is unknown on read and when upload
		/// data is missing on write.
		/// </summary>
		private static readonly Log log = new Log();

		/// <summary>
		/// Element and attribute names shared by the reader and the writer below. Renaming one
		/// changes the file format in both directions, so files written with the old name would no
		/// longer be read.
		/// </summary>
		public const String ActionElementName = "action";
		public const String TextElementName = "text";
		public const String ValuesElementName = "values";
		public const String ValueElementName = "value";
		public const String TypeAttributeName = "type";
		public const String IgnoreFailureAttributeName = "ignoreFailure";
		public const String NameAttributeName = "name";
		public const String ValueAttributeName = "value";
		public const String UrlAttributeName = "url";
		public const String KeyValueAttributeName = "keyValue";
		public const String IsCheckedAttributeName = "checked";
		public const String SelectByNameAttributeName = "byName";
		public const String MultipleSelectAttributeName = "multiple";
		public const String ResultAttributeName = "result";
		public const String IsOnBeforeUnloadAttributeName = "isOnBeforeUnload";
		public const String ShouldContainAttributeName = "shouldContain";
        public const String UsernameAttributeName = "username";
        public const String PasswordAttributeName = "password";
        public const String CancelAttributeName = "cancel";
	    public const String InputPositionAttributeName = "inputPosition";
        public const String DeletePositionAttributeName = "deletePosition";
		public const String ExplicitAttributeName = "explicit";
		public const String GuidAttributeName = "guid";
	    public const String UseFileNameAttributeName = "useFileName";
		public const String FileNameAttributeName = "fileName";
		public const String FileNameRelationAttributeName = "fileNameRelation";
	    public const String UseFileSizeAttributeName = "useFileSize";
		public const String FileSizeAttributeName = "fileSize";
		public const String UseMaxDownloadSizeAttributeName = "useMaxDownloadSize";
		public const String MaxDownloadSizeAttributeName = "maxDownloadSize";
		public const String FileSizeRelationAttributeName = "fileSizeRelation";
        public const String DownloadAttributeName = "download";
        /// <summary>
        /// The value matches FileNameAttributeName, but the two are used by different action types
        /// (upload and download), so they never meet on the same element.
        /// </summary>
        public const string UploadedFileNameAttributeName = "fileName";
		public const string UploadedFileSizeAttributeName = "size";
		public const string UploadedFileDataElementName = "data";
		
		// private constructor prevents instancing to ensure static-like behavior
		private Action2XML() { }

		/// <summary>
		/// Encrypts passwords rather than masking them.
		/// </summary>
		public static XElement ToXML(ActionBase action)
		{
			return ToXML(action, false);
		}

		/// <summary>
		/// With removePasswords set, each password is written as asterisks of the same length
		/// instead of its encrypted form. Returns null for a dummy action.
		/// </summary>
		public static XElement ToXML(ActionBase action, bool removePasswords)
		{
			ToXMLConverter converter = new ToXMLConverter();
			return converter.GetXElement(action, removePasswords);
		}

		/// <summary>
		/// Returns null for an unknown type name or a dummy action. Throws XmlSyntaxException when
		/// a required attribute or child element is missing.
		/// </summary>
		public static ActionBase FromXML(XElement element, Version xmlStructureVersion)
		{
			FromXMLConverter converter = new FromXMLConverter();
			return converter.GetAction(element);
		}

		#region Nested type: FromXMLConverter

		/// <summary>
		/// Reads one &lt;action&gt; element into a new action object. GetAction stores the element
		/// in actionElement, and each Visit overload reads from it the parts that its concrete type
		/// needs.
		/// </summary>
		private class FromXMLConverter : IActionVisitor
		{
			private XElement actionElement;
			/// <summary>
			/// Set by Visit(ActionDummy) during Accept; GetAction checks it afterwards and returns
			/// null instead of the action.
			/// </summary>
			private bool skip;

			/// <summary>
			/// skip and actionElement are set before any check and before Accept, because the Visit
			/// overloads read both fields.
			/// </summary>
			public ActionBase GetAction(XElement element)
			{
				this.skip = false;
				this.actionElement = element;

				if (element.Name != ActionElementName)
				{
					throw new XmlSyntaxException(string.Format("Element for action has wrong name: {0}", element.Name));
				}
				if (element.Attribute(TypeAttributeName) == null)
				{
					throw new XmlSyntaxException(
						string.Format("Missing attribute \"{0}\" on <{1}> element", TypeAttributeName, ActionElementName));
				}
				// Enum.IsDefined with a string matches member names exactly and case-sensitively.
				// An unknown or misspelled type is therefore logged and yields null instead of
				// throwing, and so does a numeric string such as "3".
				if (!Enum.IsDefined(typeof(ActionType), (string) element.Attribute(TypeAttributeName)))
				{
					log.ErrorFormat("Unknown action defined in XML. {0}", ((string)element.Attribute(TypeAttributeName)));
					return null;
				}
				// Parse cannot fail here, because the IsDefined check above has already accepted
				// the same string.
				ActionType actionType = (ActionType) Enum.Parse(typeof (ActionType),
				                                                (string) element.Attribute(TypeAttributeName));

				// GetActionFromType supplies the concrete action object; the Accept call below
				// relies on its runtime type to pick the Visit overload.
				ActionBase action = ActionBase.GetActionFromType(actionType);
				if (element.Attribute(GuidAttributeName) != null)
				{
					// The guid is optional; when it is absent, the action keeps the Guid it was
					// given on creation. A value that is not a valid Guid makes the cast throw.
					action.Guid = (Guid)element.Attribute(GuidAttributeName);
				}
				if (element.Attribute(IgnoreFailureAttributeName) != null)
				{
					// Only written when true, so a missing attribute leaves the property as
					// created.
					action.IgnoreFailure = (bool)element.Attribute(IgnoreFailureAttributeName);
				}
				// Type-specific parsing happens here, and it may throw XmlSyntaxException or set
				// skip.
				action.Accept(this);
				if (!skip)
				{
					return action;
				}
				return null;
			}

			/// <summary>
			/// Returns true when the attribute exists. When it is missing, it throws an
			/// XmlSyntaxException naming the action type if throwIfError is set, and returns false
			/// otherwise.
			/// </summary>
			private bool CheckAttribute(string attributeName, ActionType actionType, bool throwIfError)
			{
				if (actionElement.Attribute(attributeName) == null)
				{
					if (throwIfError)
					{
						throw new XmlSyntaxException(
							string.Format("Missing attribute \"{0}\" on <{1}> element for action type {2}",
							              attributeName, ActionElementName, actionType));
					}
					return false;
				}
				return true;
			}

			/// <summary>
			/// Same contract as CheckAttribute, but it looks for a direct child element of the
			/// action element.
			/// </summary>
			private bool CheckElement(string elementName, ActionType actionType, bool throwIfError)
			{
				if (actionElement.Element(elementName) == null)
				{
					if (throwIfError)
					{
						throw new XmlSyntaxException(
							string.Format("Missing nested element <{0}> in <{1}> element for action type {2}",
							              elementName, ActionElementName, actionType));
					}
					return false;
				}
				return true;
			}

			#region IActionVisitor Members

			/// <summary>
			/// url is required, while explicit and name are optional. The name attribute carries
			/// PageTitle, matching the writer.
			/// </summary>
			public void Visit(ActionNavigate action)
			{
                if (actionElement.Attribute(UrlAttributeName) == null)
                {
                    throw new XmlSyntaxException(
                        string.Format("Missing attribute \"{0}\" on <{1}> element for action type {2}",
                            UrlAttributeName, ActionElementName, action.ActionType));
                }
				action.Url = (string)actionElement.Attribute(UrlAttributeName);
				if (actionElement.Attribute(ExplicitAttributeName) != null)
				{
					action.IsExplicitNavigation = (bool)actionElement.Attribute(ExplicitAttributeName);
				}
				if (actionElement.Attribute(NameAttributeName) != null)
				{
					action.PageTitle = (string)actionElement.Attribute(NameAttributeName);
				}
			}

			/// <summary>
			/// Click and the four other pointer actions below share one rule: a child
			/// &lt;element&gt; is required, and ElementIdentification2XML parses it into the target
			/// identification.
			/// </summary>
			public void Visit(ActionClick action)
			{
                if (actionElement.Element(ElementIdentification2XML.ElementElementName) == null)
                {
                    throw new XmlSyntaxException(
                        string.Format("Missing element <{0}> in <{1}> element",
                            ElementIdentification2XML.ElementElementName, ActionElementName));
                }
                action.ElementIdentification = ElementIdentification2XML.FromXML(
                    actionElement.Element(ElementIdentification2XML.ElementElementName));
			}

			public void Visit(ActionDoubleClick action)
			{
                if (actionElement.Element(ElementIdentification2XML.ElementElementName) == null)
                {
                    throw new XmlSyntaxException(
                        string.Format("Missing element <{0}> in <{1}> element",
                            ElementIdentification2XML.ElementElementName, ActionElementName));
                }
                action.ElementIdentification = ElementIdentification2XML.FromXML(
                    actionElement.Element(ElementIdentification2XML.ElementElementName));
			}

			public void Visit(ActionMouseDown action)
			{
                if (actionElement.Element(ElementIdentification2XML.ElementElementName) == null)
                {
                    throw new XmlSyntaxException(
                        string.Format("Missing element <{0}> in <{1}> element",
                            ElementIdentification2XML.ElementElementName, ActionElementName));
                }
                action.ElementIdentification = ElementIdentification2XML.FromXML(
                    actionElement.Element(ElementIdentification2XML.ElementElementName));
			}

			public void Visit(ActionMouseUp action)
			{
                if (actionElement.Element(ElementIdentification2XML.ElementElementName) == null)
                {
                    throw new XmlSyntaxException(
                        string.Format("Missing element <{0}> in <{1}> element",
                            ElementIdentification2XML.ElementElementName, ActionElementName));
                }
                action.ElementIdentification = ElementIdentification2XML.FromXML(
                    actionElement.Element(ElementIdentification2XML.ElementElementName));
			}

			public void Visit(ActionMouseOver action)
			{
                if (actionElement.Element(ElementIdentification2XML.ElementElementName) == null)
                {
                    throw new XmlSyntaxException(
                        string.Format("Missing element <{0}> in <{1}> element",
                            ElementIdentification2XML.ElementElementName, ActionElementName));
                }
                action.ElementIdentification = ElementIdentification2XML.FromXML(
                    actionElement.Element(ElementIdentification2XML.ElementElementName));
			}

			/// <summary>
			/// The identification is parsed before the text because its ElementType decides where
			/// the text lives. For password fields it is in the password attribute in encrypted or
			/// masked form; for other fields it is in a &lt;text&gt; child element.
			/// </summary>
			public void Visit(ActionTextWrite action)
			{
                if (actionElement.Element(ElementIdentification2XML.ElementElementName) == null)
                {
                    throw new XmlSyntaxException(
                        string.Format("Missing element <{0}> in <{1}> element",
                            ElementIdentification2XML.ElementElementName, ActionElementName));
                }
                action.ElementIdentification = ElementIdentification2XML.FromXML(
                    actionElement.Element(ElementIdentification2XML.ElementElementName));
                // inputPosition is optional; the writer leaves it out when it is -1, so it is
                // absent here in that case.
                if (actionElement.Attribute(InputPositionAttributeName) != null)
                {
                    action.InputPosition = (int)actionElement.Attribute(InputPositionAttributeName);
                }
			    if (action.ElementIdentification.ElementType == Common.Element.ElementType.PasswordField)
			    {
                    if (actionElement.Attribute(PasswordAttributeName) == null)
                    {
                        throw new XmlSyntaxException(
                            string.Format("Missing attribute <{0}> in <{1}> password element",
                                PasswordAttributeName, ActionElementName));
                    }
                    // DecryptPassword returns a masked all-asterisk value unchanged instead of
                    // failing.
                    action.Text = DecryptPassword((string)actionElement.Attribute(PasswordAttributeName));
			    }
                else
			    {
                    if (actionElement.Element(TextElementName) == null)
                    {
                        throw new XmlSyntaxException(
                            string.Format("Missing element <{0}> in <{1}> element",
                                TextElementName, ActionElementName));
                    }
                    // Value joins all text inside <text>, so an empty <text/> gives an empty
                    // string rather than null.
                    action.Text = actionElement.Element(TextElementName).Value;
			    }
			}

			/// <summary>
			/// Follows the same rules as Visit(ActionTextWrite), with the optional deletePosition
			/// attribute in place of inputPosition.
			/// </summary>
			public void Visit(ActionTextDelete action)
			{
                if (actionElement.Element(ElementIdentification2XML.ElementElementName) == null)
                {
                    throw new XmlSyntaxException(
                        string.Format("Missing element <{0}> in <{1}> element",
                            ElementIdentification2XML.ElementElementName, ActionElementName));
                }
                action.ElementIdentification = ElementIdentification2XML.FromXML(
                    actionElement.Element(ElementIdentification2XML.ElementElementName));
			    if (actionElement.Attribute(DeletePositionAttributeName) != null)
			    {
			        action.DeletePosition = (int)actionElement.Attribute(DeletePositionAttributeName);
			    }
                if (action.ElementIdentification.ElementType == Common.Element.ElementType.PasswordField)
                {
                    if (actionElement.Attribute(PasswordAttributeName) == null)
                    {
                        throw new XmlSyntaxException(
                            string.Format("Missing attribute <{0}> in <{1}> password element",
                                PasswordAttributeName, ActionElementName));
                    }
                    action.Text = DecryptPassword((string)actionElement.Attribute(PasswordAttributeName));
                }
                else
                {
                    if (actionElement.Element(TextElementName) == null)
                    {
                        throw new XmlSyntaxException(
                            string.Format("Missing element <{0}> in <{1}> element",
                                TextElementName, ActionElementName));
                    }
                    action.Text = actionElement.Element(TextElementName).Value;
                }
			}

			/// <summary>
			/// Both the element and keyValue are checked before any property is assigned. keyValue
			/// is stored as the raw attribute string.
			/// </summary>
			public void Visit(ActionKeyPress action)
			{
                if (actionElement.Element(ElementIdentification2XML.ElementElementName) == null)
                {
                    throw new XmlSyntaxException(
                        string.Format("Missing element <{0}> in <{1}> element",
                            ElementIdentification2XML.ElementElementName, ActionElementName));
                }
                if (actionElement.Attribute(KeyValueAttributeName) == null)
                {
                    throw new XmlSyntaxException(
                        string.Format("Missing attribute \"{0}\" on <{1}> element for action type {2}",
                            KeyValueAttributeName, ActionElementName, action.ActionType));
                }
				action.KeyValue = (string)actionElement.Attribute(KeyValueAttributeName);
                action.ElementIdentification = ElementIdentification2XML.FromXML(
                    actionElement.Element(ElementIdentification2XML.ElementElementName));
			}

			/// <summary>
			/// Both the &lt;element&gt; child and the checked attribute are required; checked is
			/// parsed as an XML boolean.
			/// </summary>
			public void Visit(ActionCheckbox action)
			{
                if (actionElement.Element(ElementIdentification2XML.ElementElementName) == null)
                {
                    throw new XmlSyntaxException(
                        string.Format("Missing element <{0}> in <{1}> element",
                            ElementIdentification2XML.ElementElementName, ActionElementName));
                }
                if (actionElement.Attribute(IsCheckedAttributeName) == null)
                {
                    throw new XmlSyntaxException(
                        string.Format("Missing attribute \"{0}\" on <{1}> element for action type {2}",
                            IsCheckedAttributeName, ActionElementName, action.ActionType));
                }
				action.IsChecked = (bool)actionElement.Attribute(IsCheckedAttributeName);
                action.ElementIdentification = ElementIdentification2XML.FromXML(
                    actionElement.Element(ElementIdentification2XML.ElementElementName));
			}

			/// <summary>
			/// multiple is read first because it chooses the format of the selected values.
			/// Example: multiple="true" with
			/// &lt;values&gt;&lt;value&gt;a&lt;/value&gt;&lt;value&gt;b&lt;/value&gt;&lt;/values&gt;
			/// gives SetValues("a", "b") in document order, and an empty &lt;values/&gt; gives no
			/// values. Otherwise the single value attribute is required.
			/// </summary>
			public void Visit(ActionSelectList action)
			{
                if (actionElement.Element(ElementIdentification2XML.ElementElementName) == null)
                {
                    throw new XmlSyntaxException(
                        string.Format("Missing element <{0}> in <{1}> element",
                            ElementIdentification2XML.ElementElementName, ActionElementName));
                }
                // When multiple is absent, IsMultiSelect keeps its value from creation, and that
                // value decides the branch below.
                if (actionElement.Attribute(MultipleSelectAttributeName) != null)
                {
                    action.IsMultiSelect = (bool)actionElement.Attribute(MultipleSelectAttributeName);
                }
                if (action.IsMultiSelect)
				{
                    if (actionElement.Element(ValuesElementName) == null)
                    {
                        throw new XmlSyntaxException(
                            string.Format("Missing element <{0}> in <{1}> element",
                                ValuesElementName, ActionElementName));
                    }
                    action.SetValues(actionElement.Element(ValuesElementName).Elements(ValueElementName).Select(e => e.Value));
                }
				else
                {
                    if (actionElement.Attribute(ValueAttributeName) == null)
                    {
                        throw new XmlSyntaxException(
                            string.Format("Missing attribute \"{0}\" on <{1}> element for action type {2}",
                                ValueAttributeName, ActionElementName, action.ActionType));
                    }
                    action.Value = (string)actionElement.Attribute(ValueAttributeName);
                }
				action.SelectByName = (bool)actionElement.Attribute(SelectByNameAttributeName);
                action.ElementIdentification = ElementIdentification2XML.FromXML(
                    actionElement.Element(ElementIdentification2XML.ElementElementName));
			}

			/// <summary>
			/// result must parse as an int, and the cast throws if it does not; isOnBeforeUnload is
			/// optional.
			/// </summary>
			public void Visit(ActionHandleDialog action)
			{
                if (actionElement.Attribute(ResultAttributeName) == null)
                {
                    throw new XmlSyntaxException(
                        string.Format("Missing attribute \"{0}\" on <{1}> element for action type {2}",
                            ResultAttributeName, ActionElementName, action.ActionType));
                }
				action.Result = (int)actionElement.Attribute(ResultAttributeName);
				if (actionElement.Attribute(IsOnBeforeUnloadAttributeName) != null)
				{
					action.IsOnBeforeUnloadDialog = (bool)actionElement.Attribute(IsOnBeforeUnloadAttributeName);
				}
			}

			/// <summary>
			/// A dummy action carries no data; setting skip makes GetAction return null for it.
			/// </summary>
			public void Visit(ActionDummy action)
			{
				this.skip = true;
			}

			/// <summary>
			/// Both parts are required and checked before either property is set.
			/// </summary>
			public void Visit(ActionVerifyContent action)
			{
                if (actionElement.Attribute(ShouldContainAttributeName) == null)
                {
                    throw new XmlSyntaxException(
                        string.Format("Missing attribute \"{0}\" on <{1}> element for action type {2}",
                            ShouldContainAttributeName, ActionElementName, action.ActionType));
                }
                if (actionElement.Element(TextElementName) == null)
                {
                    throw new XmlSyntaxException(
                        string.Format("Missing element <{0}> in <{1}> element",
                            TextElementName, ActionElementName));
                }
				action.ShouldContain = (bool)actionElement.Attribute(ShouldContainAttributeName);
				action.TextToVerify = actionElement.Element(TextElementName).Value;
			}
            
			/// <summary>
			/// All three attributes are optional. A missing username or password leaves the
			/// property untouched, and a masked password comes back as its asterisks.
			/// </summary>
			public void Visit(ActionAuthenticate action)
            {
                if (actionElement.Attribute(UsernameAttributeName) != null)
                {
                    action.Username = (string)actionElement.Attribute(UsernameAttributeName);
                }
                if (actionElement.Attribute(PasswordAttributeName) != null)
                {
                    action.Password = DecryptPassword((string)actionElement.Attribute(PasswordAttributeName));
                }
                if (actionElement.Attribute(CancelAttributeName) != null)
                {
                    action.Cancel = (bool)actionElement.Attribute(CancelAttributeName);
                }
            }

            /// <summary>
            /// Each use flag gates its value: when the flag ends up true, the matching value
            /// attribute is required, otherwise the value is not read. Example: useFileSize="true"
            /// fileSize="1024" with no fileSizeRelation gives FileSize 1024 and relation Equals.
            /// Relation names go through Enum.Parse, which throws for a name that is not a member.
            /// </summary>
            public void Visit(ActionFileDownload action)
            {
                if (actionElement.Attribute(UseFileNameAttributeName) != null)
                {
                    action.UseFileName = (bool)actionElement.Attribute(UseFileNameAttributeName);
                }
                if (actionElement.Attribute(DownloadAttributeName) != null)
                {
                    action.DownloadFile = (bool)actionElement.Attribute(DownloadAttributeName);
                }
                // The test uses the property, so when useFileName is absent, the value it had on
                // creation decides whether fileName is required.
                if (action.UseFileName)
				{
                    if (actionElement.Attribute(FileNameAttributeName) == null)
                    {
                        throw new XmlSyntaxException(
                            string.Format("Missing attribute \"{0}\" on <{1}> element for action type {2}",
                                FileNameAttributeName, ActionElementName, action.ActionType));
                    }
                    action.FileName = (string) actionElement.Attribute(FileNameAttributeName);
					if (actionElement.Attribute(FileNameRelationAttributeName) != null)
					{
						action.FileNameRelation = (FileAttributeRelation)Enum.Parse(typeof(FileAttributeRelation), (string)actionElement.Attribute(FileNameRelationAttributeName));
					}
					else
					{
                        // if not specified, default to Equals (for legacy defines treturn before UseFileName was treated as a enum)
						action.FileNameRelation = FileAttributeRelation.Equals;
					}
				}
                if (actionElement.Attribute(UseFileSizeAttributeName) != null)
                {
                    action.UseFileSize = (bool)actionElement.Attribute(UseFileSizeAttributeName);
                }
                if (action.UseFileSize)
				{
                    if (actionElement.Attribute(FileSizeAttributeName) == null)
                    {
                        throw new XmlSyntaxException(
                            string.Format("Missing attribute \"{0}\" on <{1}> element for action type {2}",
                                FileSizeAttributeName, ActionElementName, action.ActionType));
                    }
                    action.FileSize = (long) actionElement.Attribute(FileSizeAttributeName);
					if (actionElement.Attribute(FileSizeRelationAttributeName) != null)
					{
						action.FileSizeRelation = (FileAttributeRelation)Enum.Parse(typeof(FileAttributeRelation), (string)actionElement.Attribute(FileSizeRelationAttributeName));
					}
					else
					{						
	                    // if not specified, default to Equals (for legacy defines treturn before UseFileSize was treated as a enum)
						action.FileSizeRelation = FileAttributeRelation.Equals;
					}
				}
                if (actionElement.Attribute(UseMaxDownloadSizeAttributeName) != null)
                {
                    action.UseMaxDownloadSize = (bool)actionElement.Attribute(UseMaxDownloadSizeAttributeName);
                }
                // The maximum download size has no relation attribute; only the value is read.
                if (action.UseMaxDownloadSize)
                {
                    if (actionElement.Attribute(MaxDownloadSizeAttributeName) == null)
                    {
                        throw new XmlSyntaxException(
                            string.Format("Missing attribute \"{0}\" on <{1}> element for action type {2}",
                                MaxDownloadSizeAttributeName, ActionElementName, action.ActionType));
                    }
                    action.MaxDownloadSize = (long)actionElement.Attribute(MaxDownloadSizeAttributeName);
                }
            }

            public void Visit(ActionCloseWindow action)
            {
                // no additional parameters needed for this action
            }

            /// <summary>
            /// All three parts must be present, and a missing one throws XmlSyntaxException.
            /// fileName goes into FullName and size into FileSize. The &lt;data&gt; text is Base64,
            /// which Convert.FromBase64String turns back into bytes, throwing FormatException when
            /// the text is not valid Base64.
            /// </summary>
            public void Visit(ActionFileUpload action)
            {
                CheckAttribute(UploadedFileNameAttributeName, action.ActionType, true);
                CheckAttribute(UploadedFileSizeAttributeName, action.ActionType, true);
                CheckElement(UploadedFileDataElementName, action.ActionType, true);

                action.FullName = (string)actionElement.Attribute(UploadedFileNameAttributeName);
                action.FileSize = (long)actionElement.Attribute(UploadedFileSizeAttributeName);
                string base64Data = (string)actionElement.Element(UploadedFileDataElementName);
                action.Data = Convert.FromBase64String(base64Data);
            }

            #endregion

            /// <summary>
            /// Tries decryption first. If that throws SEUMCryptographicException and the value is
            /// made only of asterisks, it is taken as a password masked by EncryptPassword and
            /// returned as is; for example, "****" comes back as "****". An empty string also
            /// passes that test, since it equals a zero-length asterisk string. Every other failure
            /// is rethrown.
            /// </summary>
            private static string DecryptPassword(String password)
            {
                try
                {
                    return CryptoHelper.Decrypt(password, EncryptionKey);
                }
                catch (SEUMCryptographicException)
                {
                    if (password == new string('*', password.Length))
                    {
                        // password was removed when we exported actions to file
                        return password; // not encrypted
                    }
                    throw;
                }
            }
		}

		#endregion

		#region Nested type: ToXMLConverter

		/// <summary>
		/// Builds one &lt;action&gt; element. GetXElement creates actionElement with the common
		/// attributes, and the Visit overload for the concrete type appends that type's attributes
		/// and children to it.
		/// </summary>
		private class ToXMLConverter : IActionVisitor
		{
			private XElement actionElement;
			private bool skip;
			/// <summary>
			/// Set on each GetXElement call and read only by EncryptPassword, so it has to be
			/// assigned before Accept runs.
			/// </summary>
			private bool removePasswords;

			/// <summary>
			/// The type is written with the enum's member name, which is what the reader's
			/// IsDefined and Parse expect. The guid is always written, and ignoreFailure only when
			/// true.
			/// </summary>
			public XElement GetXElement(ActionBase action, bool removePasswords)
			{
				this.skip = false;
				this.removePasswords = removePasswords;
				actionElement = new XElement(ActionElementName);
				actionElement.Add(new XAttribute(TypeAttributeName, action.ActionType));
				actionElement.Add(new XAttribute(GuidAttributeName, action.Guid));
				if (action.IgnoreFailure)
				{
					actionElement.Add(new XAttribute(IgnoreFailureAttributeName, true));
				}
				action.Accept(this);
				if (!skip)
				{
					return actionElement;
				}
				return null;
			}

			#region IActionVisitor Members

			/// <summary>
			/// All three attributes are always written. XAttribute throws ArgumentNullException for
			/// a null value, so PageTitle and Url must be non-null here.
			/// </summary>
			public void Visit(ActionNavigate action)
			{
				actionElement.Add(new XAttribute(NameAttributeName, action.PageTitle));
				actionElement.Add(new XAttribute(UrlAttributeName, action.Url));
				actionElement.Add(new XAttribute(ExplicitAttributeName, action.IsExplicitNavigation));
			}

			/// <summary>
			/// The pointer actions only need their target, which ProcessElement appends as the
			/// &lt;element&gt; child the reader requires.
			/// </summary>
			public void Visit(ActionClick action)
			{
				ProcessElement(action.ElementIdentification);
			}

			public void Visit(ActionDoubleClick action)
			{
				ProcessElement(action.ElementIdentification);
			}

			public void Visit(ActionMouseDown action)
			{
				ProcessElement(action.ElementIdentification);
			}

			public void Visit(ActionMouseUp action)
			{
				ProcessElement(action.ElementIdentification);
			}

			public void Visit(ActionMouseOver action)
			{
				ProcessElement(action.ElementIdentification);
			}

			/// <summary>
			/// The branch uses the same ElementType test as the reader, so text written here is
			/// found there: the password attribute for password fields and a &lt;text&gt; child
			/// otherwise.
			/// </summary>
			public void Visit(ActionTextWrite action)
			{
                if (action.ElementIdentification.ElementType == Common.Element.ElementType.PasswordField)
			    {
                    actionElement.Add(new XAttribute(PasswordAttributeName, EncryptPassword(action.Text)));
			    }
                else
			    {
                    actionElement.Add(new XElement(TextElementName, action.Text));
			    }
                // -1 is not written, so the reader never sets InputPosition for it. Example: 5 is
                // written as inputPosition="5" and read back as 5.
                if (action.InputPosition != -1)
                {
                    actionElement.Add(new XAttribute(InputPositionAttributeName, action.InputPosition));
                }
                ProcessElement(action.ElementIdentification);
			}

			public void Visit(ActionTextDelete action)
			{
                if (action.ElementIdentification.ElementType == Common.Element.ElementType.PasswordField)
                {
                    actionElement.Add(new XAttribute(PasswordAttributeName, EncryptPassword(action.Text)));
                }
                else
                {
                    actionElement.Add(new XElement(TextElementName, action.Text));
                }
				// Unlike inputPosition, deletePosition is written in every case.
				actionElement.Add(new XAttribute(DeletePositionAttributeName, action.DeletePosition));
				ProcessElement(action.ElementIdentification);
			}

            public void Visit(ActionKeyPress action)
            {
                actionElement.Add(new XAttribute(KeyValueAttributeName, action.KeyValue));
                ProcessElement(action.ElementIdentification);
            }

            public void Visit(ActionCheckbox action)
            {
                actionElement.Add(new XAttribute(IsCheckedAttributeName, action.IsChecked));
                ProcessElement(action.ElementIdentification);
            }

            /// <summary>
            /// multiple and byName are always written, so the reader sees the same flags. Example:
            /// multi-select with Values "a" and "b" becomes
            /// &lt;values&gt;&lt;value&gt;a&lt;/value&gt;&lt;value&gt;b&lt;/value&gt;&lt;/values&gt;;
            /// otherwise a single value attribute is written.
            /// </summary>
            public void Visit(ActionSelectList action)
			{
                actionElement.Add(new XAttribute(MultipleSelectAttributeName, action.IsMultiSelect));
				actionElement.Add(new XAttribute(SelectByNameAttributeName, action.SelectByName));
				if (action.IsMultiSelect)
				{
					actionElement.Add(new XElement(ValuesElementName, action.Values.Select(value => new XElement(ValueElementName, value))));
				}
				else
                {
                    actionElement.Add(new XAttribute(ValueAttributeName, action.Value));
                }
				ProcessElement(action.ElementIdentification);
			}

			public void Visit(ActionHandleDialog action)
			{
                // Result is written as its integer text, and the reader requires it back as an
                // int.
                actionElement.Add(new XAttribute(ResultAttributeName, action.Result));
				actionElement.Add(new XAttribute(IsOnBeforeUnloadAttributeName, action.IsOnBeforeUnloadDialog));
			}

			/// <summary>
			/// Setting skip makes GetXElement return null, so dummy actions produce no XML.
			/// </summary>
			public void Visit(ActionDummy action)
			{
				skip = true;
			}

			public void Visit(ActionVerifyContent action)
			{
                actionElement.Add(new XAttribute(ShouldContainAttributeName, action.ShouldContain));
				actionElement.Add(new XElement(TextElementName, action.TextToVerify));
			}

            /// <summary>
            /// username and password are written only when non-null, which matches the reader,
            /// where both are optional. cancel is always written.
            /// </summary>
            public void Visit(ActionAuthenticate action)
            {
                if (action.Username != null)
                {
                    actionElement.Add(new XAttribute(UsernameAttributeName, action.Username));
                }
                if (action.Password != null)
                {
                    actionElement.Add(new XAttribute(PasswordAttributeName, EncryptPassword(action.Password)));
                }
                actionElement.Add(new XAttribute(CancelAttributeName, action.Cancel));
            }

            /// <summary>
            /// Every use flag is written. Each dependent value, and the relation where one exists,
            /// is written only when its flag is true, which matches what the reader then requires.
            /// </summary>
            public void Visit(ActionFileDownload action)
            {
                actionElement.Add(new XAttribute(DownloadAttributeName, action.DownloadFile));
                actionElement.Add(new XAttribute(UseFileNameAttributeName, action.UseFileName));
				if (action.UseFileName)
				{
					// A null FileName is written as an empty attribute, so it reads back as ""
					// rather than null.
					actionElement.Add(new XAttribute(FileNameAttributeName, action.FileName ?? string.Empty));

					// The relation is written by enum member name, the form that Enum.Parse in the
					// reader accepts.
					actionElement.Add(new XAttribute(FileNameRelationAttributeName, action.FileNameRelation));
				}
				actionElement.Add(new XAttribute(UseFileSizeAttributeName, action.UseFileSize));
				if (action.UseFileSize)
				{
					actionElement.Add(new XAttribute(FileSizeAttributeName, action.FileSize));

					actionElement.Add(new XAttribute(FileSizeRelationAttributeName, action.FileSizeRelation));
				}
				actionElement.Add(new XAttribute(UseMaxDownloadSizeAttributeName, action.UseMaxDownloadSize));
				if (action.UseMaxDownloadSize)
				{
                    actionElement.Add(new XAttribute(MaxDownloadSizeAttributeName, action.MaxDownloadSize));
				}  
            }

            public void Visit(ActionCloseWindow action)
            {
                // no additional parameters needed for this action
            }

            /// <summary>
            /// The upload bytes come from GetUploadFileData. When there are none, the error is
            /// logged and the method throws, so no element is returned. The bytes are stored as
            /// Base64 text; for example, the bytes 1, 2, 3 become "AQID".
            /// </summary>
            public void Visit(ActionFileUpload action)
            {
                byte[] data = action.GetUploadFileData();
                if (data == null)
                {
                    log.Error("There is no upload file data.");
                    throw new InvalidOperationException("There is no upload file data.");
                }
                string base64Data = Convert.ToBase64String(data, 0, data.Length);
                
                actionElement.Add(new XAttribute(UploadedFileNameAttributeName, action.FileName));
                actionElement.Add(new XAttribute(UploadedFileSizeAttributeName, action.FileSize));
                actionElement.Add(new XElement(UploadedFileDataElementName, base64Data));
            }

            #endregion

			/// <summary>
			/// Appends the &lt;element&gt; child built by ElementIdentification2XML, which the
			/// reader's Visit overloads look up by ElementElementName.
			/// </summary>
			private void ProcessElement(ElementIdentification elementIdentification)
			{
				actionElement.Add(ElementIdentification2XML.ToXML(elementIdentification));
			}

			/// <summary>
			/// With removePasswords set, every character becomes '*', so "secret" becomes "******"
			/// and its length is kept. DecryptPassword recognises that form on read. Otherwise the
			/// text goes through CryptoHelper.Encrypt with EncryptionKey.
			/// </summary>
			private string EncryptPassword(string password)
			{
				if (removePasswords)
				{
					return new string('*', password.Length);
				}
				else
				{
					return CryptoHelper.Encrypt(password, EncryptionKey);
				}
			}
		}

		#endregion
	}
}
