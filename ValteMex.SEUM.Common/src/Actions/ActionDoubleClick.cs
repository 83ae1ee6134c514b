/*
 * Double-click action on one page element, built like the other element actions:
 * ActionType.DoubleClick and the element go to ElementActionBase, Description prefixes the
 * element's description, and Accept dispatches to the visitor's matching Visit overload.
 */
using ValteMex.SEUM.Common.Element;
using System;

namespace ValteMex.SEUM.Common.Actions
{
    public class ActionDoubleClick : ElementActionBase
    {
        public ActionDoubleClick() : this(null)
        {
        }

        public ActionDoubleClick(ElementIdentification element)
            : base(ActionType.DoubleClick, element)
        {
        }      

        public override string Description
        {
            get
            {
                return String.Format("Double click on {0}", ElementIdentification.Description);
            }
        }

        public override void Accept(IActionVisitor visitor)
        {
            visitor.Visit(this);
        }
    }
}
