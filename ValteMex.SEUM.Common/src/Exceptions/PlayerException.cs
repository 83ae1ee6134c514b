/*
 * Base error for playback failures; every constructor chains to the two-argument one, with null
 * for anything omitted.
 */
using System;

namespace ValteMex.SEUM.Common.Exceptions
{
	public class PlayerException : SEUMException
	{
		public PlayerException()
			: this(null)
		{
		}

		public PlayerException(string message)
			: this(message, null)
		{
		}

		public PlayerException(string message, Exception innerException)
			: base(message, innerException)
		{
		}
	}
}
