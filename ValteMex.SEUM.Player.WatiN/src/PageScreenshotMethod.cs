using System;

namespace ValteMex.SEUM.Player.WatiN
{
	/// <summary>
	/// Values are distinct bits, so options combine with bitwise OR.
	/// </summary>
	[Flags]
	public enum PageScreenshotMethod
	{
		None = 0,
		OnFailure = 1, // means taking screenshot when something goes wrong
		OnRecordingBegin = 2,
		OnRecordingFinish = 4,
		OnStepBegin = 8,
		OnStepFinish = 16,
		OnActionBegin = 32,
		OnActionFinish = 64,
	}
}
