/*
 * Describes a select-list action on an identified element, holding one or more chosen option
 * values and whether they match by option name. The values live in one list that Value, Values,
 * SetValues and the text builders all read, and Accept hands the action to the visitor's Visit
 * overload.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ValteMex.SEUM.Common.Actions
{
    public class ActionSelectList : ElementActionBase
    {
        /// <summary>
        /// Starts with no element, no values and single-select mode.
        /// </summary>
        public ActionSelectList()
            : this(null, Enumerable.Empty<string>(), false)
        {
        }

        public ActionSelectList(Element.ElementIdentification element, string value, bool selectByName)
            : this(element, new string[] { value }, selectByName)
        { }

        private List<String> selectedValues = new List<string>();

        public ActionSelectList(Element.ElementIdentification element, IEnumerable<string> values, bool selectByName)
            : base(ActionType.SelectList, element)
        {
            selectedValues.AddRange(values);
            SelectByName = selectByName;
            // IsMultiSelect is fixed from the constructor's values only; SetValues and the Value
            // setter leave it unchanged.
            IsMultiSelect = values.Count() > 1;
        }

        public string Value
        {
            get { return selectedValues.FirstOrDefault(); }
            // Replaces the first value in place, or adds it when the list is empty, so any further
            // values stay.
            set
            {
                if (selectedValues.Count == 0)
                    selectedValues.Add(value);
                else
                    selectedValues[0] = value;
            }
        }

        public IEnumerable<string> Values
        {
            get { return selectedValues; }
        }

        public bool SelectByName { get; set; }

        public bool IsMultiSelect { get; set; }

        public void SetValues(IEnumerable<string> values)
        {
            selectedValues.Clear();
            selectedValues.AddRange(values);
        }

        public override string ToString()
        {
            return string.Format("{0}: '{1}'{2}", base.ToString(), string.Join(", ", selectedValues.ToArray()), SelectByName ? " selected by name" : "");
        }

        #region IActionVisitable Members

        public override string Description
        {
            get
            {
                // For values "a" and "b" selected by name this gives Select values 'a, b' by name
                // in, followed by the element's description.
                return string.Format("Select value{0} '{1}'{2} in {3}", IsMultiSelect ? "s" : "", string.Join(", ", selectedValues.ToArray()), SelectByName ? " by name" : "", this.ElementIdentification.Description);
            }
        }

        public override void Accept(IActionVisitor visitor)
        {
            visitor.Visit(this);
        }

        #endregion
    }
}
