/*
 * Represents a recorded action that closes the browser window. The constructor tags it with
 * ActionType.CloseWindow through the base class, Description returns fixed display text, and
 * Accept passes the action to the visitor.
 */
using System;

namespace ValteMex.SEUM.Common.Actions
{
    public class ActionCloseWindow : ActionBase
    {
        #region Inner classes and delegates
        #endregion
        #region Static members
        #endregion
        #region Constants
        #endregion
        #region Instance members
        #endregion
        #region Protected members
        #endregion
        #region Private nonstatic members
        #endregion
        #region Constructors
        public ActionCloseWindow() : base(ActionType.CloseWindow)
        {
        }
        #endregion
        #region Public properties
        public override string Description
        {
            get { return "Close browser window"; }
        }
        #endregion
        #region Functions
        #endregion
        #region IDisposable implementation
        #endregion
        #region ICloneable implementation
        #endregion
        #region Static functions
        #endregion
        #region Protected functions
        #endregion
        #region Private static methods and operators
        #endregion
        #region Inner classes
        #endregion
        /// <summary>
        /// Because this is typed as ActionCloseWindow, overload resolution selects the visitor's
        /// Visit overload for this action type.
        /// </summary>
        public override void Accept(IActionVisitor visitor)
        {
            visitor.Visit(this);
        }
    }
}
