namespace ValteMex.SEUM.Common.Element
{
	/// <summary>
	/// Represent one location step for a element in HTML node tree.
	/// </summary>
	public class ElementLocationStep
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="ElementLocationStep"/> class.
		/// </summary>
		/// <param name="tagName">Tag name of HTML element.</param>
		public ElementLocationStep(string tagName) : this(tagName, 0)
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="ElementLocationStep"/> class.
		/// </summary>
		/// <param name="tagName">Tag name of HTML element.</param>
		/// <param name="index">Index of HTML element.</param>
		public ElementLocationStep(string tagName, int index)
		{
			// Stored upper-cased whatever the input, so "div" and "Div" give the same TagName. A
			// null tagName throws here. The TagName setter stores values as given, without
			// upper-casing.
			TagName = tagName.ToUpperInvariant();
			Index = index;
		}
		
		/// <summary>
		/// Gets or sets the tag name of HTML element.
		/// </summary>
		public string TagName { get; set; }
		
		/// <summary>
		/// Gets or sets the index of HTML element.
		/// </summary>
		public int Index { get; set; }

		/// <summary>
		/// Returns a <see cref="System.String" /> that represents this instance.
		/// </summary>
		/// <returns>A <see cref="System.String" /> that represents this instance.</returns>
		public override string ToString()
		{
			// Formats the step as "/TAG:index", e.g. tag "div" with index 2 gives "/DIV:2". The
			// default constructor gives index 0, so "span" gives "/SPAN:0".
			return string.Format("/{0}:{1}", TagName, Index);
		}
	}
}
