using System;

namespace ValteMex.SEUM.Common.Actions
{
    /// <summary>
    /// Verifies that the page contains (or does not contain) a text.
    /// </summary>
    public class ActionVerifyContent : ActionBase
    {
        public ActionVerifyContent()
            : this(string.Empty, true)
        {
        }

        public ActionVerifyContent(string textToVerify, bool shouldContain)
            : base(ActionType.VerifyContent)
        {
            TextToVerify = textToVerify;
            ShouldContain = shouldContain;
        }

        public string TextToVerify { get; set; }

        public bool ShouldContain { get; set; }

        public override string ToString()
        {
            return string.Format("{0} {1} '{2}'", base.ToString(), ShouldContain ? "contains" : "does not contain", TextToVerify);
        }

        public override string Description
        {
            get
            {
                return String.Format("Verify that page {0} '{1}'", ShouldContain ? "contains" : "does not contain", TextToVerify);
            }
        }

        public override void Accept(IActionVisitor visitor)
        {
            visitor.Visit(this);
        }
    }
}
