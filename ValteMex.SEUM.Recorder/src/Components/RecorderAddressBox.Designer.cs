namespace ValteMex.SEUM.Recorder.Components
{
    partial class RecorderAddressBox
    {
        /// <summary> 
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.panel = new ExtendedPanel();
            this.textBox = new System.Windows.Forms.TextBox();
            this.panel.SuspendLayout();
            this.SuspendLayout();
            // 
            // panel
            // 
            this.panel.BackColor = System.Drawing.Color.White;
            this.panel.BorderColor = System.Drawing.Color.FromArgb(((int)(((byte)(93)))), ((int)(((byte)(93)))), ((int)(((byte)(93)))));
            this.panel.BorderSize = 1;
            this.panel.Controls.Add(this.textBox);
            this.panel.Dock = System.Windows.Forms.DockStyle.Fill;
            this.panel.Location = new System.Drawing.Point(0, 0);
            this.panel.Name = "panel";
            this.panel.Size = new System.Drawing.Size(384, 26);
            this.panel.TabIndex = 0;
            // 
            // textBox
            // 
            this.textBox.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right)));
            this.textBox.AutoCompleteMode = System.Windows.Forms.AutoCompleteMode.Suggest;
            this.textBox.AutoCompleteSource = System.Windows.Forms.AutoCompleteSource.AllUrl;
            this.textBox.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.textBox.Location = new System.Drawing.Point(10, 7);
            this.textBox.Margin = new System.Windows.Forms.Padding(0);
            this.textBox.Name = "textBox";
            this.textBox.Size = new System.Drawing.Size(369, 13);
            this.textBox.TabIndex = 0;
            // 
            // RecorderAddressBox
            // 
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
            this.BackColor = System.Drawing.Color.White;
            this.Controls.Add(this.panel);
            this.Margin = new System.Windows.Forms.Padding(0);
            this.Name = "RecorderAddressBox";
            this.Size = new System.Drawing.Size(384, 26);
            this.panel.ResumeLayout(false);
            this.panel.PerformLayout();
            this.ResumeLayout(false);

        }

        #endregion

        /// <summary>
        /// Gets the TextBox instance of the user control
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Usage", "CA1721:PropertyNamesShouldNotMatchGetMethods"), System.ComponentModel.Localizable(true),
         System.ComponentModel.Category("Internal controls"), System.ComponentModel.DefaultValue(""), System.ComponentModel.Description("TextBox")]
        public System.Windows.Forms.TextBox TextBox
        {
            get { return textBox; }
        }

        /// <summary>
        /// Gets the Panel instance of the user control
        /// </summary>
        [System.ComponentModel.DefaultValue(""), System.ComponentModel.Description("Panel"), System.ComponentModel.Localizable(true), System.ComponentModel.Category("Internal controls")]
        public System.Windows.Forms.Panel Panel
        {
            get { return this.panel; }
        }

        #region Other non-standard properties

        /// <summary>
        /// Gets or sets whether to show the alternative text
        /// </summary>
        [System.ComponentModel.Description("Show alternative text"), System.ComponentModel.DefaultValue(""), System.ComponentModel.Localizable(true), System.ComponentModel.Category("SEUM Appearance")]
        public bool ShowAlternativeText
        {
            get
            {
                return _showAlternativeText;
            }
            set
            {
                _showAlternativeText = value;
                RefreshText();
            }
        }

        /// <summary>
        /// Gets or sets the alternative text
        /// </summary>
        [System.ComponentModel.Description("Alternative text"), System.ComponentModel.Category("SEUM Appearance"), System.ComponentModel.DefaultValue(""), System.ComponentModel.Localizable(true)]
        public string AlternativeText
        {
            get
            {
                return _alternativeText;
            }
            set
            {
                _alternativeText = value;

                if (_showAlternativeText)
                {
                    RefreshText();
                }
            }
        }

        /// <summary>
        /// Gets or sets the font of the alternative text
        /// </summary>
        [System.ComponentModel.Description("Alternative text font"), System.ComponentModel.Category("SEUM Appearance"), System.ComponentModel.DefaultValue(""), System.ComponentModel.Localizable(true)]
        public System.Drawing.Font AlternativeFont
        {
            get { return _alternativeFont; }
            set
            {
                _alternativeFont = value;
                if (_showAlternativeText)
                {
                    RefreshText();
                }
            }
        }

        /// <summary>
        /// Gets or sets the fore color of the alternative text
        /// </summary>
        [System.ComponentModel.Description("Alternative fore color"), System.ComponentModel.Localizable(true), System.ComponentModel.Category("SEUM Appearance"), System.ComponentModel.DefaultValue("")]
        public System.Drawing.Color AlternativeForeColor
        {
            get { return _alternativeForeColor; }
            set
            {
                _alternativeForeColor = value;
                if (_showAlternativeText)
                {
                    RefreshText();
                }
            }
        }

        /// <summary>
        /// Gets or sets a value indicating if the textbox is read only
        /// </summary>
        public bool ReadOnly
        {
            get
            {
                return textBox.ReadOnly;
            }
            set
            {
                textBox.ReadOnly = value;
            }
        }

        /// <summary>
        /// Gets the selection length of the containing textbox
        /// </summary>
        public int SelectionLength
        {
            get
            {
                return textBox.SelectionLength;
            }
        }

        /// <summary>
        /// Gets or sets the text content of the user control
        /// </summary>
        public override string Text
        {
            get
            {
                return _originalText;
            }
            set
            {
                _originalText = value;
                RefreshText();
            }
        }

        #endregion

        #region Private fields

        private ExtendedPanel panel;
        private System.Windows.Forms.TextBox textBox;

        private System.Drawing.Color _originalBackColor;
        private string _originalText;
        private System.Drawing.Font _originalFont;
        private System.Drawing.Color _originalForeColor;

        private bool _showAlternativeText;
        private string _alternativeText;
        private System.Drawing.Font _alternativeFont;
        private System.Drawing.Color _alternativeForeColor;

        #endregion
    }
}
