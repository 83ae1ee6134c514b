/*
 * Element-not-found error for a select list item, recording the requested value and whether it was
 * looked up by name; the message-only constructor leaves Value null and SelectByName false.
 */
using ValteMex.SEUM.Common.Element;

namespace ValteMex.SEUM.Common.Exceptions
{
	public class SelectListItemNotFoundException : ElementNotFoundException
	{
		public SelectListItemNotFoundException(string message) : base(message)
		{
		}

		/// <summary>
		/// The generated message names only the value; the lookup mode is kept in SelectByName.
		/// </summary>
		public SelectListItemNotFoundException(ElementIdentification elementIdentification, string value, bool selectByName)
			: this(string.Format("Item with value {0} was not found in select list", value), elementIdentification, value, selectByName)
		{
		}

		public SelectListItemNotFoundException(string message, ElementIdentification elementIdentification, string value, bool selectByName)
			: base(message, elementIdentification)
		{
			this.Value = value;
			this.SelectByName = selectByName;
		}

		public string Value { get; private set; }
		public bool SelectByName { get; private set; }
	}
}
