using System;
using ValteMex.SEUM.Common.Element;

namespace ValteMex.SEUM.Common.Actions
{
    /// <summary>
    /// Text typed into a text input, written from InputPosition on (-1 means no position).
    /// </summary>
    public class ActionTextWrite : ElementActionBase
    {
        public ActionTextWrite()
            : this(null, string.Empty, -1)
        {
        }

        public ActionTextWrite(ElementIdentification element, string text, int inputPosition)
            : base(ActionType.TextWrite, element)
        {
            Text = text;
            InputPosition = inputPosition;
        }

        public string Text { get; set; }

        public int InputPosition { get; set; }

        public override string ToString()
        {
            return string.Format("{0} '{1}' at {2}", base.ToString(), IsPassword ? "********" : Text, InputPosition);
        }

        public override string Description
        {
            get
            {
                return String.Format("Type '{0}' into {1}", IsPassword ? "********" : Text, ElementIdentification.Description);
            }
        }

        private bool IsPassword
        {
            get { return ElementIdentification != null && ElementIdentification.ElementType == ElementType.PasswordField; }
        }

        public override void Accept(IActionVisitor visitor)
        {
            visitor.Visit(this);
        }
    }
}
