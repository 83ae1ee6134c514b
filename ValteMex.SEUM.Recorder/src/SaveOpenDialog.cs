/*
 * Runs one modal dialog in two modes, chosen by IsSave: saving the current recording under a name,
 * or opening an existing one. Before showing it, the caller sets ExistingRecordings and IsSave,
 * and for saves also Recording. Load fills the list from the table's rows. Accept hands off to
 * HandleSave or HandleOpen. On success it stores the checkbox state, sets DialogResult.OK and
 * closes, and the caller then reads RecordingName and Description or SelectedRecordingId. Clicking
 * a row copies its name into the text box and keeps the selection, while typing clears it.
 */
using System;
using System.Data;
using System.Windows.Forms;
using ValteMex.SEUM.Common.Models;
using ValteMex.SEUM.Recorder.Configuration;

namespace ValteMex.SEUM.Recorder
{
	public partial class SaveOpenDialog : Form
	{
		public SaveOpenDialog()
		{
			InitializeComponent();
		}

		/// <summary>
		/// Each row must provide Name, LastUpdateUtc, LocationCount and RecordingId. When the table
		/// is null the list stays empty and no typed name is ever found.
		/// </summary>
		public DataTable ExistingRecordings { get; set; }
		public Boolean IsSave { get; set; }
		public String RecordingName { get; set; }
		public String Description { get; set; }
		public Int32 SelectedRecordingId { get; set; }
		/// <summary>
		/// Set only by a successful Accept, so it stays false when the dialog is cancelled.
		/// </summary>
		public Boolean CreateMonitorForRecording { get; private set; }
		/// <summary>
		/// Read only in HandleSave, and only when the typed name matches an existing row.
		/// </summary>
		public Recording Recording { get; set; }

		#region messages
		private const string RecordingNameCannotBeEmptyWarning = "Recording name can't be empty.";
		private const string RecordingExistsWarning = "Recording with that name already exists.\r\n\r\nIf you really want to use that name, delete or rename the old one first.";
		private const string RecordingNameNotFound = "Recording with that name not found.\r\nCheck the recording name and try again.";
		/// <summary>
		/// {0} is the existing recording's name. {1} is a location sentence, or empty when the row
		/// has no locations.
		/// </summary>
		private const string replaceFormat = "Are you sure you want to update \"{0}\"?\r\n\r\n{1}";
		private const string locationFormatSingle = "Transaction monitors from {0} location will be affected.";
		private const string locationFormatMultiple = "Transaction monitors from {0} locations will be affected.";

		private const string newerRecordingMessage = "Recording on Orion server is newer than current recording. Do you really want to override newer recording with this version?";

		/// <summary>
		/// Turned off while the list handlers write a row's name into the text box, so that
		/// TextChanged does not clear the selection they rely on.
		/// </summary>
		private bool raiseRecordingNameChangeEvent = true;
		#endregion

		private void Accept()
		{
			// Each handler shows its own warning and returns false, which keeps the dialog open.
			var accepted = IsSave ? HandleSave() : HandleOpen();

			if (accepted)
			{
				CreateMonitorForRecording = createMonitorCheckbox.Checked;
				DialogResult = DialogResult.OK;
				Close();
			}
		}

		private void SaveOpenDialog_Load(object sender, EventArgs e)
		{
			Text = IsSave ? "Save As" : "Open";
			acceptButton.Text = IsSave ? "Save" : "Open";
			// The checkbox is checked and enabled only in save mode, so an Open always ends with
			// CreateMonitorForRecording false.
			createMonitorCheckbox.Enabled = createMonitorCheckbox.Checked = IsSave;
			descriptionEdit.ReadOnly = !IsSave;

			if (ExistingRecordings != null)
			{
				foreach (DataRow row in ExistingRecordings.Rows)
				{
					var name = row["Name"].ToString();
					var modified = Convert.ToDateTime(row["LastUpdateUtc"]);
					var locationCount = Convert.ToInt32(row["LocationCount"]);

					var item = new ListViewItem(name);
					item.SubItems.Add(modified.ToLocalTime().ToString());
					item.SubItems.Add(string.Format("{0} locations", locationCount));
					// The row itself is stored on the item so that later steps read RecordingId
					// and the other columns directly from it.
					item.Tag = row;
					listView.Items.Add(item);
				}
			}
		}

		private void acceptButton_Click(object sender, EventArgs e)
		{
			Accept();
		}

		/// <summary>
		/// The list is single-select, so this is the one selected row, or null when nothing is
		/// selected.
		/// </summary>
		private DataRow GetSelectedRow()
		{
			DataRow row = null;
			if (listView.SelectedItems.Count > 0)
			{
				row = listView.SelectedItems[0].Tag as DataRow;
				return row;
			}
			return null;
		}

		/// <summary>
		/// A selected row wins over the text box. Without a selection, the trimmed typed name is
		/// looked up. Empty text returns false with no message, which leaves the dialog open.
		/// </summary>
		private bool HandleOpen()
		{
			var existingRow = GetSelectedRow();

			if (existingRow != null)
			{
				SelectedRecordingId = Convert.ToInt32(existingRow["RecordingId"]);
				return true;
			}

			var recordingName = recordingNameEdit.Text.Trim();

			if (!string.IsNullOrEmpty(recordingName))
			{
				var row = FindRowByRecordingName(recordingName);
				if (row == null)
				{
					UIUtilities.ShowMessage(MessageBoxConfiguration.GetDefaultWarning(RecordingNameNotFound));
					return false;
				}

				SelectedRecordingId = Convert.ToInt32(row["RecordingId"]);
				return true;
			}
			return false;
		}

		/// <summary>
		/// Checks run in order: an empty name is refused, and a name owned by a different
		/// RecordingId is refused. For the same recording, the user confirms overwriting a newer
		/// server copy and then confirms the replacement. RecordingName and Description are set
		/// only after every check passes.
		/// </summary>
		private bool HandleSave()
		{
			var recordingName = recordingNameEdit.Text.Trim();
			if (string.IsNullOrEmpty(recordingName))
			{
				UIUtilities.ShowMessage(MessageBoxConfiguration.GetDefaultWarning(RecordingNameCannotBeEmptyWarning));
				return false;
			}

			var existingRow = FindRowByRecordingName(recordingName);

			if (existingRow != null)
			{
				var rowId = Convert.ToInt32(existingRow["RecordingId"]);
				var rowLastUpdate = Convert.ToDateTime(existingRow["LastUpdateUtc"]);

				if (rowId != Recording.RecordingId)
				{
					UIUtilities.ShowMessage(MessageBoxConfiguration.GetDefaultWarning(RecordingExistsWarning));
					return false;
				}
				// Example: the server row was updated at 10:05 UTC and Recording.LastUpdate is
				// 10:00, so the user is asked before continuing.
				if (rowLastUpdate > Recording.LastUpdate)
				{
					if (UIUtilities.ShowAlertQuestion(newerRecordingMessage) != DialogResult.Yes)
						return false;
				}
				if (!PromptToReplace(existingRow))
					return false;
			}

			RecordingName = recordingName;
			Description = descriptionEdit.Text;

			return true;
		}

		/// <summary>
		/// A null row needs no confirmation. LocationCount 1 gives the singular sentence, 3 gives
		/// "from 3 locations", and 0 leaves the location part empty.
		/// </summary>
		private static bool PromptToReplace(DataRow existingRow)
		{
			if (existingRow == null) return true;

			var recordingName = existingRow["Name"].ToString();
			var locationCount = Convert.ToInt32(existingRow["LocationCount"]);

			var locationDescription = string.Empty;
			if (locationCount > 0)
			{
				string format;
				format = (locationCount == 1) ? locationFormatSingle : locationFormatMultiple;
				locationDescription = string.Format(format, locationCount);
			}

			var message = string.Format(replaceFormat, recordingName, locationDescription);
			var result = UIUtilities.ShowAlertQuestion(message, "Replace existing file?");
			return (result == DialogResult.Yes);
		}

		/// <summary>
		/// Returns the first row whose Name equals the text, ignoring case. Single quotes are
		/// doubled so that a name like it's becomes 'it''s' inside the Select filter. Setting
		/// CaseSensitive changes the caller's table for good.
		/// </summary>
		private DataRow FindRowByRecordingName(string recordingName)
		{
			// With no table of existing recordings no name is taken.
			if (ExistingRecordings == null)
			{
				return null;
			}

			recordingName = recordingName.Replace("'", "''");
			ExistingRecordings.CaseSensitive = false;

			var result = ExistingRecordings.Select("Name = '" + recordingName + "'");

			if (result.Length > 0)
			{
				return result[0];
			}

			return null;
		}

		#region Event handlers
		/// <summary>
		/// Copies the row's name, then accepts. In save mode this goes through the full overwrite
		/// checks for that name.
		/// </summary>
		private void listView_DoubleClick(object sender, EventArgs e)
		{
			var row = GetSelectedRow();
			if (row != null)
			{
				raiseRecordingNameChangeEvent = false;
				recordingNameEdit.Text = row["Name"].ToString();
				raiseRecordingNameChangeEvent = true;
			}

			Accept();
		}

		/// <summary>
		/// Enter accepts using whatever is currently selected or typed.
		/// </summary>
		private void listView_KeyDown(object sender, KeyEventArgs e)
		{
			if (e.KeyCode == Keys.Return)
				Accept();
		}

		private void listView_Click(object sender, EventArgs e)
		{
			var row = GetSelectedRow();
			if (row != null)
			{
				raiseRecordingNameChangeEvent = false;
				recordingNameEdit.Text = row["Name"].ToString();
				raiseRecordingNameChangeEvent = true;
			}
		}

		/// <summary>
		/// Clearing the selection makes HandleOpen fall back to the typed name instead of a stale
		/// row.
		/// </summary>
		private void recordingNameEdit_TextChanged(object sender, EventArgs e)
		{
			if (raiseRecordingNameChangeEvent)
			{
				listView.SelectedItems.Clear();
			}
		}
		#endregion
	}
}
