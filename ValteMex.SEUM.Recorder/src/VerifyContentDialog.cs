/*
 * Modal dialog that collects the text to look for on a page and whether the page must contain it
 * or must not. TextToVerify and ShouldContain read and write the text box and radio buttons
 * directly. OK closes the dialog with DialogResult.OK only when the text is non-empty. Cancel
 * closes it through CancelButton.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace ValteMex.SEUM.Recorder
{
    public class VerifyContentDialog : Form
    {
        private IContainer components;
        private Label label1;
        private TextBox textBox;
        private RadioButton shouldContainRadioButton;
        private RadioButton shouldNotContainRadioButton;
        private Button okButton;
        private Button stornoButton;

        public VerifyContentDialog()
        {
            InitializeComponent();
        }

        public string TextToVerify
        {
            get
            {
                return textBox.Text;    
            }
            set
            {
                textBox.Text = value;
            }
        }

        /// <summary>
        /// Setting false checks the other radio button, which clears the first one because both
        /// share the same container, so the getter then returns false.
        /// </summary>
        public bool ShouldContain
        {
            get
            {
                return shouldContainRadioButton.Checked; 
            }
            set
            {
                if (value)
                {
                    shouldContainRadioButton.Checked = true;
                }
                else
                {
                    shouldNotContainRadioButton.Checked = true;
                }
            }
        }

        private void okButton_Click(object sender, EventArgs e)
        {
            // Empty text shows an error. DialogResult is left unset, so the dialog stays open.
            if(string.IsNullOrEmpty(TextToVerify))
            {
                UIUtilities.ShowError("Text for verification can't be empty.");
                return;
            }

            DialogResult = DialogResult.OK;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The multiline text box accepts Return and Tab, so Enter adds a new line there instead of
        /// pressing the OK button.
        /// </summary>
        private void InitializeComponent()
        {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(VerifyContentDialog));
            label1 = new Label();
            textBox = new TextBox();
            shouldContainRadioButton = new RadioButton();
            shouldNotContainRadioButton = new RadioButton();
            okButton = new Button();
            stornoButton = new Button();
            SuspendLayout();
            // 
            // label1
            // 
            label1.AutoSize = true;
            label1.Location = new Point(12, 9);
            label1.Name = "label1";
            label1.Size = new Size(99, 13);
            label1.TabIndex = 0;
            label1.Text = "Enter text to match:";
            // 
            // textBox
            // 
            textBox.AcceptsReturn = true;
            textBox.AcceptsTab = true;
            textBox.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            textBox.Location = new Point(12, 25);
            textBox.Multiline = true;
            textBox.Name = "textBox";
            textBox.Size = new Size(275, 123);
            textBox.TabIndex = 0;
            // 
            // shouldContainRadioButton
            // 
            shouldContainRadioButton.AutoSize = true;
            shouldContainRadioButton.Checked = true;
            shouldContainRadioButton.Location = new Point(12, 154);
            shouldContainRadioButton.Name = "shouldContainRadioButton";
            shouldContainRadioButton.Size = new Size(112, 17);
            shouldContainRadioButton.TabIndex = 1;
            shouldContainRadioButton.TabStop = true;
            shouldContainRadioButton.Text = "page contains text";
            shouldContainRadioButton.UseVisualStyleBackColor = true;
            // 
            // shouldNotContainRadioButton
            // 
            shouldNotContainRadioButton.AutoSize = true;
            shouldNotContainRadioButton.Location = new Point(12, 177);
            shouldNotContainRadioButton.Name = "shouldNotContainRadioButton";
            shouldNotContainRadioButton.Size = new Size(151, 17);
            shouldNotContainRadioButton.TabIndex = 2;
            shouldNotContainRadioButton.Text = "page does not contain text";
            shouldNotContainRadioButton.UseVisualStyleBackColor = true;
            // 
            // okButton
            // 
            okButton.Location = new Point(133, 200);
            okButton.Name = "okButton";
            okButton.Size = new Size(75, 23);
            okButton.TabIndex = 3;
            okButton.Text = "OK";
            okButton.UseVisualStyleBackColor = true;
            okButton.Click += new EventHandler(okButton_Click);
            // 
            // stornoButton
            // 
            stornoButton.DialogResult = DialogResult.Cancel;
            stornoButton.Location = new Point(214, 200);
            stornoButton.Name = "stornoButton";
            stornoButton.Size = new Size(75, 23);
            stornoButton.TabIndex = 4;
            stornoButton.Text = "Cancel";
            stornoButton.UseVisualStyleBackColor = true;
            // 
            // VerifyContentDialog
            // 
            AcceptButton = okButton;
            AutoScaleDimensions = new SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            CancelButton = stornoButton;
            ClientSize = new Size(299, 230);
            Controls.Add(stornoButton);
            Controls.Add(okButton);
            Controls.Add(shouldNotContainRadioButton);
            Controls.Add(shouldContainRadioButton);
            Controls.Add(textBox);
            Controls.Add(label1);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            Icon = (Icon)resources.GetObject("$this.Icon");
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "VerifyContentDialog";
            StartPosition = FormStartPosition.CenterScreen;
            Text = "Match content";
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
