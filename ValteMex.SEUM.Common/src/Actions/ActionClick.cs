/*
 * Click action on one recorded page element: the constructors pass ActionType.Click and the
 * element to ElementActionBase, Description wraps the element's own description, and Accept hands
 * the object to the visitor.
 */
using System;
using ValteMex.SEUM.Common.Element;

namespace ValteMex.SEUM.Common.Actions
{
    public class ActionClick : ElementActionBase
    {
        public ActionClick() : this(null)
        {
        }

        public ActionClick(ElementIdentification element)
            : base(ActionType.Click, element)
        {
        }

        public override string Description
        {
            get
            {
                return String.Format("Click on {0}", ElementIdentification.Description);
            }
        }

        public override void Accept(IActionVisitor visitor)
        {
            visitor.Visit(this);
        }
    }
}
