using System;
using ValteMex.SEUM.Common.Element;

namespace ValteMex.SEUM.Common.Actions
{
    /// <summary>
    /// Text deleted from a text input, starting at DeletePosition.
    /// </summary>
    public class ActionTextDelete : ElementActionBase
    {
        public ActionTextDelete()
            : this(null, string.Empty, 0)
        {
        }

        public ActionTextDelete(ElementIdentification element, string text, int deletePosition)
            : base(ActionType.TextDelete, element)
        {
            Text = text;
            DeletePosition = deletePosition;
        }

        public string Text { get; set; }

        public int DeletePosition { get; set; }

        public override string ToString()
        {
            return string.Format("{0} {1} characters at {2}", base.ToString(), Text.Length, DeletePosition);
        }

        public override string Description
        {
            get
            {
                return String.Format("Delete {0} characters from {1}", Text.Length, ElementIdentification.Description);
            }
        }

        public override void Accept(IActionVisitor visitor)
        {
            visitor.Visit(this);
        }
    }
}
