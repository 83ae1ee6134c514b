using System;
using ValteMex.SEUM.Common.Models;
using ValteMex.Logging;

namespace ValteMex.SEUM.Common.Actions
{
	/// <summary>
	/// Base class for the action playing logic objects. This class is used also for the actions that can be recorded.
	/// It is abstract and must be extended by some concrete action.
	/// </summary>
	public abstract class ActionBase : IDisposable, ICloneable
	{
		private bool _disposed;

		public abstract string Description { get; }

		public abstract void Accept(IActionVisitor visitor);

		#region Constructors

		/// <summary>
		/// Each instance gets its own logger object; MemberwiseClone shares it with the copy.
		/// </summary>
		protected ValteMex.Logging.Log _log = new ValteMex.Logging.Log();
		protected ActionBase(ActionType type)
		{
			ActionType = type;
			// Every new action gets a fresh Guid; deserialised actions may overwrite it through
			// the setter.
			Guid = Guid.NewGuid();
		}

		#endregion

		#region Properties

		/// <summary>
		/// Gets or sets the unique ID (not the step ID).<br/>
		/// </summary>
		/// <value>The unique ID.</value>
		public Guid Guid { get; set; }

		/// <summary>
		/// Gets or sets the recording step.<br/>
		/// </summary>
		/// <value>The step.</value>
		public RecordingStep Step { get; set; }

		/// <summary>
		/// Gets or sets the first next actions to be played after this action (in 99 percent of cases there will
		/// be only one next action). However there are cases (waiting for redirection) that will require the next
		/// action to be evaluated in a JS script.<br/>
		/// </summary>
		/// <value>The next action.</value>
		public ActionBase NextAction { get; set; }

		/// <summary>
		/// Gets or sets a value indicating whether the next action(s) have to be looked forward in the client<br/>
		/// script. This is true for actions that trigger some score content refresh that may redraw the targeted<br/>
		/// element and produce a non-existing element after playback.<br/>
		/// </summary>
		/// <value>Look forward execution flag.</value>
		public bool IsLookForwardExecution { get; set; }

		/// <summary>
		/// Gets the type of the action.
		/// </summary>
		/// <value>The type of the action.</value>
		public ActionType ActionType { get; protected set; }

		#endregion

		public bool IgnoreFailure { get; set; }

		public override string ToString()
		{
			return string.Format("Action {0} {1}", ActionType , Guid);
		}

		/// <summary>
		/// Factory that maps each ActionType to an empty concrete action; a new ActionType must be
		/// added here, or it throws ArgumentOutOfRangeException.
		/// </summary>
		public static ActionBase GetActionFromType(ActionType type)
		{
			switch (type)
			{
				case ActionType.Navigate:
					{
						return new ActionNavigate();
					}
				case ActionType.Click:
					{
						return new ActionClick();
					}
				case ActionType.DoubleClick:
					{
						return new ActionDoubleClick();
					}
				case ActionType.MouseUp:
					{
						return new ActionMouseUp();
					}
				case ActionType.MouseDown:
					{
						return new ActionMouseDown();
					}
				case ActionType.MouseOver:
					{
						return new ActionMouseOver();
					}
				case ActionType.TextWrite:
					{
						return new ActionTextWrite();
					}
				case ActionType.TextDelete:
					{
						return new ActionTextDelete();
					}
				case ActionType.SelectList:
					{
						return new ActionSelectList();
					}
				case ActionType.KeyPress:
					{
						return new ActionKeyPress();
					}
				case ActionType.Checkbox:
					{
						return new ActionCheckbox();
					}
				case ActionType.Dummy:
					{
						return new ActionDummy();
					}
				case ActionType.VerifyContent:
					{
						return new ActionVerifyContent();
					}
				case ActionType.Authenticate:
					{
						return new ActionAuthenticate();
					}
				case ActionType.FileDownload:
					{
						return new ActionFileDownload();
					}
				case ActionType.CloseWindow:
					{
						return new ActionCloseWindow();
					}
				case ActionType.HandleDialog:
					{
						return new ActionHandleDialog();
					}
                case ActionType.FileUpload:
                    {
                        return new ActionFileUpload();
                    }
				default:
					{
						throw new ArgumentOutOfRangeException("type", type, "Unknown action type when using GetActionFromType()");
					}
			}
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Marked as disposed even on the finalizer path, so a later Dispose call does not run
		/// DoDisposeInternal.
		/// </summary>
		protected void Dispose(bool disposing)
		{
			// Don't dispose twice.
			if (!_disposed)
			{
				// If we're explicitly disposing, dispose managed objects.
				if (disposing)
				{
					DoDisposeInternal();
				}
			}

			_disposed = true;
		}

		/// <summary>
		/// Override to release managed resources; it is called only from an explicit Dispose, never
		/// from the finalizer.
		/// </summary>
		protected virtual void DoDisposeInternal()
		{
		}

		~ActionBase()
		{
			Dispose(false);
		}

		/// <summary>
		/// Shallow copy: the clone keeps the same Guid, Step and NextAction references as the
		/// original.
		/// </summary>
		public object Clone()
		{
			return this.MemberwiseClone();
		}
	}
}
