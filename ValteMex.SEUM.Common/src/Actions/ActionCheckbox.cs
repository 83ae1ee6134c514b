using System;
using ValteMex.SEUM.Common.Element;

namespace ValteMex.SEUM.Common.Actions
{
    /// <summary>
    /// Checks or unchecks a check box or a radio button.
    /// </summary>
    public class ActionCheckbox : ElementActionBase
    {
        public ActionCheckbox()
            : this(null, false)
        {
        }

        public ActionCheckbox(ElementIdentification element, bool isChecked)
            : base(ActionType.Checkbox, element)
        {
            IsChecked = isChecked;
        }

        public bool IsChecked { get; set; }

        public override string ToString()
        {
            return string.Format("{0} {1}", base.ToString(), IsChecked);
        }

        public override string Description
        {
            get
            {
                return String.Format("{0} {1}", IsChecked ? "Check" : "Uncheck", ElementIdentification.Description);
            }
        }

        public override void Accept(IActionVisitor visitor)
        {
            visitor.Visit(this);
        }
    }
}
