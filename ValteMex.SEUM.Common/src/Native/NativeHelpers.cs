using System;
using System.Runtime.InteropServices;

namespace ValteMex.SEUM.Common.Native
{
	#region Cookies SDK structures

	/// <summary>
	/// Sequential ANSI layout, so LPTStr fields marshal as ANSI strings. Field order must match the
	/// native structure. Set dwSize to Marshal.SizeOf(typeof(PROFILEINFO)) before the call.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
	public struct PROFILEINFO
	{
		public int dwSize;
		public int dwFlags;
		[MarshalAs(UnmanagedType.LPTStr)]
		public string lpUserName;
		[MarshalAs(UnmanagedType.LPTStr)]
		public string lpProfilePath;
		[MarshalAs(UnmanagedType.LPTStr)]
		public string lpDefaultPath;
		[MarshalAs(UnmanagedType.LPTStr)]
		public string lpServerName;
		[MarshalAs(UnmanagedType.LPTStr)]
		public string lpPolicyPath;
		/// <summary>
		/// hProfile is filled in by the native call and holds a handle owned by the caller.
		/// </summary>
		public IntPtr hProfile;
	}

	/// <summary>
	/// Values match the native privacy template constants. UNABLE_TO_READ, at -1, lies outside that
	/// set and marks a failed read.
	/// </summary>
	public enum PrivacyTemplate
	{
		PRIVACY_TEMPLATE_NO_COOKIES = 0,
		PRIVACY_TEMPLATE_HIGH = 1,
		PRIVACY_TEMPLATE_MEDIUM_HIGH = 2,
		PRIVACY_TEMPLATE_MEDIUM = 3,
		PRIVACY_TEMPLATE_MEDIUM_LOW = 4,
		PRIVACY_TEMPLATE_LOW = 5,
		PRIVACY_TEMPLATE_CUSTOM = 100,
		PRIVACY_TEMPLATE_ADVANCED = 101,
		UNABLE_TO_READ = -1
	}

	/// <summary>
	/// Selects whether a privacy setting applies to first-party or third-party cookies.
	/// </summary>
	public enum PrivacyType
	{
		PRIVACY_TYPE_FIRST_PARTY = 0,
		PRIVACY_TYPE_THIRD_PARTY = 1,
	}

	#endregion

	/// <summary>
	/// The RECT structure defines the coordinates of the upper-left and 
	/// lower-right corners of a rectangle
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct RECT
	{
		/// <summary>
		/// Specifies the x-coordinate of the upper-left corner of the rectangle.
		/// </summary>
		public Int32 Left;

		/// <summary>
		/// Specifies the y-coordinate of the upper-left corner of the rectangle.
		/// </summary>
		public Int32 Top;

		/// <summary>
		/// Specifies the x-coordinate of the lower-right corner of the rectangle.
		/// </summary>
		public Int32 Right;

		/// <summary>
		/// Specifies the y-coordinate of the lower-right corner of the rectangle.
		/// </summary>
		public Int32 Bottom;
	}

	/// <summary>
	/// The WINDOWINFO structure contains information about a specified window.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct WINDOWINFO
	{
		/// <summary>
		/// Specifies the size, in bytes, of the structure. The caller 
		/// must set this member to sizeof(WINDOWINFO).
		/// </summary>
		public UInt32 cbSize;

		/// <summary>
		/// Specifies a RECT structure that receives the coordinates of the 
		/// window.
		/// The dimensions are given in screen coordinates that are relative 
		/// to the upper-left corner of the screen
		/// </summary>
		public RECT rcWindow;

		/// <summary>
		/// Specifies a RECT structure that receives the coordinates of the
		/// client area. 
		/// The dimensions are given in screen coordinates that are relative 
		/// to the upper-left corner of the screen.
		/// </summary>
		public RECT rcClient;

		/// <summary>
		/// Specifies the window styles.
		/// </summary>
		public UInt32 dwStyle;

		/// <summary>
		/// Specifies the extended-window styles.
		/// </summary>
		public UInt32 dwExStyle;

		/// <summary>
		/// Specifies the window status. 
		/// If this member is WS_ACTIVECAPTION, the window is active.
		/// Otherwise this member is zero.
		/// </summary>
		public UInt32 dwWindowStatus;

		/// <summary>
		/// Specifies the width of the window borders, in pixels.
		/// </summary>
		public UInt32 cxWindowBorders;

		/// <summary>
		/// Specifies the height of the window borders, in pixels.
		/// </summary>
		public UInt32 cyWindowBorders;

		/// <summary>
		/// These two 16-bit fields close the struct. Removing or widening them changes the size
		/// that cbSize must report.
		/// </summary>
		public UInt16 atomWindowType;

		public UInt16 wCreatorVersion;
	}
}
