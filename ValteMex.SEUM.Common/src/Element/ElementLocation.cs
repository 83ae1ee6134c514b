using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace ValteMex.SEUM.Common.Element
{
	/// <summary>
	/// Location of an element in the HTML node tree (or of a frame in the frame tree): the steps
	/// from the top down, written as "/HTML:0/BODY:0/DIV:1".
	/// </summary>
	public class ElementLocation : IEnumerable<ElementLocationStep>
	{
		private readonly List<ElementLocationStep> steps = new List<ElementLocationStep>();

		/// <summary>
		/// Puts a step before the others (the location is built from the element up).
		/// </summary>
		public void AddParent(string tagName, int index = 0)
		{
			steps.Insert(0, new ElementLocationStep(tagName, index));
		}

		/// <summary>
		/// Puts a step after the others (the location is read from the top down).
		/// </summary>
		public void AddChild(string tagName, int index)
		{
			steps.Add(new ElementLocationStep(tagName, index));
		}

		public void Clear()
		{
			steps.Clear();
		}

		/// <summary>
		/// The first step, or null when the location is empty.
		/// </summary>
		public ElementLocationStep TopStep
		{
			get { return steps.FirstOrDefault(); }
		}

		/// <summary>
		/// The location below the first step.
		/// </summary>
		public ElementLocation ChildLocation
		{
			get
			{
				var location = new ElementLocation();
				location.steps.AddRange(steps.Skip(1));
				return location;
			}
		}

		/// <summary>
		/// True when this location starts with all the steps of the other one, that is when it is
		/// the same element or one inside it.
		/// </summary>
		public bool Contains(ElementLocation other)
		{
			return other != null && other.steps.Count <= steps.Count
				&& other.steps.Select((step, i) => StepEquals(step, steps[i])).All(equal => equal);
		}

		private static bool StepEquals(ElementLocationStep a, ElementLocationStep b)
		{
			return a.TagName == b.TagName && a.Index == b.Index;
		}

		public IEnumerator<ElementLocationStep> GetEnumerator()
		{
			return steps.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}

		public override string ToString()
		{
			return string.Concat(steps.Select(step => step.ToString()));
		}

		public override bool Equals(object obj)
		{
			var other = obj as ElementLocation;
			return other != null && other.steps.Count == steps.Count && Contains(other);
		}

		public override int GetHashCode()
		{
			return ToString().GetHashCode();
		}

		public static bool operator ==(ElementLocation a, ElementLocation b)
		{
			return ReferenceEquals(a, b) || (!ReferenceEquals(a, null) && a.Equals(b));
		}

		public static bool operator !=(ElementLocation a, ElementLocation b)
		{
			return !(a == b);
		}
	}
}
