/*
 * Playback error for an element that could not be located; the message-only constructor leaves
 * ElementIdentification null.
 */
using ValteMex.SEUM.Common.Element;

namespace ValteMex.SEUM.Common.Exceptions
{
	public class ElementNotFoundException : PlayerException
	{
		public ElementNotFoundException(string message) : base(message)
		{ }

		/// <summary>
		/// The message is built from the element's Description, so the element must not be null.
		/// </summary>
		public ElementNotFoundException(ElementIdentification elementIdentification)
			: this(string.Format("Element '{0}' was not found", elementIdentification.Description), elementIdentification)
		{ }

		public ElementNotFoundException(string message, ElementIdentification elementIdentification) : this(message)
		{
			this.ElementIdentification = elementIdentification;
		}

		public ElementIdentification ElementIdentification { get; private set; }
	}
}
