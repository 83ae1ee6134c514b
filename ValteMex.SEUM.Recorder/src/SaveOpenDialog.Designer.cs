namespace ValteMex.SEUM.Recorder
{
	partial class SaveOpenDialog
	{
		private System.ComponentModel.IContainer components = null;

		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		#region Windows Form Designer generated code

		private void InitializeComponent()
		{
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(SaveOpenDialog));
			this.listView = new System.Windows.Forms.ListView();
			this.nameColumn = new System.Windows.Forms.ColumnHeader();
			this.dateModified = new System.Windows.Forms.ColumnHeader();
			this.assignedToLocations = new System.Windows.Forms.ColumnHeader();
			this.acceptButton = new System.Windows.Forms.Button();
			this.cancelButton = new System.Windows.Forms.Button();
			this.label1 = new System.Windows.Forms.Label();
			this.label2 = new System.Windows.Forms.Label();
			this.recordingNameEdit = new System.Windows.Forms.TextBox();
			this.descriptionEdit = new System.Windows.Forms.TextBox();
			this.createMonitorCheckbox = new System.Windows.Forms.CheckBox();
			this.SuspendLayout();
			// 
			// listView
			// 
			this.listView.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
				this.nameColumn,
				this.dateModified,
				this.assignedToLocations});
			this.listView.FullRowSelect = true;
			this.listView.HideSelection = false;
			this.listView.Location = new System.Drawing.Point(12, 12);
			this.listView.MultiSelect = false;
			this.listView.Name = "listView";
			this.listView.Size = new System.Drawing.Size(380, 195);
			this.listView.TabIndex = 5;
			this.listView.UseCompatibleStateImageBehavior = false;
			this.listView.View = System.Windows.Forms.View.Details;
			this.listView.Click += new System.EventHandler(this.listView_Click);
			this.listView.DoubleClick += new System.EventHandler(this.listView_DoubleClick);
			this.listView.KeyDown += new System.Windows.Forms.KeyEventHandler(this.listView_KeyDown);
			// 
			// nameColumn
			// 
			this.nameColumn.Text = "Name";
			this.nameColumn.Width = 141;
			// 
			// dateModified
			// 
			this.dateModified.Text = "Date modified";
			this.dateModified.Width = 115;
			// 
			// assignedToLocations
			// 
			this.assignedToLocations.Text = "Assigned to locations";
			this.assignedToLocations.Width = 118;
			// 
			// acceptButton
			// 
			this.acceptButton.Location = new System.Drawing.Point(236, 343);
			this.acceptButton.Name = "acceptButton";
			this.acceptButton.Size = new System.Drawing.Size(75, 23);
			this.acceptButton.TabIndex = 3;
			this.acceptButton.Text = "Save";
			this.acceptButton.UseVisualStyleBackColor = true;
			this.acceptButton.Click += new System.EventHandler(this.acceptButton_Click);
			// 
			// cancelButton
			// 
			this.cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.cancelButton.Location = new System.Drawing.Point(317, 343);
			this.cancelButton.Name = "cancelButton";
			this.cancelButton.Size = new System.Drawing.Size(75, 23);
			this.cancelButton.TabIndex = 4;
			this.cancelButton.Text = "Cancel";
			this.cancelButton.UseVisualStyleBackColor = true;
			// 
			// label1
			// 
			this.label1.AutoSize = true;
			this.label1.Location = new System.Drawing.Point(12, 221);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(88, 13);
			this.label1.TabIndex = 3;
			this.label1.Text = "Recording name:";
			// 
			// label2
			// 
			this.label2.AutoSize = true;
			this.label2.Location = new System.Drawing.Point(12, 247);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(109, 13);
			this.label2.TabIndex = 4;
			this.label2.Text = "Description (optional):";
			// 
			// recordingNameEdit
			// 
			this.recordingNameEdit.Location = new System.Drawing.Point(127, 218);
			this.recordingNameEdit.MaxLength = 500;
			this.recordingNameEdit.Name = "recordingNameEdit";
			this.recordingNameEdit.Size = new System.Drawing.Size(240, 20);
			this.recordingNameEdit.TabIndex = 0;
			this.recordingNameEdit.TextChanged += new System.EventHandler(this.recordingNameEdit_TextChanged);
			// 
			// descriptionEdit
			// 
			this.descriptionEdit.Location = new System.Drawing.Point(127, 244);
			this.descriptionEdit.Multiline = true;
			this.descriptionEdit.Name = "descriptionEdit";
			this.descriptionEdit.Size = new System.Drawing.Size(240, 55);
			this.descriptionEdit.TabIndex = 1;
			// 
			// createMonitorCheckbox
			// 
			this.createMonitorCheckbox.CheckAlign = System.Drawing.ContentAlignment.TopLeft;
			this.createMonitorCheckbox.Checked = true;
			this.createMonitorCheckbox.CheckState = System.Windows.Forms.CheckState.Checked;
			this.createMonitorCheckbox.Location = new System.Drawing.Point(127, 305);
			this.createMonitorCheckbox.Name = "createMonitorCheckbox";
			this.createMonitorCheckbox.Size = new System.Drawing.Size(209, 33);
			this.createMonitorCheckbox.TabIndex = 2;
			this.createMonitorCheckbox.Text = "Open web console to create a monitor for this recording";
			this.createMonitorCheckbox.TextAlign = System.Drawing.ContentAlignment.TopLeft;
			this.createMonitorCheckbox.UseVisualStyleBackColor = true;
			// 
			// SaveOpenDialog
			// 
			this.AcceptButton = this.acceptButton;
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.CancelButton = this.cancelButton;
			this.ClientSize = new System.Drawing.Size(404, 378);
			this.Controls.Add(this.createMonitorCheckbox);
			this.Controls.Add(this.descriptionEdit);
			this.Controls.Add(this.recordingNameEdit);
			this.Controls.Add(this.label2);
			this.Controls.Add(this.label1);
			this.Controls.Add(this.cancelButton);
			this.Controls.Add(this.acceptButton);
			this.Controls.Add(this.listView);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "SaveOpenDialog";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "SaveOpenDialog";
			this.Load += new System.EventHandler(this.SaveOpenDialog_Load);
			this.ResumeLayout(false);
			this.PerformLayout();
		}

		#endregion

		private System.Windows.Forms.ListView listView;
		private System.Windows.Forms.ColumnHeader nameColumn;
		private System.Windows.Forms.ColumnHeader dateModified;
		private System.Windows.Forms.ColumnHeader assignedToLocations;
		private System.Windows.Forms.Button acceptButton;
		private System.Windows.Forms.Button cancelButton;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.TextBox recordingNameEdit;
		private System.Windows.Forms.TextBox descriptionEdit;
		private System.Windows.Forms.CheckBox createMonitorCheckbox;
	}
}
