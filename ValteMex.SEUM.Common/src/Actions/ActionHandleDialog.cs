/*
 * Recorded response to a browser popup: Result holds the value to answer it with, and
 * IsOnBeforeUnloadDialog marks dialogs raised by a page's beforeunload handler.
 */
namespace ValteMex.SEUM.Common.Actions
{
    public class ActionHandleDialog : ActionBase
    {
        /// <summary>
        /// Defaults to result 0 and a dialog that is not a beforeunload one.
        /// </summary>
        public ActionHandleDialog() : this(0, false)
        {
        }

        public ActionHandleDialog(int result, bool isOnBeforeUnloadDialog) : base(ActionType.HandleDialog)
        {
            Result = result;
            IsOnBeforeUnloadDialog = isOnBeforeUnloadDialog;
        }

        public int Result { get; set; }

        /// <summary>
        /// Recording
        /// True if it's on 'beforeunload' dialog.
        /// </summary>
        public bool IsOnBeforeUnloadDialog { get; set; }

        public override string ToString()
        {
            // Gives, for example, "<base text> with result 1"; the beforeunload flag is not part
            // of the text.
            return string.Format("{0} with result {1}", base.ToString(), Result);
        }

        public override string Description
        {
            get
            {
                return "Handle popup dialog";
            }
        }

        public override void Accept(IActionVisitor visitor)
        {
            visitor.Visit(this);
        }
    }
}
