/*
 * Undo record for removing an action from a recording step: it keeps the action, the step and the
 * index the action held, so Undo reinserts it there and Redo removes it again.
 */
using System;
using ValteMex.SEUM.Common.Actions;
using ValteMex.SEUM.Common.Models;

namespace ValteMex.SEUM.Common.History
{
    internal class DeleteActionTransaction : TransactionBase
    {
        public ActionBase Action { get; private set; }

        public int Position { get; private set; }

        public RecordingStep Step { get; private set; }

        /// <summary>
        /// Action and step are required; position is stored unchecked and must still be valid in
        /// the step when Undo runs.
        /// </summary>
        public DeleteActionTransaction(ActionBase action, RecordingStep step, int position)
        {
            if (action == null)
            {
                throw new ArgumentNullException("action");
            }

            if (step == null)
            {
                throw new ArgumentNullException("step");
            }

            Action = action;
            Step = step;
            Position = position;
        }

        public override void Undo()
        {
            Step.AddAction(Action, Position);
        }

        public override void Redo()
        {
            Step.RemoveAction(Action);
        }
    }
}
