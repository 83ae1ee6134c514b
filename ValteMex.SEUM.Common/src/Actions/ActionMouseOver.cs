/*
 * Models a mouse-over action: it passes MouseOver and the element identification to the base,
 * describes itself from the element's description, and hands itself to the visitor's Visit.
 */
using ValteMex.SEUM.Common.Element;

namespace ValteMex.SEUM.Common.Actions
{
    public class ActionMouseOver: ElementActionBase
    {
        public ActionMouseOver() : this(null) {}
        public ActionMouseOver(ElementIdentification element) : base(ActionType.MouseOver, element) {}

        public override string Description => $"Mouse over {ElementIdentification.Description}";

        public override void Accept(IActionVisitor visitor)
        {
            visitor.Visit(this);
        }
    }
}
