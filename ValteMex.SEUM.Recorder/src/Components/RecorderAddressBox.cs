using System;
using System.Drawing;
using System.Windows.Forms;

namespace ValteMex.SEUM.Recorder.Components
{
    public partial class RecorderAddressBox : UserControl
    {
        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="RecorderAddressBox"/> class.
        /// </summary>
        public RecorderAddressBox()
        {
            //
            // Required for Windows Form Designer support.
            //
            InitializeComponent();
            // Snapshot of the designer colors and font. RefreshText and leaving read-only mode
            // restore these values.
            _originalBackColor = BackColor;
            textBox.BackColor = BackColor;
            // The alternative font and color equal the normal ones until they are set.
            _originalFont = _alternativeFont = textBox.Font;
            _originalForeColor = _alternativeForeColor = textBox.ForeColor;

            textBox.TextChanged += textBox_TextChanged;
            textBox.ReadOnlyChanged += textBox_ReadOnlyChanged;
        }
        #endregion

        #region Methods

        /// <summary>
        /// Selects all text in the textbox
        /// </summary>
        public void SelectAll()
        {
            textBox.SelectAll();
        }

        /// <summary>
        /// Refreshes the text in the textbox based on settings
        /// </summary>
        private void RefreshText()
        {
            if (_showAlternativeText)
            {
                textBox.ForeColor = _alternativeForeColor;
                textBox.Font = _alternativeFont;
                textBox.Text = _alternativeText;
            }
            else
            {
                textBox.ForeColor = _originalForeColor;
                textBox.Font = _originalFont;
                textBox.Text = _originalText;
            }
        }

        #endregion

        #region Event Handlers

        private void textBox_TextChanged(Object sender, EventArgs e)
        {
            // Keeps Text in step with what the user types; the alternative text shown is not kept.
            if (!_showAlternativeText)
            {
                _originalText = textBox.Text;
            }
        }

        private void textBox_ReadOnlyChanged(Object sender, EventArgs e)
        {
            // Read-only paints the text box, panel and control background in InactiveCaptionText.
            // Clearing it restores the constructor's snapshot.
            if (textBox.ReadOnly)
            {
                textBox.BackColor = SystemColors.InactiveCaptionText;
                panel.BackColor = SystemColors.InactiveCaptionText;
                BackColor = SystemColors.InactiveCaptionText;
            }
            else
            {
                textBox.BackColor = _originalBackColor;
                panel.BackColor = _originalBackColor;
                BackColor = _originalBackColor;
            }
        }

        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            // Children are redrawn explicitly after a resize so they paint at the new size.
            panel.Refresh();
            textBox.Refresh();
        }
        #endregion
    }
}
