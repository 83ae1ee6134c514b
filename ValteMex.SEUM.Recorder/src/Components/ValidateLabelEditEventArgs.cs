using System.ComponentModel;

namespace ValteMex.SEUM.Recorder.Components
{
    /// <summary>
    /// Used to validate an edited label name
    /// </summary>
    public class ValidateLabelEditEventArgs: CancelEventArgs
    {
        /// <summary>
        /// Gets or sets the edited label.
        /// </summary>
        /// <value>The edited label.</value>
        public string Label { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="ValidateLabelEditEventArgs"/> class.
        /// </summary>
        /// <param name="label">The label being edited.</param>
        public ValidateLabelEditEventArgs(string label)
        {
            Label = label;
            // Starts accepted; a handler rejects the edited label by setting Cancel to true.
            Cancel = false;
        }
    }
}
