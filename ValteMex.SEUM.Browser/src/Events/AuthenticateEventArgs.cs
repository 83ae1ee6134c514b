/*
 * Carries credentials and a confirmation flag for an authentication event.
 */
using System;

namespace ValteMex.SEUM.Browser.Events
{
	public class AuthenticateEventArgs : EventArgs
	{
		public string Username { get; set; }

		public string Password { get; set; }

		public bool Confirm { get; set; }
	}
}
