using ValteMex.SEUM.Common.Models;

namespace ValteMex.SEUM.Common.History
{
    /// <summary>
    /// OldName and NewName are set after construction; Undo and Redo copy them back onto the
    /// recording.
    /// </summary>
    internal class RenameRecordingTransaction : TransactionBase
    {
        public Recording Recording { get; private set; }
        public string OldName { get; set; }
        public string NewName { get; set; }

        public RenameRecordingTransaction(Recording recording)
        {
            if (recording == null)
            {
                throw new System.ArgumentNullException("recording");
            }

            Recording = recording;
        }

        public override void Undo()
        {
            Recording.Name = OldName;
        }

        public override void Redo()
        {
            Recording.Name = NewName;
        }
    }
}
