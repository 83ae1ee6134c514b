/*
 * Undoable edits to a recording, each keeping references to the objects it changes plus the data
 * needed to apply or reverse the edit. Constructing a transaction does not perform the edit; Undo
 * and Redo apply the stored before and after states and may be called alternately. NotifySave does
 * nothing by default and is a hook for transactions that must react when the recording is saved.
 */
using ValteMex.SEUM.Common.Actions;
using ValteMex.SEUM.Common.Models;

namespace ValteMex.SEUM.Common.History
{
	internal abstract class TransactionBase : ITransaction
	{
		public abstract void Undo();

		public abstract void Redo();

		public virtual void NotifySave()
		{

		}
	}

	internal class RenameStepTransaction : TransactionBase
	{
		public RecordingStep Step { get; private set; }
		/// <summary>
		/// OldName and NewName are set by the caller after construction; until then Undo and Redo
		/// write null into the step name.
		/// </summary>
		public string OldName { get; set; }
		public string NewName { get; set; }

		public RenameStepTransaction(RecordingStep step)
		{
			if (step == null)
			{
				throw new System.ArgumentNullException("step");
			}
			
			Step = step;
		}

		public override void Undo()
		{
			Step.Name = OldName;
		}

		public override void Redo()
		{
			Step.Name = NewName;
		}
	}

	internal class EditTextTransaction : TransactionBase
	{
		public ActionTextWrite Action { get; private set; }
		public string OldText { get; set; }
		public string NewText { get; set; }

		public EditTextTransaction(ActionTextWrite action)
		{
			if (action == null)
			{
				throw new System.ArgumentNullException("action");
			}

			Action = action;
		}

		public override void Undo()
		{
			Action.Text = OldText;
		}

		public override void Redo()
		{
			Action.Text = NewText;
		}
	}

	internal class DeleteStepTransaction : TransactionBase
	{
		public RecordingStep Step { get; private set; }
		public int Position { get; private set; }
		public Recording Recording { get; private set; }

		public DeleteStepTransaction(RecordingStep step, Recording recording, int position)
		{
			if (step == null)
			{
				throw new System.ArgumentNullException("step");
			}

			if (recording == null)
			{
				throw new System.ArgumentNullException("recording");
			}

			Step = step;
			Recording = recording;
			Position = position;
		}

		/// <summary>
		/// After a save, the deleted step is flagged as new so that an Undo reinserting it treats
		/// it as a step to be added again.
		/// </summary>
		public override void NotifySave()
		{
			Step.MarkNew();
		}

		public override void Undo()
		{
			// Reinserts at the position captured at deletion time, so earlier steps must be
			// restored first for positions to line up.
			Recording.AddStep(Step, Position);
		}

		public override void Redo()
		{
			Recording.RemoveStep(Step);
		}
	}

	internal class AddActionTransaction : TransactionBase
	{
		public ActionBase Action { get; private set; }
		public int Position { get; private set; }
		public RecordingStep Step { get; private set; }

		/// <summary>
		/// Position is only used by Redo; Undo removes the action by reference wherever it sits.
		/// </summary>
		public AddActionTransaction(ActionBase action, RecordingStep step, int position)
		{
			if (action == null)
			{
				throw new System.ArgumentNullException("action");
			}

			if (step == null)
			{
				throw new System.ArgumentNullException("step");
			}
			
			Action = action;
			Step = step;
			Position = position;
		}

		public override void Undo()
		{
			Step.RemoveAction(Action);
		}

		public override void Redo()
		{
			Step.AddAction(Action, Position);
		}
	}
}
