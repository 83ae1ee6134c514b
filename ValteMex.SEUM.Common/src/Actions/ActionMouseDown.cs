/*
 * Mouse-down action on one page element: ActionType.MouseDown and the element are passed to
 * ElementActionBase, Description names the element through its own description, and Accept
 * dispatches to the visitor's Visit overload.
 */
using ValteMex.SEUM.Common.Element;
using System;

namespace ValteMex.SEUM.Common.Actions
{
    public class ActionMouseDown : ElementActionBase
    {
        public ActionMouseDown() : this(null)
        {
        }

        public ActionMouseDown(ElementIdentification element)
            : base(ActionType.MouseDown, element)
        {
        }
      

        public override string Description
        {
            get
            {
                return String.Format("Mouse down on {0}", ElementIdentification.Description);
            }
        }

        public override void Accept(IActionVisitor visitor)
        {
            visitor.Visit(this);
        }
    }
}
