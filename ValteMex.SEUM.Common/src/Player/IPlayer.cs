using System;
using System.ComponentModel;
using ValteMex.SEUM.Common.Actions;
using ValteMex.SEUM.Common.Models;

namespace ValteMex.SEUM.Common.Player
{
	/// <summary>
	/// Call Init before playback. Events can be marshaled through eventsTarget so that handlers run
	/// on its thread.
	/// </summary>
	public interface IPlayer : IDisposable
	{
		void Init(IBrowser recorderBrowser, ISynchronizeInvoke eventsTarget);

		/// <summary>
		/// Hands the player the browser created for a new window. CloseNewWindowBrowser releases it
		/// again.
		/// </summary>
		void SetNewWindowBrowser(IBrowser browser);

		void CloseNewWindowBrowser(bool isFileDownloadBrowser);

		/// <summary>
		/// Starting the recording playback.
		/// </summary>
		/// <param name="recording">The recording to be played back.</param>
		void Run(Recording recording);

		/// <summary>
		/// Starting the recording playback.
		/// </summary>
		/// <param name="recording">The recording to be played back.</param>
		/// <param name="stopAfterEachAction">Defines the player should be stopped after each action.</param>
		void Run(Recording recording, bool stopAfterEachAction);

		/// <summary>
		/// Pausing the playback of the recording. Not stopping it though.
		/// </summary>
		void Pause();

		/// <summary>
		/// Continues the recording playback.
		/// </summary>
		void Continue();


		/// <summary>
		/// Continues the recording playback.
		/// </summary>
		/// <param name="stopAfterEachAction">Defines the player should be stopped after each action.</param>
		void Continue(bool stopAfterEachAction);

		/// <summary>
		/// Stops the recording playback.
		/// </summary>
		void Stop();

		/// <summary>
		/// Is the playback running.
		/// </summary>
		bool IsRunning { get; }

		/// <summary>
		/// Fire events after an action fails. When set to false, no
		/// ActionCompleted or StepCompleted are fired after an
		/// action fails and the playback is stopped without cleanups
		/// made. The RunCompleted is still fired, though. When set to
		/// true, all events are fired after each action (even the failed
		/// ones) and then the playback procedure stops, calling all
		/// cleanups. But that means that a RunCompleted won't be called
		/// in that case.
		/// </summary>
		bool FireEventsForFailedActions { get; set; }
		/// <summary>
		/// Controls whether a wrong-location condition during playback is thrown as an exception.
		/// </summary>
		bool ThrowWrongLocationExceptions { get; set; }

		/// <summary>
		/// Per FireEventsForFailedActions, RunCompleted is not guaranteed after a failed action, so
		/// do not rely on it alone to detect the end of a run.
		/// </summary>
		event EventHandler<EventArgs<RunResult>> RunCompleted;
		event EventHandler<EventArgs<RecordingStep>> StepExecutionStarting;
		event EventHandler<EventArgs<StepResult>> StepCompleted;
		event EventHandler<EventArgs<ActionBase>> ActionExecutionStarting;
		event EventHandler<EventArgs<ActionResult>> ActionCompleted;
		event EventHandler<EventArgs> Errored;
		event EventHandler<EventArgs<bool>> NewWindowClosed;
		event EventHandler<EventArgs> BeginPlayback;
		event EventHandler<EventArgs> EndPlayback;
	}
}
