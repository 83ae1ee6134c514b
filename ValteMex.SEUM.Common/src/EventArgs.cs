/*
 * Event argument that carries one value of any type to handlers.
 */
using System;

namespace ValteMex.SEUM.Common
{
	public class EventArgs<T> : EventArgs
	{
		public EventArgs(T target)
		{
			this.Object = target;
		}

		public T Object { get; set; }
	}
}
