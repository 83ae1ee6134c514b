using System;
using ValteMex.SEUM.Common.Element;

namespace ValteMex.SEUM.Common.Actions
{
    public class ActionMouseUp : ElementActionBase
    {
        public ActionMouseUp() : this(null)
        {
        }

        public ActionMouseUp(ElementIdentification element)
            : base(ActionType.MouseUp, element)
        {
        }

        public override string Description
        {
            get
            {
                return String.Format("Mouse up on {0}", ElementIdentification.Description);
            }
        }

        public override void Accept(IActionVisitor visitor)
        {
            visitor.Visit(this);
        }
    }
}
