/*
 * Undo record for editing a content-verification action: it holds the old and new text and contain
 * flag, and Undo or Redo writes one of those pairs back onto the action.
 */
using ValteMex.SEUM.Common.Actions;
using System;

namespace ValteMex.SEUM.Common.History
{
    class VerifyContentTransaction : TransactionBase
    {
        public ActionVerifyContent Action { get; private set; }

        public string OldTextToVerify { get; set; }

        public bool OldShouldContain { get; set; }

        public string NewTextToVerify { get; set; }

        public bool NewShouldContain { get; set; }

        /// <summary>
        /// Only the action is set here; the caller must fill the Old and New properties before Undo
        /// or Redo, or those calls write null and false.
        /// </summary>
        public VerifyContentTransaction(ActionVerifyContent action)
        {
            if (action == null)
            {
                throw new ArgumentNullException("action");
            }

            Action = action;
        }

        public override void Undo()
        {
            Action.TextToVerify = OldTextToVerify;
            Action.ShouldContain = OldShouldContain;
        }

        public override void Redo()
        {
            Action.TextToVerify = NewTextToVerify;
            Action.ShouldContain = NewShouldContain;
        }
    }
}
