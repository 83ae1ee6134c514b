/*
 * Turns verb arguments into XML elements and a returned XML element back into an object, using
 * DataContractSerializer over one reusable in-memory buffer. Call ArgsStart, then ArgsAdd once per
 * argument, then ArgsEnd. The first ArgsAdd opens a document with a "params" wrapper. ArgsEnd
 * closes it, reparses the buffer and returns the wrapper's children.
 */
using System;
using System.Runtime.Serialization;
using System.Text;
using System.Xml;
using System.IO;
using System.Xml.XPath;

namespace ValteMex.SEUM.Recorder.InformationService
{
	class ProxyMarshalHelper : IDisposable
	{
		readonly MemoryStream _stream;
		readonly XmlTextWriter _writer;
		/// <summary>
		/// Stays true until the first ArgsAdd, so ArgsEnd with no arguments returns an empty array
		/// without writing anything.
		/// </summary>
		bool _empty;

		public ProxyMarshalHelper()
		{
			_stream = new MemoryStream();
			_writer = new XmlTextWriter(_stream, Encoding.UTF8);
			_empty = true;
		}

		public void Dispose()
		{
			_stream.Dispose();
		}

		public void ArgsStart()
		{
			_stream.Position = 0;
			_stream.SetLength(0);

			_empty = true;
		}

		public XmlElement[] ArgsEnd()
		{
			if (_empty)
				return new XmlElement[0];

			// Closes the "params" element opened by the first ArgsAdd, so the buffer holds a whole
			// document.
			_writer.WriteEndElement();
			_writer.WriteEndDocument();
			_writer.Flush();

			_stream.Position = 0;

			var doc = new XmlDocument();
			doc.Load(new XmlTextReader(_stream));

			if (doc.DocumentElement != null)
			{
				// "*" picks each child element, one per argument, in the order they were added.
				var nodeList = doc.DocumentElement.SelectNodes("*");
				if (nodeList != null)
				{
					var retList = new XmlElement[nodeList.Count];
					var i = 0;
					foreach (XmlElement elem in nodeList)
					{
						retList[i] = elem;
						i++;
					}
					return retList;
				}
			}

			return new XmlElement[0];
		}

		public void ArgsAdd(Type argType, object argValue)
		{
			if (_empty)
			{
				_empty = false;

				_writer.WriteStartDocument();
				_writer.WriteStartElement("params");
			}

			var s = new DataContractSerializer(argType);
			s.WriteObject(_writer, argValue);
		}


		public object RetConvert(Type retType, XmlElement retValue)
		{
			if (retValue == null)
				return null;

			var s = new DataContractSerializer(retType);
			XPathNavigator nav = retValue.CreateNavigator();
			// Passing false skips checking that the element name matches the data contract name.
			return s.ReadObject(nav.ReadSubtree(), false);
		}
	}
}
