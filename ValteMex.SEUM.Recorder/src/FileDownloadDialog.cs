/*
 * Shows a modal dialog that collects how a recorded file download is checked: whether download
 * time counts, an optional cap on download size, and optional name and size checks, each with a
 * relation. The public properties read and write the controls directly, so their values are the
 * current control state and nothing is copied when the dialog closes. Every CheckedChanged handler
 * calls SetPermissions, which recomputes which inputs are enabled from the check boxes alone. Size
 * text is parsed, then scaled by its unit combo through GetSizeInBytes. okButton_Click runs its
 * checks in order and sets DialogResult.OK only when all of them pass.
 */
namespace ValteMex.SEUM.Recorder
{
    using ValteMex.SEUM.Common;
    using System;
    using System.ComponentModel;
    using System.Drawing;
    using System.Windows.Forms;

    public class FileDownloadDialog : Form
    {
        /// <summary>
        /// Pairs a relation with its display text. Relation and Label must stay public properties,
        /// because the combo boxes find "Label" through DisplayMember by name.
        /// </summary>
        private class RelationItem
        {
            public RelationItem(FileAttributeRelation relation, string label)
            {
                this.Relation = relation;
                this.Label = label;
            }
            public FileAttributeRelation Relation { get; set; }
            public string Label { get; set; }
        }
        /// <summary>
        /// Name relations use words, while the size relations below use symbols.
        /// </summary>
        private const string equalsLabel = "equals";
        private const string containsLabel = "contains";
        private const string startsLabel = "starts with";
        private const string endsLabel = "ends with";
        private const string equalsSizeLabel = "=";
        private const string greaterLabel = ">";
        private const string greaterEqualLabel = ">=";
        private const string smallerLabel = "<";
        private const string smallerEqualLabel = "<=";
        /// <summary>
        /// The embedded \r\n splits the question over two lines in the message box.
        /// </summary>
        private const string selectAttributeQuestion = "You have not selected any value. This means that any file download will pass verification \r\nduring playback. Do you really want to keep values for verification empty?";
        private IContainer components;
        private ComboBox fileNameRelationBox;
        private TextBox fileNameTextBox;
        private CheckBox fileNameCheckBox;
        private ComboBox sizeRelationBox;
        private TextBox sizeTextBox;
        private CheckBox sizeCheckBox;
        private Button okButton;
        private Button cancelButton;
        private CheckBox downloadCheckBox;
        private Label label1;
        private Label label2;
        private Label label3;
        private ComboBox fileSizeUnitsComboBox;
        private TextBox maxDownloadSizeTextBox;
        private CheckBox maxDownloadSizeCheckBox;
        private Label maxDownloadSizeLabel;
        private ComboBox maxDownloadSizeUnitsComboBox;
        private QuestionTooltip questionTooltip1;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// The unit combos hold the strings "B" to "TB", which must match the case labels in
        /// GetSizeInBytes exactly, or that method throws. maxDownloadSizeCheckBox starts disabled
        /// until SetPermissions sees downloadCheckBox ticked.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FileDownloadDialog));
            this.fileNameRelationBox = new System.Windows.Forms.ComboBox();
            this.fileNameTextBox = new System.Windows.Forms.TextBox();
            this.fileNameCheckBox = new System.Windows.Forms.CheckBox();
            this.sizeRelationBox = new System.Windows.Forms.ComboBox();
            this.sizeTextBox = new System.Windows.Forms.TextBox();
            this.sizeCheckBox = new System.Windows.Forms.CheckBox();
            this.okButton = new System.Windows.Forms.Button();
            this.cancelButton = new System.Windows.Forms.Button();
            this.downloadCheckBox = new System.Windows.Forms.CheckBox();
            this.label1 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.label3 = new System.Windows.Forms.Label();
            this.fileSizeUnitsComboBox = new System.Windows.Forms.ComboBox();
            this.maxDownloadSizeTextBox = new System.Windows.Forms.TextBox();
            this.maxDownloadSizeCheckBox = new System.Windows.Forms.CheckBox();
            this.maxDownloadSizeLabel = new System.Windows.Forms.Label();
            this.maxDownloadSizeUnitsComboBox = new System.Windows.Forms.ComboBox();
            this.questionTooltip1 = new ValteMex.SEUM.Recorder.QuestionTooltip();
            this.SuspendLayout();
            // 
            // fileNameRelationBox
            // 
            this.fileNameRelationBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.fileNameRelationBox.FormattingEnabled = true;
            this.fileNameRelationBox.Location = new System.Drawing.Point(90, 130);
            this.fileNameRelationBox.Name = "fileNameRelationBox";
            this.fileNameRelationBox.Size = new System.Drawing.Size(80, 21);
            this.fileNameRelationBox.TabIndex = 5;
            // 
            // fileNameTextBox
            // 
            this.fileNameTextBox.Location = new System.Drawing.Point(176, 130);
            this.fileNameTextBox.Name = "fileNameTextBox";
            this.fileNameTextBox.Size = new System.Drawing.Size(120, 20);
            this.fileNameTextBox.TabIndex = 6;
            this.fileNameTextBox.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
            // 
            // fileNameCheckBox
            // 
            this.fileNameCheckBox.AutoSize = true;
            this.fileNameCheckBox.Location = new System.Drawing.Point(15, 107);
            this.fileNameCheckBox.Name = "fileNameCheckBox";
            this.fileNameCheckBox.Size = new System.Drawing.Size(81, 17);
            this.fileNameCheckBox.TabIndex = 4;
            this.fileNameCheckBox.Text = "Verify name";
            this.fileNameCheckBox.UseVisualStyleBackColor = true;
            this.fileNameCheckBox.CheckedChanged += new System.EventHandler(this.fileNameCheckBox_CheckedChanged);
            // 
            // sizeRelationBox
            // 
            this.sizeRelationBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.sizeRelationBox.FormattingEnabled = true;
            this.sizeRelationBox.Location = new System.Drawing.Point(90, 180);
            this.sizeRelationBox.Name = "sizeRelationBox";
            this.sizeRelationBox.Size = new System.Drawing.Size(80, 21);
            this.sizeRelationBox.TabIndex = 8;
            // 
            // sizeTextBox
            // 
            this.sizeTextBox.Location = new System.Drawing.Point(176, 180);
            this.sizeTextBox.MaxLength = 18;
            this.sizeTextBox.Name = "sizeTextBox";
            this.sizeTextBox.Size = new System.Drawing.Size(70, 20);
            this.sizeTextBox.TabIndex = 9;
            this.sizeTextBox.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
            // 
            // sizeCheckBox
            // 
            this.sizeCheckBox.AutoSize = true;
            this.sizeCheckBox.Location = new System.Drawing.Point(15, 157);
            this.sizeCheckBox.Name = "sizeCheckBox";
            this.sizeCheckBox.Size = new System.Drawing.Size(73, 17);
            this.sizeCheckBox.TabIndex = 7;
            this.sizeCheckBox.Text = "Verify size";
            this.sizeCheckBox.UseVisualStyleBackColor = true;
            this.sizeCheckBox.CheckedChanged += new System.EventHandler(this.sizeCheckBox_CheckedChanged);
            // 
            // okButton
            // 
            this.okButton.Location = new System.Drawing.Point(140, 217);
            this.okButton.Name = "okButton";
            this.okButton.Size = new System.Drawing.Size(75, 23);
            this.okButton.TabIndex = 11;
            this.okButton.Text = "OK";
            this.okButton.UseVisualStyleBackColor = true;
            this.okButton.Click += new System.EventHandler(this.okButton_Click);
            // 
            // cancelButton
            // 
            this.cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.cancelButton.Location = new System.Drawing.Point(221, 217);
            this.cancelButton.Name = "cancelButton";
            this.cancelButton.Size = new System.Drawing.Size(75, 23);
            this.cancelButton.TabIndex = 12;
            this.cancelButton.Text = "Cancel";
            this.cancelButton.UseVisualStyleBackColor = true;
            this.cancelButton.Click += new System.EventHandler(this.cancelButton_Click);
            // 
            // downloadCheckBox
            // 
            this.downloadCheckBox.AutoSize = true;
            this.downloadCheckBox.Location = new System.Drawing.Point(15, 34);
            this.downloadCheckBox.Name = "downloadCheckBox";
            this.downloadCheckBox.Size = new System.Drawing.Size(181, 17);
            this.downloadCheckBox.TabIndex = 0;
            this.downloadCheckBox.Text = "Include download time in statistic";
            this.downloadCheckBox.UseVisualStyleBackColor = true;
            this.downloadCheckBox.CheckedChanged += new System.EventHandler(this.downloadCheckBox_CheckedChanged);
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
            this.label1.Location = new System.Drawing.Point(12, 9);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(295, 13);
            this.label1.TabIndex = 8;
            this.label1.Text = "What do you want to monitor about this download?";
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(32, 133);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(55, 13);
            this.label2.TabIndex = 9;
            this.label2.Text = "File name:";
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(32, 183);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(47, 13);
            this.label3.TabIndex = 10;
            this.label3.Text = "File size:";
            // 
            // fileSizeUnitsComboBox
            // 
            this.fileSizeUnitsComboBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.fileSizeUnitsComboBox.FormattingEnabled = true;
            this.fileSizeUnitsComboBox.Items.AddRange(new object[] {
            "B",
            "KB",
            "MB",
            "GB",
            "TB"});
            this.fileSizeUnitsComboBox.Location = new System.Drawing.Point(252, 180);
            this.fileSizeUnitsComboBox.Name = "fileSizeUnitsComboBox";
            this.fileSizeUnitsComboBox.Size = new System.Drawing.Size(44, 21);
            this.fileSizeUnitsComboBox.TabIndex = 10;
            // 
            // maxDownloadSizeTextBox
            // 
            this.maxDownloadSizeTextBox.Location = new System.Drawing.Point(176, 80);
            this.maxDownloadSizeTextBox.MaxLength = 18;
            this.maxDownloadSizeTextBox.Name = "maxDownloadSizeTextBox";
            this.maxDownloadSizeTextBox.Size = new System.Drawing.Size(70, 20);
            this.maxDownloadSizeTextBox.TabIndex = 2;
            this.maxDownloadSizeTextBox.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
            // 
            // maxDownloadSizeCheckBox
            // 
            this.maxDownloadSizeCheckBox.AutoSize = true;
            this.maxDownloadSizeCheckBox.Enabled = false;
            this.maxDownloadSizeCheckBox.Location = new System.Drawing.Point(15, 57);
            this.maxDownloadSizeCheckBox.Name = "maxDownloadSizeCheckBox";
            this.maxDownloadSizeCheckBox.Size = new System.Drawing.Size(258, 17);
            this.maxDownloadSizeCheckBox.TabIndex = 1;
            this.maxDownloadSizeCheckBox.Text = "Stop download after specified size is downloaded";
            this.maxDownloadSizeCheckBox.UseVisualStyleBackColor = true;
            this.maxDownloadSizeCheckBox.CheckedChanged += new System.EventHandler(this.fileNameCheckBox_CheckedChanged);
            // 
            // maxDownloadSizeLabel
            // 
            this.maxDownloadSizeLabel.AutoSize = true;
            this.maxDownloadSizeLabel.Location = new System.Drawing.Point(32, 83);
            this.maxDownloadSizeLabel.Name = "maxDownloadSizeLabel";
            this.maxDownloadSizeLabel.Size = new System.Drawing.Size(118, 13);
            this.maxDownloadSizeLabel.TabIndex = 9;
            this.maxDownloadSizeLabel.Text = "Maximal download size:";
            // 
            // maxDownloadSizeUnitsComboBox
            // 
            this.maxDownloadSizeUnitsComboBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.maxDownloadSizeUnitsComboBox.FormattingEnabled = true;
            this.maxDownloadSizeUnitsComboBox.Items.AddRange(new object[] {
            "B",
            "KB",
            "MB",
            "GB",
            "TB"});
            this.maxDownloadSizeUnitsComboBox.Location = new System.Drawing.Point(252, 79);
            this.maxDownloadSizeUnitsComboBox.Name = "maxDownloadSizeUnitsComboBox";
            this.maxDownloadSizeUnitsComboBox.Size = new System.Drawing.Size(44, 21);
            this.maxDownloadSizeUnitsComboBox.TabIndex = 3;
            // 
            // questionTooltip1
            // 
            this.questionTooltip1.Location = new System.Drawing.Point(279, 57);
            this.questionTooltip1.Name = "questionTooltip1";
            this.questionTooltip1.Size = new System.Drawing.Size(16, 16);
            this.questionTooltip1.TabIndex = 12;
            // 
            // FileDownloadDialog
            // 
            this.AcceptButton = this.okButton;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.cancelButton;
            this.ClientSize = new System.Drawing.Size(323, 258);
            this.Controls.Add(this.questionTooltip1);
            this.Controls.Add(this.maxDownloadSizeUnitsComboBox);
            this.Controls.Add(this.fileSizeUnitsComboBox);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.maxDownloadSizeLabel);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.cancelButton);
            this.Controls.Add(this.okButton);
            this.Controls.Add(this.sizeCheckBox);
            this.Controls.Add(this.downloadCheckBox);
            this.Controls.Add(this.maxDownloadSizeCheckBox);
            this.Controls.Add(this.fileNameCheckBox);
            this.Controls.Add(this.maxDownloadSizeTextBox);
            this.Controls.Add(this.sizeTextBox);
            this.Controls.Add(this.fileNameTextBox);
            this.Controls.Add(this.sizeRelationBox);
            this.Controls.Add(this.fileNameRelationBox);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "FileDownloadDialog";
            this.ShowInTaskbar = false;
            this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Hide;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Download file";
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        /// <summary>
        /// Check boxes default to name verification on and size verification off, and both unit
        /// boxes start at "B". SetPermissions runs last because setting sizeCheckBox to its
        /// existing false value raises no CheckedChanged.
        /// </summary>
        public FileDownloadDialog()
        {
            // All control fields are null until InitializeComponent runs, so every step below
            // depends on it running first.
            this.InitializeComponent();

            // Going from the designer's unchecked state to checked raises CheckedChanged, which
            // already runs SetPermissions and enables maxDownloadSizeCheckBox.
            this.downloadCheckBox.Checked = true;

            // Items are RelationItem objects, so DisplayMember shows Label. FileNameRelation and
            // FileSizeRelation cast SelectedItem back to RelationItem.
            this.fileNameRelationBox.DisplayMember = "Label";
            this.fileNameRelationBox.ValueMember = "Relation";
            this.fileNameRelationBox.Items.Add(new RelationItem(FileAttributeRelation.Equals, FileDownloadDialog.equalsLabel));
            this.fileNameRelationBox.Items.Add(new RelationItem(FileAttributeRelation.Contains, FileDownloadDialog.containsLabel));
            this.fileNameRelationBox.Items.Add(new RelationItem(FileAttributeRelation.StartsWith, FileDownloadDialog.startsLabel));
            this.fileNameRelationBox.Items.Add(new RelationItem(FileAttributeRelation.EndsWith, FileDownloadDialog.endsLabel));
            // Selecting the first item keeps SelectedItem non-null, so the relation getters never
            // cast null.
            this.fileNameRelationBox.SelectedIndex = 0;

            this.sizeRelationBox.DisplayMember = "Label";
            this.sizeRelationBox.ValueMember = "Relation";
            this.sizeRelationBox.Items.Add(new RelationItem(FileAttributeRelation.Equals, FileDownloadDialog.equalsSizeLabel));
            this.sizeRelationBox.Items.Add(new RelationItem(FileAttributeRelation.Greater, FileDownloadDialog.greaterLabel));
            this.sizeRelationBox.Items.Add(new RelationItem(FileAttributeRelation.GreaterOrEqual, FileDownloadDialog.greaterEqualLabel));
            this.sizeRelationBox.Items.Add(new RelationItem(FileAttributeRelation.Smaller, FileDownloadDialog.smallerLabel));
            this.sizeRelationBox.Items.Add(new RelationItem(FileAttributeRelation.SmallerOrEqual, FileDownloadDialog.smallerEqualLabel));
            this.sizeRelationBox.SelectedIndex = 0;

            this.fileNameCheckBox.Checked = true;
            this.sizeCheckBox.Checked = false;
            // The items are strings, so the string "B" matches the first item by equality and
            // selects it.
            this.fileSizeUnitsComboBox.SelectedItem = "B";
            this.maxDownloadSizeUnitsComboBox.SelectedItem = "B";

            this.SetPermissions();
        }

        /// <summary>
        /// Setting a different value raises CheckedChanged, so the enabled state of the max-size
        /// inputs follows at once.
        /// </summary>
        public bool DownloadFile
        {
            get
            {
                return this.downloadCheckBox.Checked;
            }
            set
            {
                this.downloadCheckBox.Checked = value;
            }
        }

        public bool UseFilename
        {
            get
            {
                return this.fileNameCheckBox.Checked;
            }
            set
            {
                this.fileNameCheckBox.Checked = value;
            }
        }

        public bool UseFileSize
        {
            get
            {
                return this.sizeCheckBox.Checked;
            }
            set
            {
                this.sizeCheckBox.Checked = value;
            }
        }

        /// <summary>
        /// The getter returns the box's own state even while downloadCheckBox is off and this box
        /// is disabled.
        /// </summary>
        public bool UseMaxDownloadSize
        {
            get
            {
                return this.maxDownloadSizeCheckBox.Checked;
            }
            set
            {
                this.maxDownloadSizeCheckBox.Checked = value;
            }
        }

        /// <summary>
        /// okButton_Click never checks this text, so an empty name is accepted even with name
        /// verification on.
        /// </summary>
        public string FileName
        {
            get
            {
                return this.fileNameTextBox.Text;
            }
            set
            {
                this.fileNameTextBox.Text = value;
            }
        }

        /// <summary>
        /// The setter writes a raw byte count without changing the unit. The getter scales by the
        /// selected unit, so a round trip only matches while the unit is "B".
        /// </summary>
        public long FileSizeInBytes
        {
            get
            {
                return this.GetFileSizeInBytes();
            }
            set
            {
                this.sizeTextBox.Text = value.ToString();
            }
        }

        /// <summary>
        /// Text that fails to parse yields 0, not an error. MaxLength 18 keeps any all-digit entry
        /// within the long range. Negative values parse and pass through.
        /// </summary>
        private long FileSize
        {
            get
            {
                long result;
                if (Int64.TryParse(this.sizeTextBox.Text, out result))
                {
                    return result;
                }
                return 0;
            }
        }

        /// <summary>
        /// Read-only, unlike FileSizeInBytes. For example, text "5" with unit "MB" gives 5 * 1024 *
        /// 1024 = 5242880.
        /// </summary>
        public long MaxDownloadSizeInBytes
        {
            get
            {
                return this.GetMaxFileDownloadSizeInBytes();
            }
        }

        /// <summary>
        /// Same parsing rule as FileSize: unparsable text gives 0.
        /// </summary>
        private long MaxDownloadSize
        {
            get
            {
                long result;
                if (Int64.TryParse(this.maxDownloadSizeTextBox.Text, out result))
                {
                    return result;
                }
                return 0;
            }
        }

        /// <summary>
        /// Throws if SelectedItem is null or not a RelationItem.
        /// </summary>
        public FileAttributeRelation FileNameRelation
        {
            get
            {
                return ((RelationItem)this.fileNameRelationBox.SelectedItem).Relation;
            }
        }

        /// <summary>
        /// The same cast rule as FileNameRelation applies, and the constructor's SelectedIndex = 0
        /// keeps an item selected.
        /// </summary>
        public FileAttributeRelation FileSizeRelation
        {
            get
            {
                return ((RelationItem)this.sizeRelationBox.SelectedItem).Relation;
            }
        }

        /// <summary>
        /// Each input is enabled only while its check box is ticked. The maximum-size inputs need
        /// both downloadCheckBox and maxDownloadSizeCheckBox ticked.
        /// </summary>
        private void SetPermissions()
        {
            // Relation and text are enabled and disabled together, so a disabled input still keeps
            // its value for the getters.
            fileNameRelationBox.Enabled = this.fileNameCheckBox.Checked;
            fileNameTextBox.Enabled = this.fileNameCheckBox.Checked;

            this.sizeRelationBox.Enabled = this.sizeCheckBox.Checked;
            this.sizeTextBox.Enabled = this.sizeCheckBox.Checked;
            this.fileSizeUnitsComboBox.Enabled = this.sizeCheckBox.Checked;

            // The maximum size applies only to a download that is included, as its inputs do.
            maxDownloadSizeCheckBox.Enabled = downloadCheckBox.Checked;
            // For example, download ticked and max unticked enables only maxDownloadSizeCheckBox,
            // and unticking download disables all four controls.
            maxDownloadSizeUnitsComboBox.Enabled = downloadCheckBox.Checked && this.maxDownloadSizeCheckBox.Checked;
            maxDownloadSizeTextBox.Enabled = downloadCheckBox.Checked && this.maxDownloadSizeCheckBox.Checked;
            this.maxDownloadSizeLabel.Enabled = downloadCheckBox.Checked && this.maxDownloadSizeCheckBox.Checked;
        }

        private long GetFileSizeInBytes()
        {
            // SelectedItem is cast to string because the items are strings. DropDownList style
            // stops free text, so the value is one of the five units or null.
            return GetSizeInBytes(FileSize, (string)this.fileSizeUnitsComboBox.SelectedItem);
        }

        private long GetMaxFileDownloadSizeInBytes()
        {
            return GetSizeInBytes(MaxDownloadSize, (string)this.maxDownloadSizeUnitsComboBox.SelectedItem);
        }

        /// <summary>
        /// Multiplies by 1024 per unit step, e.g. 3 KB = 3072 and 2 MB = 2097152. An overflow
        /// clamps to Int64.MaxValue instead of throwing; 8388608 TB is past the long range and
        /// gives Int64.MaxValue.
        /// </summary>
        private long GetSizeInBytes(long size, string unit)
        {
            // Every path that returns assigns result first, so the initial 0 is never returned.
            long result = 0;
            try
            {
                switch (unit)
                {
                    case "B":
                        result = size;
                        break;
                    case "KB":
                        // checked makes the multiplication throw OverflowException instead of
                        // wrapping round to a wrong value.
                        result = checked(size * 1024);
                        break;
                    case "MB":
                        // Evaluation goes left to right, so an overflow at any single step is
                        // caught. 9007199254740992 MB is 2^63 bytes and overflows.
                        result = checked(size * 1024 * 1024);
                        break;
                    case "GB":
                        result = checked(size * 1024 * 1024 * 1024);
                        break;
                    case "TB":
                        // One TB is 1024^4 = 1099511627776 bytes, so 8388607 TB is the largest
                        // count that fits.
                        result = checked(size * 1024 * 1024 * 1024 * 1024);
                        break;
                    // An unknown or null unit throws here, outside the OverflowException catch, so
                    // the caller sees it.
                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }
            catch (OverflowException)
            {
                // The clamp also hides the overflow from okButton_Click, which only checks that
                // the text parses.
                result = Int64.MaxValue;
            }

            return result;
        }

        /// <summary>
        /// The checks run in order: the empty-verification question, then the size text, then the
        /// maximum size. The first one that fails returns and leaves the dialog open.
        /// </summary>
        private void okButton_Click(object sender, EventArgs e)
        {
            // The question only appears when neither name nor size is verified. Any answer but Yes
            // leaves the dialog open.
            if (!fileNameCheckBox.Checked && !sizeCheckBox.Checked && UIUtilities.ShowQuestion(FileDownloadDialog.selectAttributeQuestion) != DialogResult.Yes)
            {
                return;
            }

            // Size text is validated only while size verification is on. Otherwise FileSize
            // silently reads 0 from unparsable text.
            if (this.sizeCheckBox.Checked)
            {
                // The parsed value is thrown away. Only whether the text parses matters here, and
                // FileSize parses it again later.
                long result;
                if (!Int64.TryParse(this.sizeTextBox.Text, out result))
                {
                    UIUtilities.ShowError("File size must be a number. Please correct file size value.", "Wrong file size");
                    return;
                }
            }

            // This reads the box even when downloadCheckBox is off, so a box left ticked while
            // disabled is still validated.
            if (maxDownloadSizeCheckBox.Checked)
            {
                long result;
                if (!Int64.TryParse(this.maxDownloadSizeTextBox.Text, out result))
                {
                    UIUtilities.ShowError("Maximal download size must be a number. Please correct maximal download size value.", "Wrong maximal download size");
                    return;
                }
                // Zero and negative maximum sizes are rejected. File size has no such lower bound.
                if (result <= 0)
                {
                    UIUtilities.ShowError("Maximal download size must be greater than zero. Please correct maximal download size value.", "Wrong maximal download size");
                    return;
                }
            }

            // Setting DialogResult closes the modal dialog. This line is reached only after every
            // enabled check has passed.
            this.DialogResult = DialogResult.OK;
        }

        /// <summary>
        /// Esc also ends here, because the form's CancelButton is this button.
        /// </summary>
        private void cancelButton_Click(object sender, EventArgs e)
        {
            this.DialogResult = System.Windows.Forms.DialogResult.Cancel;
        }

        /// <summary>
        /// Also wired to maxDownloadSizeCheckBox, so ticking it re-runs SetPermissions too.
        /// </summary>
        private void fileNameCheckBox_CheckedChanged(object sender, EventArgs e)
        {
            this.SetPermissions();
        }

        /// <summary>
        /// Each handler recomputes every enabled state from scratch, so the order in which boxes
        /// are ticked does not change the result.
        /// </summary>
        private void sizeCheckBox_CheckedChanged(object sender, EventArgs e)
        {
            this.SetPermissions();
        }

        /// <summary>
        /// Also runs during construction, when the constructor ticks downloadCheckBox.
        /// </summary>
        private void downloadCheckBox_CheckedChanged(object sender, EventArgs e)
        {
            this.SetPermissions();
        }
    }
}
