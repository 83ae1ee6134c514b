/*
 * Root exception of the product; constructors chain so an omitted message or inner exception
 * becomes null.
 */
using System;

namespace ValteMex.SEUM.Common.Exceptions
{
	public class SEUMException : Exception
	{
		public SEUMException()
			: this(null)
		{
		}

		public SEUMException(string message)
			: this(message, null)
		{
		}

		public SEUMException(string message, Exception innerException)
			: base(message, innerException)
		{
		}
	}
}
