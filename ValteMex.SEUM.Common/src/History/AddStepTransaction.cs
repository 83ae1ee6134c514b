/*
 * Records the insertion of a step into a recording so that it can be undone and redone: Undo
 * removes that step instance, and Redo adds it back at the stored position.
 */
using ValteMex.SEUM.Common.Models;
using System;

namespace ValteMex.SEUM.Common.History
{
    internal class AddStepTransaction : TransactionBase
    {
        public RecordingStep Step { get; private set; }

        public int Position { get; private set; }

        public Recording Recording { get; private set; }

        /// <summary>
        /// The step and the recording must not be null; the position is stored without any check
        /// and is used only by Redo.
        /// </summary>
        public AddStepTransaction(RecordingStep step, Recording recording, int position)
        {
            if (step == null)
                throw new ArgumentNullException("step");

            if (recording == null)
                throw new ArgumentNullException("recording");

            Step = step;
            Recording = recording;
            Position = position;
        }

        /// <summary>
        /// On save, calls MarkNew on the step.
        /// </summary>
        public override void NotifySave()
        {
            Step.MarkNew();
        }

        public override void Undo()
        {
            Recording.RemoveStep(Step);
        }

        public override void Redo()
        {
            Recording.AddStep(Step, Position);
        }
    }
}
