using ValteMex.SEUM.Common.Element;

namespace ValteMex.SEUM.Common.Actions
{
    /// <summary>
    /// Presses a key on the element.
    /// </summary>
    public class ActionKeyPress : ElementActionBase
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ActionKeyPress" />
        /// class.
        /// </summary>
        public ActionKeyPress()
            : this(null, string.Empty)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ActionKeyPress" />
        /// class.
        /// </summary>
        /// <param name="element">The element.</param>
        /// <param name="keyValue">The key value.</param>
        public ActionKeyPress(ElementIdentification element, string keyValue)
            : base(ActionType.KeyPress, element)
        {
            // The parameterless constructor passes an empty string rather than null, so
            // Description and ToString never print a null key.
            KeyValue = keyValue;
        }

        /// <summary>
        /// Gets or sets the key value.
        /// </summary>
        /// <value>The key value.</value>
        public string KeyValue { get; set; }

        #region Overrides of ActionBase

        /// <summary>
        /// Returns a <see cref="System.String"/> that represents this instance.
        /// </summary>
        /// <returns>
        /// A <see cref="System.String"/> that represents this instance.
        /// </returns>
        public override string ToString()
        {
            // The key value is appended to the base text so that log output identifies which key
            // was pressed.
            return string.Format("{0} {1}", base.ToString(), KeyValue);
        }

        /// <summary>
        /// Gets the action description.
        /// </summary>
        public override string Description
        {
            get
            {
                // Produces human-readable text such as "Press Enter key" for a KeyValue of
                // "Enter"; an empty value gives "Press  key".
                return string.Format("Press {0} key", KeyValue);
            }
        }

        /// <summary>
        /// Invokes automation process that executes specific action
        /// </summary>
        /// <param name="visitor"></param>
        public override void Accept(IActionVisitor visitor)
        {
            // Double dispatch: the visitor overload for ActionKeyPress performs the actual key
            // press on the element.
            visitor.Visit(this);
        }

        #endregion
    }
}
