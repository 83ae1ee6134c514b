namespace ValteMex.SEUM.Common.Actions
{
    public class ActionNavigate : ActionBase
    {
        /// <summary>
        /// Empty strings rather than null, so ToString and Description never format a null Url.
        /// </summary>
        public ActionNavigate() : this(string.Empty, string.Empty)
        {
        }

        /// <summary>
        /// Defaults to explicit navigation; pass false for navigation caused by a click.
        /// </summary>
        public ActionNavigate(string pageTitle, string url) : this(pageTitle, url, true)
        {
        }

        public ActionNavigate(string pageTitle, string url, bool isExplicitNavigation) : base(ActionType.Navigate)
        {
            Url = url;
            PageTitle = pageTitle;
            IsExplicitNavigation = isExplicitNavigation;
        }
        
        public string PageTitle { get; set; }

        public string Url { get; set; }

        /// <summary>
        /// Recording
        /// True if it's an explicit navigation, when the user typed in a new url
        /// False if it's an implicit navigation as a result of clicking a link
        /// </summary>
        public bool IsExplicitNavigation { get; set; }

        /// <summary>
        /// Playback
        /// </summary>
        public bool IsFromDocumentCompleteEvent { get; set; }

        public override string ToString()
        {
            return string.Format("{0} {1} {2}", base.ToString(), Url, (IsExplicitNavigation ? "explicit" : "implicit"));
        }

        public override string Description
        {
            get
            {
                return string.Format("Navigate to {0}", Url);
            }
        }

        public override void Accept(IActionVisitor visitor)
        {
            visitor.Visit(this);
        }
    }
}
