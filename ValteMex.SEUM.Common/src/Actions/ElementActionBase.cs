using ValteMex.SEUM.Common.Element;

namespace ValteMex.SEUM.Common.Actions
{
    /// <summary>
    /// Base class for the actions that are performed on an element of the page.
    /// </summary>
    public abstract class ElementActionBase : ActionBase
    {
        protected ElementActionBase(ActionType type, ElementIdentification element)
            : base(type)
        {
            ElementIdentification = element;
        }

        /// <summary>
        /// Gets or sets the identification of the element the action is performed on.
        /// </summary>
        public ElementIdentification ElementIdentification { get; set; }
    }
}
